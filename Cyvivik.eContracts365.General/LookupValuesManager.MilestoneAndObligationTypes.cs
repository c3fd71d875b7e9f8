/*
 * Keeps per-account lookup lists (milestone types, obligation types and five standard lists), each
 * stored as an XML string in one property of the account's settings record. Each member reads the
 * record with GetSettings and works on that XML text. Members that change data stamp ModifiedBy
 * and Modified, then write the whole record back with UpdateSettings. Each item is a container
 * element holding the name, CreatedBy and a round-trip Modified time, all under a Setting root.
 * Reads parse and sort, adds splice text before the closing root tag, and updates and deletes find
 * an item with LINQ to XML, then rewrite its exact text. Every member catches and logs exceptions
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Web;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        #region Milestone

        /// <summary>
        /// To get the milestone Types
        /// </summary>
        /// <param name="accountID">AccountID</param>
        public List<LookupType> GetMilestoneTypes(string accountID)
        {
            SettingsEntity objRecord = null;
            // Stays null unless the stored XML parses and has a root, so callers get null rather
            // than an empty list when the account has no milestone types or when anything fails.
            List<LookupType> lstmilestonetypes = null;
            try
            {
                // Lazily creates the shared storage handler field so that it exists before the
                // settings record is read; later calls find it set and reuse it.
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // If GetSettings returns null, reading the property on the next line throws, the
                // catch block logs it, and the method returns null.
                objRecord = GetSettings(accountID);
                // Convert.ToString turns a null property into an empty string, so the emptiness
                // check below covers both cases.
                string milestonetypes = Convert.ToString(objRecord.MilestoneTypes);

                if (!string.IsNullOrEmpty(milestonetypes))
                {
                    // Names are stored exactly as they were passed to AddMilestoneType, so a name
                    // such as R&D leaves a bare ampersand that the parser would reject. Turning
                    // every '&' into '&amp;' lets the text parse, and the parsed value reads R&D
                    // again.
                    milestonetypes = milestonetypes.Replace("&", "&amp;");
                    XDocument objMilestones = XDocument.Parse(milestonetypes);

                    // Reads each MilestoneTypes child of the root as one item. A root with no such
                    // children gives an empty list. The DateTime cast parses the "o" text that Add
                    // writes, and a missing Modified element throws into the catch. Sorting goes
                    // through an OrderBy overload that takes the property name as a string.
                    if (objMilestones.Root != null)
                        lstmilestonetypes = (from r in objMilestones.Root.Elements("MilestoneTypes") select new LookupType { TypeName = (string)r.Element("MilestoneType"), CreatedBy = (string)r.Element("CreatedBy"), Modified = (DateTime)r.Element("Modified") }).OrderBy("TypeName").ToList();
                }
            }
            catch (Exception ex)
            {
                // Creates the shared error logger on first use, with the same lazy pattern as the
                // storage handler.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetMilestoneTypes", accountID, LogPriority.Normal.ToString(), ModuleType.MilestoneManager.ToString(), LogType.General.ToString());
            }

            // Null after an error or for an empty setting; otherwise the items are sorted by
            // TypeName.
            return lstmilestonetypes;
        }

        /// <summary>
        /// To Add the milestone Type
        /// </summary>
        /// <param name="accountID">AccountID</param>
        /// <param name="milestoneType">Milestone Type</param>
        /// <param name="userName">UserName</param>
        public void AddMilestoneType(string accountID, string milestoneType, string userName)
        {
            SettingsEntity objRecord = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // A null record makes the next line throw, and the error is logged with nothing
                // saved.
                objRecord = GetSettings(accountID);

                string xmlrec = Convert.ToString(objRecord.MilestoneTypes);

                // When XML already exists, the new block is inserted just before the closing
                // Setting tag, so it becomes the last item, and ordering is left to
                // GetMilestoneTypes. An empty setting gets a new one-item document. No duplicate
                // test is made here; CheckMilestoneTypeExist is the member that makes it.
                if (!string.IsNullOrEmpty(xmlrec))
                    xmlrec = xmlrec.Replace("</Setting>", "<MilestoneTypes><MilestoneType>" + milestoneType + "</MilestoneType><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></MilestoneTypes></Setting>");
                else
                    xmlrec = "<Setting><MilestoneTypes><MilestoneType>" + milestoneType + "</MilestoneType><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></MilestoneTypes></Setting>";

                // Only the milestone property changes. The audit fields are then stamped with the
                // same user before the whole record is written back.
                objRecord.MilestoneTypes = xmlrec;
                objRecord.ModifiedBy = userName;
                objRecord.Modified = DateTime.UtcNow;
                // Errors from the write are logged below and not rethrown, so the method returns
                // normally either way.
                UpdateSettings(accountID, objRecord);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // Passes the type and the user as extra arguments, so the input that failed can be
                // found in the log.
                objErrorLog.LogError(ex, "LookupValuesManager : AddMilestoneType", accountID, LogPriority.Normal.ToString(), ModuleType.MilestoneManager.ToString(), LogType.General.ToString(), milestoneType, userName);
            }
        }

        /// <summary>
        /// To Update the milestone Type
        /// </summary>
        /// <param name="accountID">AccountID</param>
        /// <param name="oldMilestoneType">Old Milestone Type</param>
        /// <param name="newMilestoneType">New Milestone Type</param>
        /// <param name="userName">Username</param>
        public void UpdateMilestoneType(string accountID, string oldMilestoneType, string newMilestoneType, string userName)
        {
            // Filled from the matching item and reused to rebuild its exact stored text. Both stay
            // empty when no item matches.
            string strCreatedBy = "";
            string strModifiedDate = "";
            SettingsEntity objRecord = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objRecord = GetSettings(accountID);
                // An empty setting becomes an empty string, which XDocument.Parse rejects.
                // Updating when no types are stored therefore ends in the catch block, and nothing
                // is saved.
                string xmlrec = Convert.ToString(objRecord.MilestoneTypes);
                XDocument objMilestone = new XDocument();

                // Encodes the whole string and then restores only the angle brackets. Tags stay
                // intact, while every '&' and quote inside text becomes an entity. For a stored
                // name R&D, the text now reads <MilestoneType>R&amp;D</MilestoneType>, which
                // parses and matches HtmlEncode("R&D") in the replace below.
                xmlrec = HttpUtility.HtmlEncode(xmlrec);
                xmlrec = xmlrec.Replace("&lt;", "<").Replace("&gt;", ">");

                objMilestone = XDocument.Parse(xmlrec);
                // Finds items by their trimmed, lower-cased name, so " Design " and "design"
                // select the same item. The query runs when the loop enumerates it, and an item
                // without a MilestoneType element throws there.
                var objMilestones = from x in objMilestone.Descendants("MilestoneTypes")
                                where x.Element("MilestoneType").Value.Trim().ToLower() == oldMilestoneType.Trim().ToLower()
                                select x;

                // If several items match, the last one's CreatedBy and Modified are kept.
                foreach (XElement objMilestonetype in objMilestones)
                {
                    strCreatedBy = objMilestonetype.Element("CreatedBy").Value;
                    strModifiedDate = objMilestonetype.Element("Modified").Value;
                }
                // Rewrites the item by exact text match, keeping CreatedBy and stamping a new
                // Modified. The search text uses the old name exactly as passed, so it is case-
                // and space-sensitive. For example, with stored "Design" and oldMilestoneType
                // "design", the metadata is found but the text is not, and the XML is saved
                // unchanged.
                xmlrec = xmlrec.Replace("<MilestoneTypes><MilestoneType>" + HttpUtility.HtmlEncode(oldMilestoneType) + "</MilestoneType><CreatedBy>" + strCreatedBy + "</CreatedBy><Modified>" + strModifiedDate + "</Modified></MilestoneTypes>", "<MilestoneTypes><MilestoneType>" + HttpUtility.HtmlEncode(newMilestoneType) + "</MilestoneType><CreatedBy>" + strCreatedBy + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></MilestoneTypes>");
                // Turns the entities back into raw characters, so the stored text keeps the same
                // form that AddMilestoneType writes.
                xmlrec = HttpUtility.HtmlDecode(xmlrec);

                objRecord.MilestoneTypes = xmlrec;
                objRecord.ModifiedBy = userName;
                objRecord.Modified = DateTime.UtcNow;

                // The record is written even when nothing was replaced, so ModifiedBy and Modified
                // change regardless.
                UpdateSettings(accountID, objRecord);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateMilestoneType", accountID, LogPriority.Normal.ToString(), ModuleType.MilestoneManager.ToString(), LogType.General.ToString(), oldMilestoneType, newMilestoneType, userName);
            }
        }

        /// <summary>
        /// To Delete the milestone Type
        /// </summary>
        /// <param name="accountID">AccountID</param>
        /// <param name="milestoneType">Milestone Type</param>
        public void DeleteMilestoneType(string accountID, string milestoneType, string userName)
        {
            // Hold the matched item's metadata, which is needed to rebuild its full text for
            // removal. Both stay empty if nothing matches.
            string strCreatedBy = "";
            string strModifiedDate = "";
            SettingsEntity objRecord = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objRecord = GetSettings(accountID);
                // As in UpdateMilestoneType, an empty setting fails to parse below, and the error
                // is logged with nothing saved.
                string xmlrec = Convert.ToString(objRecord.MilestoneTypes);
                XDocument objMilestone = new XDocument();

                // Uses the same encode-then-restore step as the update, so names containing '&' or
                // quotes match their encoded form in the removal text.
                xmlrec = HttpUtility.HtmlEncode(xmlrec);
                xmlrec = xmlrec.Replace("&lt;", "<").Replace("&gt;", ">");

                objMilestone = XDocument.Parse(xmlrec);
                // Trimmed, case-insensitive lookup, used only to recover CreatedBy and Modified
                // for the exact-text removal below.
                var objMilestones = from x in objMilestone.Descendants("MilestoneTypes")
                                    where x.Element("MilestoneType").Value.Trim().ToLower() == milestoneType.Trim().ToLower()
                                    select x;

                // The last match wins when the same name appears more than once.
                foreach (XElement objMilestonetype in objMilestones)
                {
                    strCreatedBy = objMilestonetype.Element("CreatedBy").Value;
                    strModifiedDate = objMilestonetype.Element("Modified").Value;
                }
                // Removes the item by replacing its full text with an empty string, and
                // String.Replace removes every exact copy. A name that differs from the stored one
                // in case or spacing leaves the text as it is.
                xmlrec = xmlrec.Replace("<MilestoneTypes><MilestoneType>" + HttpUtility.HtmlEncode(milestoneType) + "</MilestoneType><CreatedBy>" + strCreatedBy + "</CreatedBy><Modified>" + strModifiedDate + "</Modified></MilestoneTypes>", "");
                // Restores the raw characters before the text is stored.
                xmlrec = HttpUtility.HtmlDecode(xmlrec);

                objRecord.MilestoneTypes = xmlrec;
                objRecord.ModifiedBy = userName;
                objRecord.Modified = DateTime.UtcNow;
       
                // The record is saved and the audit fields are stamped even when nothing was
                // removed.
                UpdateSettings(accountID, objRecord);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteMilestoneType", accountID, LogPriority.Normal.ToString(), ModuleType.MilestoneManager.ToString(), LogType.General.ToString(), milestoneType, userName);
            }
        }

        /// <summary>
        /// To Check if Milestone Type exists already.
        /// </summary>
        /// <param name="accountID">Account Id</param>
        /// <param name="oldMilestoneType">Old Milestone Type</param>
        /// <param name="newMilestoneType">New Milestone Type</param>
        public bool CheckMilestoneTypeExist(string accountID, string oldMilestoneType, string newMilestoneType)
        {
            SettingsEntity objRecord = null;
            bool result = false;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // A null record throws on the next line, and the method then returns false.
                objRecord = GetSettings(accountID);

                string xmlrec = Convert.ToString(objRecord.MilestoneTypes);

                // Ordinal, case-sensitive test, so passing the same name twice (an edit that keeps
                // the name) is never a duplicate, and parsing is skipped. A change of case only,
                // such as "Design" to "design", passes this test, and the search below then finds
                // the stored "Design", so the result is true.
                if (oldMilestoneType != newMilestoneType)
                {
                    //To check if xml contains milestonetype like that
                    XDocument objMilestone = new XDocument();

                    // Same encoding as in UpdateMilestoneType. An empty setting fails to parse,
                    // and the catch leaves result false.
                    xmlrec = HttpUtility.HtmlEncode(xmlrec);
                    xmlrec = xmlrec.Replace("&lt;", "<").Replace("&gt;", ">");

                    objMilestone = XDocument.Parse(xmlrec);
                    // Matches the new name trimmed and lower-cased against every stored item.
                    var objMilestones = from x in objMilestone.Descendants("MilestoneTypes")
                                        where x.Element("MilestoneType").Value.Trim().ToLower() == newMilestoneType.Trim().ToLower()
                                        select x;

                    // Any match at all marks the new name as taken.
                    if (objMilestones.Count() > 0)
                        result = true;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : CheckMilestoneTypeExist", accountID, LogPriority.Normal.ToString(), ModuleType.MilestoneManager.ToString(), LogType.General.ToString(), oldMilestoneType, newMilestoneType);
            }

            // False means there is no clash, or that reading or parsing failed.
            return result;
        }
        #endregion

        #region Obligation Types
        /// <summary>
        /// To get the Obligation Types
        /// </summary>
        /// <param name="accountID">AccountID</param>
        public List<LookupType> GetObligationTypes(string accountID)
        {
            SettingsEntity objRecord = null;
            // Null for an empty setting, a missing root or any error, as with milestone types.
            List<LookupType> lstObligationtypes = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // A null record throws on the next line and is logged, giving null.
                objRecord = GetSettings(accountID);
                string obligationtypes = Convert.ToString(objRecord.ObligationTypes);

                if (!string.IsNullOrEmpty(obligationtypes))
                {
                    // Escapes the raw ampersands left by AddObligationType so the text parses. The
                    // parsed names read back unescaped.
                    obligationtypes = obligationtypes.Replace("&", "&amp;");
                    XDocument objObligations = XDocument.Parse(obligationtypes);

                    // Each ObligationTypes child becomes one item, and a missing Modified element
                    // throws into the catch. The list is sorted by TypeName.
                    if (objObligations.Root != null)
                        lstObligationtypes = (from r in objObligations.Root.Elements("ObligationTypes") select new LookupType { TypeName = (string)r.Element("ObligationType"), CreatedBy = (string)r.Element("CreatedBy"), Modified = (DateTime)r.Element("Modified") }).OrderBy("TypeName").ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // Logged under the obligation module type rather than the milestone one.
                objErrorLog.LogError(ex, "LookupValuesManager : GetObligationTypes", accountID, LogPriority.Normal.ToString(), ModuleType.ObligationManager.ToString(), LogType.General.ToString());
            }

            return lstObligationtypes;
        }

        /// <summary>
        /// To Add the Obligation Type
        /// </summary>
        /// <param name="accountID">AccountID</param>
        /// <param name="obligationType">Obligation Type</param>
        /// <param name="userName">UserName</param>
        public void AddObligationType(string accountID, string obligationType, string userName)
        {
            SettingsEntity objRecord = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objRecord = GetSettings(accountID);

                string xmlrec = Convert.ToString(objRecord.ObligationTypes);

                // Appends the new item before the closing Setting tag, or builds a one-item
                // document when the setting is empty.
                if (!string.IsNullOrEmpty(xmlrec))
                    xmlrec = xmlrec.Replace("</Setting>", "<ObligationTypes><ObligationType>" + obligationType + "</ObligationType><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ObligationTypes></Setting>");
                else
                    xmlrec = "<Setting><ObligationTypes><ObligationType>" + obligationType + "</ObligationType><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ObligationTypes></Setting>";

                // Only the obligation property and the audit fields change before the record is
                // written.
                objRecord.ObligationTypes = xmlrec;
                objRecord.ModifiedBy = userName;
                objRecord.Modified = DateTime.UtcNow;
                // Errors from the write are logged below, and the method still returns normally.
                UpdateSettings(accountID, objRecord);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : AddObligationType", accountID, LogPriority.Normal.ToString(), ModuleType.ObligationManager.ToString(), LogType.General.ToString(), obligationType, userName);
            }
        }

        /// <summary>
        /// To Update the Obligation Type
        /// </summary>
        /// <param name="accountID">AccountID</param>
        /// <param name="oldObligationType">Old Obligation Type</param>
        /// <param name="newObligationType">New Obligation Type</param>
        /// <param name="userName">Username</param>
        public void UpdateObligationType(string accountID, string oldObligationType, string newObligationType, string userName)
        {
            // Metadata of the matched item, used to rebuild its exact text. Both stay empty when
            // nothing matches.
            string strCreatedBy = "";
            string strModifiedDate = "";
            SettingsEntity objRecord = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objRecord = GetSettings(accountID);
                // An empty setting becomes "", which fails to parse below, so nothing is saved.
                string xmlrec = Convert.ToString(objRecord.ObligationTypes);
                XDocument objObligations = new XDocument();

                // Encodes the text and then restores the tags, so that entity-encoded names can be
                // matched against HtmlEncode of the argument.
                xmlrec = HttpUtility.HtmlEncode(xmlrec);
                xmlrec = xmlrec.Replace("&lt;", "<").Replace("&gt;", ">");

                objObligations = XDocument.Parse(xmlrec);
                // Trimmed and case-insensitive, and used only to recover the item's CreatedBy and
                // Modified.
                var objObligation = from x in objObligations.Descendants("ObligationTypes")
                                    where x.Element("ObligationType").Value.Trim().ToLower() == oldObligationType.Trim().ToLower()
                                    select x;

                // The last match wins. With no match, both values stay empty and the replace below
                // finds nothing.
                foreach (XElement objObligationtype in objObligation)
                {
                    strCreatedBy = objObligationtype.Element("CreatedBy").Value;
                    strModifiedDate = objObligationtype.Element("Modified").Value;
                }
                // Exact-text swap that keeps CreatedBy and sets Modified to the current time in
                // "o" format. Every exact copy of the old item is replaced, and a name differing
                // in case or spacing matches none.
                xmlrec = xmlrec.Replace("<ObligationTypes><ObligationType>" + HttpUtility.HtmlEncode(oldObligationType) + "</ObligationType><CreatedBy>" + strCreatedBy + "</CreatedBy><Modified>" + strModifiedDate + "</Modified></ObligationTypes>", "<ObligationTypes><ObligationType>" + HttpUtility.HtmlEncode(newObligationType) + "</ObligationType><CreatedBy>" + strCreatedBy + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ObligationTypes>");
                // Restores the raw characters before saving.
                xmlrec = HttpUtility.HtmlDecode(xmlrec);

                objRecord.ObligationTypes = xmlrec;
                objRecord.ModifiedBy = userName;
                objRecord.Modified = DateTime.UtcNow;

                // Written back even if no item was replaced.
                UpdateSettings(accountID, objRecord);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateObligationType", accountID, LogPriority.Normal.ToString(), ModuleType.ObligationManager.ToString(), LogType.General.ToString(), oldObligationType, newObligationType, userName);
            }
        }

        /// <summary>
        /// To Delete the Obligation Type
        /// </summary>
        /// <param name="accountID">AccountID</param>
        /// <param name="obligationType">Obligation Type</param>
        public void DeleteObligationType(string accountID, string obligationType, string userName)
        {
            // Metadata of the matched item, needed to rebuild its text for removal.
            string strCreatedBy = "";
            string strModifiedDate = "";
            SettingsEntity objRecord = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objRecord = GetSettings(accountID);
                // An empty setting fails to parse below and is logged, with nothing saved.
                string xmlrec = Convert.ToString(objRecord.ObligationTypes);
                XDocument objObligations = new XDocument();

                // Encodes the text and then restores the tags, so names with '&' or quotes match
                // their encoded form.
                xmlrec = HttpUtility.HtmlEncode(xmlrec);
                xmlrec = xmlrec.Replace("&lt;", "<").Replace("&gt;", ">");

                objObligations = XDocument.Parse(xmlrec);
                // Lookup by trimmed, lower-cased name that only supplies CreatedBy and Modified.
                var objObligation = from x in objObligations.Descendants("ObligationTypes")
                                    where x.Element("ObligationType").Value.Trim().ToLower() == obligationType.Trim().ToLower()
                                    select x;

                foreach (XElement objObligationtype in objObligation)
                {
                    strCreatedBy = objObligationtype.Element("CreatedBy").Value;
                    strModifiedDate = objObligationtype.Element("Modified").Value;
                }
                // Deletes every exact textual copy of the item. Case or spacing that differs from
                // the stored name leaves the text unchanged.
                xmlrec = xmlrec.Replace("<ObligationTypes><ObligationType>" + HttpUtility.HtmlEncode(obligationType) + "</ObligationType><CreatedBy>" + strCreatedBy + "</CreatedBy><Modified>" + strModifiedDate + "</Modified></ObligationTypes>", "");
                xmlrec = HttpUtility.HtmlDecode(xmlrec);

                objRecord.ObligationTypes = xmlrec;
                objRecord.ModifiedBy = userName;
                objRecord.Modified = DateTime.UtcNow;

                // The record and its audit fields are saved even when nothing was removed.
                UpdateSettings(accountID, objRecord);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteObligationType", accountID, LogPriority.Normal.ToString(), ModuleType.ObligationManager.ToString(), LogType.General.ToString(), obligationType, userName);
            }
        }

        /// <summary>
        /// To Check if Obligation Type exists already.
        /// </summary>
        /// <param name="accountID">Account Id</param>
        /// <param name="oldObligationType">Old Obligation Type</param>
        /// <param name="newObligationType">New Obligation Type</param>
        public bool CheckObligationTypeExist(string accountID, string oldObligationType, string newObligationType)
        {
            SettingsEntity objRecord = null;
            bool result = false;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objRecord = GetSettings(accountID);
                string xmlrec = Convert.ToString(objRecord.ObligationTypes);

                // Same name, compared ordinally, is reported as free without parsing.
                if (oldObligationType != newObligationType)
                {
                    //To check if xml contains obligationtype like that
                    XDocument objObligations = new XDocument();

                    // An empty setting fails to parse and leaves result false.
                    xmlrec = HttpUtility.HtmlEncode(xmlrec);
                    xmlrec = xmlrec.Replace("&lt;", "<").Replace("&gt;", ">");

                    objObligations = XDocument.Parse(xmlrec);
                    // Trimmed, case-insensitive match on the new name.
                    var objObligation = from x in objObligations.Descendants("ObligationTypes")
                                        where x.Element("ObligationType").Value.Trim().ToLower() == newObligationType.Trim().ToLower()
                                        select x;

                    // Any match marks the name as taken.
                    if (objObligation.Count() > 0)
                        result = true;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : CheckObligationTypeExist", accountID, LogPriority.Normal.ToString(), ModuleType.ObligationManager.ToString(), LogType.General.ToString(), oldObligationType, newObligationType);
            }

            // False means there is no clash, or that reading or parsing failed.
            return result;
        }
        #endregion
        #region Standard Lookupvalues
        /// <summary>
        /// To get the Standard  Types
        /// </summary>
        /// <param name="accountID">AccountID</param>
        /// <param name="oLookupType">Lookup Type</param>
        public List<LookupType> GetStandardLookupValues(string accountID, string oLookupType)
        {
            SettingsEntity objRecord = null;
            // Stays null for an unknown lookup key, since no case then sets the settings text.
            List<LookupType> lstLookupValues = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objRecord = GetSettings(accountID);
               
                string strStandardLookupValues = string.Empty;
                string strLookupType = string.Empty;
                string strStandardLookupValuesSettingsValue = string.Empty;
                // Maps the lookup key to the settings property, the container element name and the
                // item element name. For "RemediesorDamages", items are read from Remedies
                // elements and the name from each Remedy child. Any other key leaves all three
                // strings empty.
                switch (oLookupType)
                {
                    case "AreasofModification":
                        strStandardLookupValuesSettingsValue = Convert.ToString(objRecord.AreasofModification);
                        strStandardLookupValues = "AreasofModifications";
                        strLookupType = "AreasofModification";
                        break;                        
                   
                    // Key, container and item names all differ here: SendNoticesfor, SendNotices
                    // and SendNotice.
                    case "SendNoticesfor":
                        strStandardLookupValuesSettingsValue = Convert.ToString(objRecord.SendNoticesfor);
                        strStandardLookupValues = "SendNotices";
                        strLookupType = "SendNotice";
                        break;
                    case "ProcurementCategory":
                        strStandardLookupValuesSettingsValue = Convert.ToString(objRecord.ProcurementCategory);
                        strStandardLookupValues = "ProcurementCategories";
                        strLookupType = "ProcurementCategory";
                        break;
                    case "RemediesorDamages":
                        strStandardLookupValuesSettingsValue = Convert.ToString(objRecord.RemediesorDamages);
                        strStandardLookupValues = "Remedies";
                        strLookupType = "Remedy";
                        break;
                    case "ClauseCategory":
                        strStandardLookupValuesSettingsValue = Convert.ToString(objRecord.ClauseCategory);
                        strStandardLookupValues = "ClauseCategories";
                        strLookupType = "ClauseCategory";
                        break;
                }
                // Empty for an unset property or an unrecognised key, in which case the method
                // returns null.
                if (!string.IsNullOrEmpty(strStandardLookupValuesSettingsValue))
                {
                    // Escapes raw ampersands so the text parses, as in GetMilestoneTypes.
                    strStandardLookupValuesSettingsValue = strStandardLookupValuesSettingsValue.Replace("&", "&amp;");
                    XDocument objLookupValues = XDocument.Parse(strStandardLookupValuesSettingsValue);

                    // Builds the items with the element names chosen above. A missing Modified
                    // element throws into the catch, and the list is sorted by TypeName.
                    if (objLookupValues.Root != null)
                        lstLookupValues = (from r in objLookupValues.Root.Elements(strStandardLookupValues) select new LookupType { TypeName = (string)r.Element(strLookupType), CreatedBy = (string)r.Element("CreatedBy"), Modified = (DateTime)r.Element("Modified") }).OrderBy("TypeName").ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // Logged under the milestone module type for every lookup key.
                objErrorLog.LogError(ex, "LookupValuesManager : GetStandardLookupValues", accountID, LogPriority.Normal.ToString(), ModuleType.MilestoneManager.ToString(), LogType.General.ToString());
            }

            // Null after an error, an empty setting or an unknown key.
            return lstLookupValues;
        }

        /// <summary>
        /// To Add the Standard Lookup Value
        /// </summary>
        /// <param name="accountID">AccountID</param>
        /// <param name="standardlookupvalue">Standard Lookup Value</param>
        /// <param name="userName">UserName</param>
        /// <param name="oLookupType">Lookup Type</param>
        public void AddStandardLookupValue(string accountID, string standardlookupvalue, string userName, string oLookupType)
        {
            SettingsEntity objRecord = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objRecord = GetSettings(accountID);
                String strStandardLookupValue = string.Empty;
               
                // Each case appends to, or creates, the XML of its own property, using the same
                // container and item names that GetStandardLookupValues reads. The two switches
                // must stay in step.
                switch (oLookupType)
                {
                    // Item names are inserted as given, and the new item goes just before the
                    // closing Setting tag.
                    case "AreasofModification":
                        strStandardLookupValue = Convert.ToString(objRecord.AreasofModification);
                        if (!string.IsNullOrEmpty(strStandardLookupValue))
                            strStandardLookupValue = strStandardLookupValue.Replace("</Setting>", "<AreasofModifications><AreasofModification>" + standardlookupvalue + "</AreasofModification><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></AreasofModifications></Setting>");
                        else
                            strStandardLookupValue = "<Setting><AreasofModifications><AreasofModification>" + standardlookupvalue + "</AreasofModification><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></AreasofModifications></Setting>";

                        objRecord.AreasofModification = strStandardLookupValue;

                        break;                       
                    
                    // Written as SendNotices containers holding SendNotice names, matching the
                    // reader's mapping for this key.
                    case "SendNoticesfor":
                        strStandardLookupValue = Convert.ToString(objRecord.SendNoticesfor);
                        if (!string.IsNullOrEmpty(strStandardLookupValue))
                            strStandardLookupValue = strStandardLookupValue.Replace("</Setting>", "<SendNotices><SendNotice>" + standardlookupvalue + "</SendNotice><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></SendNotices></Setting>");
                        else
                            strStandardLookupValue = "<Setting><SendNotices><SendNotice>" + standardlookupvalue + "</SendNotice><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></SendNotices></Setting>";

                        objRecord.SendNoticesfor = strStandardLookupValue;
                        break;
                    case "ProcurementCategory":
                        strStandardLookupValue = Convert.ToString(objRecord.ProcurementCategory);
                        if (!string.IsNullOrEmpty(strStandardLookupValue))
                            strStandardLookupValue = strStandardLookupValue.Replace("</Setting>", "<ProcurementCategories><ProcurementCategory>" + standardlookupvalue + "</ProcurementCategory><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ProcurementCategories></Setting>");
                        else
                            strStandardLookupValue = "<Setting><ProcurementCategories><ProcurementCategory>" + standardlookupvalue + "</ProcurementCategory><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ProcurementCategories></Setting>";

                        objRecord.ProcurementCategory = strStandardLookupValue;
                        break;
                    // Written as Remedies containers holding Remedy names.
                    case "RemediesorDamages":
                        strStandardLookupValue = Convert.ToString(objRecord.RemediesorDamages);
                        if (!string.IsNullOrEmpty(strStandardLookupValue))
                            strStandardLookupValue = strStandardLookupValue.Replace("</Setting>", "<Remedies><Remedy>" + standardlookupvalue + "</Remedy><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></Remedies></Setting>");
                        else
                            strStandardLookupValue = "<Setting><Remedies><Remedy>" + standardlookupvalue + "</Remedy><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></Remedies></Setting>";

                        objRecord.RemediesorDamages = strStandardLookupValue;
                        break;
                    case "ClauseCategory":
                        strStandardLookupValue = Convert.ToString(objRecord.ClauseCategory);
                        if (!string.IsNullOrEmpty(strStandardLookupValue))
                            strStandardLookupValue = strStandardLookupValue.Replace("</Setting>", "<ClauseCategories><ClauseCategory>" + standardlookupvalue + "</ClauseCategory><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ClauseCategories></Setting>");
                        else
                            strStandardLookupValue = "<Setting><ClauseCategories><ClauseCategory>" + standardlookupvalue + "</ClauseCategory><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ClauseCategories></Setting>";

                        objRecord.ClauseCategory = strStandardLookupValue;
                        break;
                }
                // Reached for any key, so an unrecognised key changes only the audit fields before
                // the record is saved.
                objRecord.ModifiedBy = userName;
                objRecord.Modified = DateTime.UtcNow;
                // Errors from the write are logged below and not rethrown.
                UpdateSettings(accountID, objRecord);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // Logged under the milestone module type, with the value and user as extra
                // arguments.
                objErrorLog.LogError(ex, "LookupValuesManager : AddStandardLookupValue", accountID, LogPriority.Normal.ToString(), ModuleType.MilestoneManager.ToString(), LogType.General.ToString(), standardlookupvalue, userName);
            }
        }
        #endregion
    }
}
