/*
 * Serves the settings actions that maintain per-account custom lookups, term fields and term
 * sheets, passing the tenant ID held in Session["AccountID"] to every LookupValuesManager call.
 * Each action checks that session value first and otherwise returns a short JSON message or a
 * model-less view. Creating or deleting a lookup and changing its values persist through
 * LookupValuesManager and then write an audit record through UserActivityManager. Edits and
 * deletions of values also post an XML message through General.AddMessage. A lookup keeps its
 * values twice on one entity, as a semicolon-separated LookupFields string and as an
 * XMLLookupFields document, and SaveCustomLookupField rewrites both before a single
 * UpdateCustomLookup call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Xml.Linq;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        #region CustomLookupsActions

        /// <summary>
        /// Creates an empty custom lookup from the posted LookupName and logs the creation. The
        /// result is always a JSON string, "Saved" or the exception message, so the caller must
        /// inspect the text rather than the HTTP status.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveCustomLookup(FormCollection collection)
        {
            // A missing tenant ID skips all work and returns a message instead of an error status.
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                    CustomLookUpEntity objCustomLookUpEntity = new CustomLookUpEntity();
                    objCustomLookUpEntity.LookupName = System.Convert.ToString(collection["LookupName"]);
                    // A new lookup starts with no values; SaveCustomLookupField later appends to
                    // this semicolon list.
                    objCustomLookUpEntity.LookupFields = "";
                    objCustomLookUpEntity.Created = DateTime.UtcNow;
                    // The session user name is unescaped twice, first by Uri.UnescapeDataString
                    // and then by UrlDecode, so a stored value such as "a%2540b" ends up as "a@b".
                    objCustomLookUpEntity.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    objCustomLookUpEntity.Modified = DateTime.UtcNow;
                    objCustomLookUpEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    objLookupValuesManager.CreateCustomLookup(System.Convert.ToString(Session["AccountID"]), objCustomLookUpEntity);

                    //Audit Logs-Coding Start
                    UserActivityEntity objUserActivityEntity = new UserActivityEntity();
                    objUserActivityEntity.ActionType = Cyvivik.eContracts365.General.General.Action.Create.ToString();
                    objUserActivityEntity.Activity =  "Create Custom Lookup: "+ objCustomLookUpEntity.LookupName;
                    objUserActivityEntity.Object = "Custom LookUp";
                    // RowKey is read only after CreateCustomLookup has run on the same entity
                    // object.
                    objUserActivityEntity.ObjectID = objCustomLookUpEntity.RowKey;
                    objUserActivityEntity.ParentObject = "Settings";
                    objUserActivityEntity.ParentObjectID = "";
                    objUserActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    UserActivityManager objUserActivityManager = new UserActivityManager();
                    objUserActivityManager.CreateUserActivity(System.Convert.ToString(Session["AccountID"]), objUserActivityEntity);
                    //Audit Logs-Coding End


                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog ObjeContractsErrorManager = new eContracts365ErrorLog();
                    ObjeContractsErrorManager.LogError(ex, "SettingsController : SaveCustomLookup", Convert.ToString(Session["AccountID"]), LogPriority.Medium.ToString(), ModuleType.AccountManager.ToString(), LogType.NonFatal.ToString());
                    // The failure text is returned with AllowGet, while the success path uses
                    // plain Json, which MVC refuses to serialize on a GET request.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // This reply still goes out as a successful JSON response.
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Removes a whole custom lookup by name and records the deletion in the audit log.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteCustomLookup(string customlookupname)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    CustomLookUpEntity objCustomLookUpEntity = new CustomLookUpEntity();
                    string strTenantID = System.Convert.ToString(Session["AccountID"]);
                    LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                    // The entity is read before the delete so that its RowKey is still available
                    // for the audit entry below.
                    objCustomLookUpEntity = objLookupValuesManager.GetCustomLookupValueDetails(strTenantID, "", customlookupname);
                    // Deletion is keyed by name, not by the RowKey fetched above.
                    objLookupValuesManager.DeleteCustomLookupValue(strTenantID, customlookupname);

                    //Audit Logs-Coding Start
                    UserActivityEntity objUserActivityEntity = new UserActivityEntity();
                    objUserActivityEntity.ActionType = Cyvivik.eContracts365.General.General.Action.Delete.ToString();
                    objUserActivityEntity.Activity = "Delete Custom Lookup: "+ customlookupname;
                    objUserActivityEntity.Object = "Custom LookUp";
                    objUserActivityEntity.ObjectID = objCustomLookUpEntity.RowKey;
                    objUserActivityEntity.ParentObject = "Settings";
                    objUserActivityEntity.ParentObjectID = "";
                    objUserActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    UserActivityManager objUserActivityManager = new UserActivityManager();
                    objUserActivityManager.CreateUserActivity(System.Convert.ToString(Session["AccountID"]), objUserActivityEntity);
                    //Audit Logs-Coding End

                    return Json("Deleted", JsonRequestBehavior.DenyGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog ObjeContractsErrorManager = new eContracts365ErrorLog();
                    ObjeContractsErrorManager.LogError(ex, "SettingsController : DeleteCustomLookup", Convert.ToString(Session["AccountID"]), LogPriority.Medium.ToString(), ModuleType.AccountManager.ToString(), LogType.NonFatal.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Renders the page for one lookup, putting its values in ViewBag as a sorted list and as
        /// typed LookupType entries. Any exception, including a lookup that cannot be found, is
        /// logged and the view still renders with whatever ViewBag values were already set.
        /// </summary>
        public ActionResult CustomLookupValues(string lookupname)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // The name may arrive URL-encoded, e.g. "Contract%20Type" becomes "Contract
                    // Type", and must match the stored name exactly.
                    lookupname = HttpUtility.UrlDecode(lookupname);
                    LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                    CustomLookUpEntity objCustomLookUpEntity = objLookupValuesManager.GetCustomLookupValueDetails(Convert.ToString(Session["AccountID"]), "", lookupname);
                    // This typed list is used only when the semicolon list is non-empty.
                    List<LookupType> lstLookUpTypeFields = objLookupValuesManager.GetCustomLookupNew(Convert.ToString(Session["AccountID"]), lookupname);

                    // An empty value list leaves both ViewBag entries null, so the view must
                    // handle the no-values case.
                    if (String.IsNullOrEmpty(objCustomLookUpEntity.LookupFields))
                    {
                        ViewBag.LookupFields = null;
                        ViewBag.XMLLookupFields = null;
                    }
                    else
                    {
                        // The values are sorted ordinally by default string comparison, e.g.
                        // "b;A;c" shows as A, b, c under the current culture.
                        ViewBag.LookupFields = objCustomLookUpEntity.LookupFields.Split(';').OrderBy(c => c);
                        ViewBag.XMLLookupFields = lstLookUpTypeFields;
                    }
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog ObjeContractsErrorManager = new eContracts365ErrorLog();
                    ObjeContractsErrorManager.LogError(ex, "SettingsController : CustomLookupValues", Convert.ToString(Session["AccountID"]), LogPriority.Medium.ToString(), ModuleType.AccountManager.ToString(), LogType.NonFatal.ToString());
                }
                // The view is returned on both success and failure paths.
                return View();
            }
            else
                return View();
        }

        /// <summary>
        /// Adds, renames or removes one value of a custom lookup, chosen by Operation ("Add",
        /// "Edit" or "Delete"), keeping the semicolon list and the XML document in step. Any other
        /// Operation value changes nothing and returns an empty string.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveCustomLookupField(string LookupName, string FieldName, string OldFieldName, string Operation)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // Both names are trimmed before any comparison, so a null OldFieldName throws
                    // here and ends in the generic error reply, even for "Add".
                    FieldName = FieldName.Trim();
                    OldFieldName = OldFieldName.Trim();
                    string strReturnMessage = "";
                    string strCreatedBy = "", strModifiedDate = "";
                    string strNewXMLData = "";
                    LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                    // A single entity is loaded, changed in memory by the chosen branch, and
                    // written back once with UpdateCustomLookup.
                    CustomLookUpEntity objCustomLookUpEntity = objLookupValuesManager.GetCustomLookupValueDetails(Convert.ToString(Session["AccountID"]), "", LookupName);

                    // Comparison is case-sensitive, so "add" matches no branch.
                    if (Operation == "Add")
                    {
                        if (String.IsNullOrEmpty(objCustomLookUpEntity.LookupFields))
                        {
                            objCustomLookUpEntity.LookupFields = FieldName;
                        }
                        else
                        {
                            // Appends without checking for an existing entry, e.g. "A;B" plus "C"
                            // gives "A;B;C"; an empty list takes the name alone with no leading
                            // semicolon.
                            objCustomLookUpEntity.LookupFields = objCustomLookUpEntity.LookupFields + ";" + FieldName;
                        }
                        //Adding XML Values
                        string strXML = Convert.ToString(objCustomLookUpEntity.XMLLookupFields);

                        // An existing document gets the new entry spliced in just before its
                        // closing tag; an empty one is built from scratch below.
                        if (!String.IsNullOrEmpty(strXML))
                        {
                            // Only "<" in the value is escaped to "&lt;"; the Modified stamp uses
                            // the round-trip "o" format, which includes the UTC marker.
                            strXML = strXML.Replace("</Lookups>", "<CustomLookups><CustomLookupsValue>" + FieldName.Replace("<", "&lt;") + "</CustomLookupsValue><CreatedBy>" + HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))) + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></CustomLookups></Lookups>");
                            objCustomLookUpEntity.XMLLookupFields = strXML;
                        }
                        else
                        {
                            // The first value creates the root Lookups element holding one
                            // CustomLookups entry with value, creator and timestamp.
                            strXML = "<Lookups><CustomLookups><CustomLookupsValue>" + FieldName.Replace("<", "&lt;") + "</CustomLookupsValue><CreatedBy>" + HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))) + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></CustomLookups></Lookups>";
                            objCustomLookUpEntity.XMLLookupFields = strXML;
                        }
                        //Audit Logs-Coding Start
                        UserActivityEntity objUserActivityEntity = new UserActivityEntity();
                        objUserActivityEntity.ActionType = Cyvivik.eContracts365.General.General.Action.Create.ToString();
                        objUserActivityEntity.Activity = "Create Field: " + FieldName;
                        objUserActivityEntity.Object = "Custom LookUp Field";
                        // The audit ObjectID is the lookup's RowKey, not an ID for the value.
                        objUserActivityEntity.ObjectID = objCustomLookUpEntity.RowKey;
                        objUserActivityEntity.ParentObject = "Settings";
                        objUserActivityEntity.ParentObjectID = "";
                        objUserActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager objUserActivityManager = new UserActivityManager();
                        objUserActivityManager.CreateUserActivity(System.Convert.ToString(Session["AccountID"]), objUserActivityEntity);
                        //Audit Logs-Coding End

                        objCustomLookUpEntity.Modified = DateTime.UtcNow;
                        objCustomLookUpEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        // Modified and ModifiedBy are set just before the write, so the entity's
                        // own stamps reflect this change.
                        objLookupValuesManager.UpdateCustomLookup(Convert.ToString(Session["AccountID"]), objCustomLookUpEntity);
                        strReturnMessage = "Saved";
                    }
                    else if (Operation == "Edit")
                    {
                        //Editing the lookupvalues
                        string strValuesToInsert = "";
                        // Every list entry equal to OldFieldName is replaced in place, keeping
                        // order, e.g. "A;B;C" with old "B" and new "X" gives "A;X;C". A null
                        // LookupFields throws here and lands in the catch block.
                        string[] strLookUpValues = objCustomLookUpEntity.LookupFields.Split(';');
                        foreach (string val in strLookUpValues)
                        {
                            if (val == OldFieldName)
                            {
                                if (strValuesToInsert == "")
                                {
                                    strValuesToInsert = FieldName;
                                }
                                else
                                {
                                    strValuesToInsert = strValuesToInsert + ";" + FieldName;
                                }
                            }
                            else
                            {
                                if (strValuesToInsert == "")
                                {
                                    strValuesToInsert = val;
                                }
                                else
                                {
                                    strValuesToInsert = strValuesToInsert + ";" + val;
                                }
                            }

                        }

                        // The rebuilt list replaces the old one even if nothing matched, in which
                        // case it is unchanged.
                        objCustomLookUpEntity.LookupFields = strValuesToInsert;

                        //Editing the XML value
                        string strXML = Convert.ToString(objCustomLookUpEntity.XMLLookupFields);
                        // HTML-encoding and then restoring only the angle brackets leaves tags
                        // intact but turns a raw "&" in stored values into "&amp;", so
                        // XDocument.Parse accepts text such as "A & B".
                        strXML = HttpUtility.HtmlEncode(strXML);
                        strXML = strXML.Replace("&lt;", "<").Replace("&gt;", ">");

                        // Finds every entry whose value equals OldFieldName; the loop below keeps
                        // the CreatedBy and Modified of the last match. With no match both stay
                        // empty.
                        var records = XDocument.Parse(strXML).Descendants("CustomLookups").Where(x => (string)x.Element("CustomLookupsValue") == OldFieldName);
                        foreach (var rec in records)
                        {
                            // These two strings are needed to rebuild the exact literal text of
                            // the old entry for the string replacement below.
                            strCreatedBy = rec.Element("CreatedBy").Value;
                            strModifiedDate = rec.Element("Modified").Value;
                        }

                        // The entry is replaced as literal text, so the old value is HTML-encoded
                        // the same way the document was, e.g. "A & B" is searched as "A &amp; B".
                        // CreatedBy is kept and Modified gets a fresh timestamp. If no match was
                        // found the search text cannot occur and the XML is left as is.
                        strXML = strXML.Replace("<CustomLookups><CustomLookupsValue>" + HttpUtility.HtmlEncode(OldFieldName) + "</CustomLookupsValue><CreatedBy>" + strCreatedBy + "</CreatedBy><Modified>" + strModifiedDate + "</Modified></CustomLookups>", "<CustomLookups><CustomLookupsValue>" + HttpUtility.HtmlEncode(FieldName.Replace("<", "&lt;")) + "</CustomLookupsValue><CreatedBy>" + strCreatedBy + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></CustomLookups>");
                        // Decoding the whole document reverses the encoding applied before
                        // parsing.
                        strXML = HttpUtility.HtmlDecode(strXML);
                        objCustomLookUpEntity.XMLLookupFields = strXML;

                        //Audit Logs-Coding Start
                        UserActivityEntity objUserActivityEntity = new UserActivityEntity();
                        objUserActivityEntity.ActionType = Cyvivik.eContracts365.General.General.Action.Update.ToString();
                        objUserActivityEntity.Activity = "Edit Field Name: " + FieldName;
                        objUserActivityEntity.Object = "Custom LookUp Field";
                        objUserActivityEntity.ObjectID = objCustomLookUpEntity.RowKey;
                        objUserActivityEntity.ParentObject = "Settings";
                        objUserActivityEntity.ParentObjectID = "";
                        objUserActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager objUserActivityManager = new UserActivityManager();
                        objUserActivityManager.CreateUserActivity(System.Convert.ToString(Session["AccountID"]), objUserActivityEntity);
                        //Audit Logs-Coding End 

                        objCustomLookUpEntity.Modified = DateTime.UtcNow;
                        objCustomLookUpEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        objLookupValuesManager.UpdateCustomLookup(Convert.ToString(Session["AccountID"]), objCustomLookUpEntity);

                        // DisableFormatting makes the message a single line, e.g.
                        // <Message><TenantID>…</TenantID><NewCustomLookupValue>…</NewCustomLookupValue>…</Message>,
                        // carrying old and new values, the lookup name and "Update".
                        strNewXMLData = new XElement("Message",
                            new XElement("TenantID", Convert.ToString(Session["AccountID"])),
                            new XElement("NewCustomLookupValue", FieldName ?? ""),
                            new XElement("OldCustomLookupValue", OldFieldName ?? ""),
                            new XElement("LookupType", LookupName ?? ""),
                            new XElement("RelationalData", "CustomLookupvalue"),
                            new XElement("Operation", "Update")).ToString(SaveOptions.DisableFormatting);
                        // The message is posted only after the entity has been saved, so a failed
                        // save sends nothing.
                        General.General objGeneralService = new General.General();
                        objGeneralService.AddMessage(strNewXMLData);

                        strReturnMessage = "Saved";
                    }
                    else if (Operation == "Delete")
                    {
                        //Deleting lookup Values
                        string strValuesToInsert = "";
                        // Removes every entry equal to FieldName, e.g. "A;B;C" without "B" gives
                        // "A;C"; removing the only value leaves an empty string.
                        string[] strLookUpValues = objCustomLookUpEntity.LookupFields.Split(';');
                        foreach (string val in strLookUpValues)
                        {
                            // The list is filtered by FieldName, while the XML lookup below and
                            // the outgoing message use OldFieldName.
                            if (val != FieldName)
                            {
                                if (strValuesToInsert == "")
                                {
                                    strValuesToInsert = val;
                                }
                                else
                                {
                                    strValuesToInsert = strValuesToInsert + ";" + val;
                                }
                            }
                        }

                        objCustomLookUpEntity.LookupFields = strValuesToInsert;

                        //deleting XML values
                        string strXML = Convert.ToString(objCustomLookUpEntity.XMLLookupFields);
                        strXML = HttpUtility.HtmlEncode(strXML);
                        strXML = strXML.Replace("&lt;", "<").Replace("&gt;", ">");

                        // Uses the same encode-and-parse steps as the Edit branch to recover the
                        // stored CreatedBy and Modified of the entry being removed.
                        var records = XDocument.Parse(strXML).Descendants("CustomLookups").Where(x => (string)x.Element("CustomLookupsValue") == OldFieldName);
                        foreach (var rec in records)
                        {
                            strCreatedBy = rec.Element("CreatedBy").Value;
                            strModifiedDate = rec.Element("Modified").Value;
                        }

                        // Replacing the rebuilt entry text with an empty string removes it;
                        // without a match the document is unchanged.
                        strXML = strXML.Replace("<CustomLookups><CustomLookupsValue>" + HttpUtility.HtmlEncode(OldFieldName) + "</CustomLookupsValue><CreatedBy>" + strCreatedBy + "</CreatedBy><Modified>" + strModifiedDate + "</Modified></CustomLookups>", "");
                        strXML = HttpUtility.HtmlDecode(strXML);
                        objCustomLookUpEntity.XMLLookupFields = strXML;

                        //Audit Logs-Coding Start
                        UserActivityEntity objUserActivityEntity = new UserActivityEntity();
                        objUserActivityEntity.ActionType = Cyvivik.eContracts365.General.General.Action.Delete.ToString();
                        objUserActivityEntity.Activity = "Delete Field: " + FieldName;
                        objUserActivityEntity.Object = "Custom LookUp Field";
                        objUserActivityEntity.ObjectID = objCustomLookUpEntity.RowKey;
                        objUserActivityEntity.ParentObject = "Settings";
                        objUserActivityEntity.ParentObjectID = "";
                        objUserActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager objUserActivityManager = new UserActivityManager();
                        objUserActivityManager.CreateUserActivity(System.Convert.ToString(Session["AccountID"]), objUserActivityEntity);
                        //Audit Logs-Coding End 

                        objCustomLookUpEntity.Modified = DateTime.UtcNow;
                        objCustomLookUpEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        objLookupValuesManager.UpdateCustomLookup(Convert.ToString(Session["AccountID"]), objCustomLookUpEntity);

                        // The delete message carries LookupValue instead of the old and new value
                        // pair, with Operation "Delete".
                        strNewXMLData = new XElement("Message",
                            new XElement("TenantID", Convert.ToString(Session["AccountID"])),
                            new XElement("LookupType", LookupName ?? ""),
                            new XElement("LookupValue", OldFieldName ?? ""),
                            new XElement("RelationalData", "CustomLookupvalue"),
                            new XElement("Operation", "Delete")).ToString(SaveOptions.DisableFormatting);
                        General.General objGeneralService = new General.General();
                        objGeneralService.AddMessage(strNewXMLData);

                        strReturnMessage = "Saved";
                    }
                    // Add, Edit and Delete all answer "Saved".
                    return Json(strReturnMessage);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog ObjeContractsErrorManager = new eContracts365ErrorLog();
                    ObjeContractsErrorManager.LogError(ex, "SettingsController : SaveCustomLookupField", Convert.ToString(Session["AccountID"]), LogPriority.Medium.ToString(), ModuleType.AccountManager.ToString(), LogType.NonFatal.ToString(), LookupName, FieldName, OldFieldName, Operation);

                    // Unlike the other actions, the failure reply hides the exception text, while
                    // the log entry receives all four request values.
                    return Json("Internal Server Error.");
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Returns every custom lookup entity for the account as JSON, for GET callers.
        /// </summary>
        [HttpGet]
        public ActionResult GetCustomLookupValues()
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // The result is serialized as returned by the manager.
                    IEnumerable<CustomLookUpEntity> strLookUpValue = new LookupValuesManager().GetCustomLookupValues(System.Convert.ToString(Session["AccountID"]));
                    return Json(strLookUpValue, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog ObjeContractsErrorManager = new eContracts365ErrorLog();
                    ObjeContractsErrorManager.LogError(ex, "SettingsController : GetCustomLookupValues", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.AccountManager.ToString(), LogType.NonFatal.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        #endregion

        #region TermFields

        /// <summary>
        /// Adds a term field when the form has no RowKey, or updates the one it names. The values
        /// are stored as raw form strings, including Order and Required. There is no try/catch, so
        /// storage errors reach the framework.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveTermField(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                TermFieldsEntity objTermFieldEntity = new TermFieldsEntity();
                objTermFieldEntity.TermTitle = collection["TermTitle"];
                string TermTitleNoSpecial = Regex.Replace(objTermFieldEntity.TermTitle, @"[^a-zA-Z0-9_]+", " ");
                objTermFieldEntity.FieldType = collection["FieldType"];
                objTermFieldEntity.Defaultselection = collection["Defaultselection"];
                objTermFieldEntity.Choices = collection["Choices"];
                objTermFieldEntity.Order = collection["Order"];
                objTermFieldEntity.Required = collection["Required"];
                objTermFieldEntity.Created = DateTime.UtcNow;
                objTermFieldEntity.Modified = DateTime.UtcNow;
                objTermFieldEntity.CreatedBy = "";
                objTermFieldEntity.ModifiedBy = "";

                string strTenantID = System.Convert.ToString(Session["AccountID"]);
                // An empty or missing RowKey means a new field; any other value is passed through
                // as the key to update.
                if (String.IsNullOrEmpty(collection["RowKey"]))
                {
                    objLookupValuesManager.AddTermField(strTenantID, objTermFieldEntity);
                }
                else
                {
                    objLookupValuesManager.UpdateTermField(strTenantID, collection["RowKey"], objTermFieldEntity);
                }
                return Json("Saved");
            }
            // Reached only when the session has no tenant ID.
            return Json("Account ID Not Available");
        }

        /// <summary>
        /// Returns one term field as JSON, or a "Not Found" string when there is no tenant in the
        /// session.
        /// </summary>
        [HttpGet]
        public ActionResult GetTermFieldDetails(string termFieldId)
        {
            if (Session["AccountID"] != null)
            {
                TermFieldsEntity objTermFieldEntity = new LookupValuesManager().GetTermFieldDetails(System.Convert.ToString(Session["AccountID"]), termFieldId);
                return Json(objTermFieldEntity, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        #endregion

        #region TermSheet

        /// <summary>
        /// Adds or updates a term sheet in the same way SaveTermField does, keyed on the posted
        /// RowKey; CreatedBy and ModifiedBy are saved as empty strings.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveTermSheet(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                TermSheetEntity objTermSheetEntity = new TermSheetEntity();
                objTermSheetEntity.TermSheet = collection["TermSheet"];
                objTermSheetEntity.Description = collection["Description"];
                objTermSheetEntity.Created = DateTime.UtcNow;
                objTermSheetEntity.Modified = DateTime.UtcNow;
                objTermSheetEntity.CreatedBy = "";
                objTermSheetEntity.ModifiedBy = "";

                string strTenantID = System.Convert.ToString(Session["AccountID"]);
                // A blank RowKey selects AddTermSheet, otherwise UpdateTermSheet on that key.
                if (String.IsNullOrEmpty(collection["RowKey"]))
                {
                    objLookupValuesManager.AddTermSheet(strTenantID, objTermSheetEntity);
                }
                else
                {
                    objLookupValuesManager.UpdateTermSheet(strTenantID, collection["RowKey"], objTermSheetEntity);
                }
                return Json("Saved");
            }
            return Json("Account ID Not Available");
        }

        [HttpGet]
        public ActionResult GetTermSheetDetails(string termSheetId)
        {
            if (Session["AccountID"] != null)
            {
                TermSheetEntity objTermFieldEntity = new LookupValuesManager().GetTermSheetDetails(System.Convert.ToString(Session["AccountID"]), termSheetId);
                return Json(objTermFieldEntity, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Deletes a term sheet by ID and reports success without an audit entry. Any exception is
        /// left uncaught.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteTermSheet(string termSheetID)
        {
            if (Session["AccountID"] != null)
            {
                LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                objLookupValuesManager.DeleteTermSheet(System.Convert.ToString(Session["AccountID"]), termSheetID);
                return Json("Term Sheet Deleted");
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Renders the term fields of one sheet. The tenant comes from the session, not from the
        /// AccountID parameter.
        /// </summary>
        public ActionResult TermSheetMetadata(string AccountID, string termSheetID)
        {
            if (Session["AccountID"] != null)
            {
                // Without a tenant the else branch returns the view with no model, so the view
                // must handle a null model.
                IEnumerable<TermFieldsEntity> objTermFieldEntity = new LookupValuesManager().GetTermSheetDetailsFields(System.Convert.ToString(Session["AccountID"]), termSheetID);
                return View(objTermFieldEntity);
            }
            else
            {
                return View();
            }
        }
        #endregion
    }
}
