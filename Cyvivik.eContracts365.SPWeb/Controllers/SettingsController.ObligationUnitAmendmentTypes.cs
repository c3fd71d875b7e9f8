/*
 * Handles the settings screens' create, rename and delete requests for three per-account lookup
 * lists: obligation types, unit types and amendment types. Each save action reads the account from
 * session and trims the new and old names from the posted form. It then runs the manager's
 * existence check and a case-insensitive duplicate check on the fetched list before adding or
 * updating. Renames and deletes also build an XML message for General.AddMessage, and every
 * successful change writes a user-activity record. All actions reply with JSON; failures are
 * logged through eContracts365ErrorLog and reply with the exception message.
 */
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.Mvc;
using Microsoft.WindowsAzure;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {


        /// <summary>
        /// Creates an obligation type when OldObligationType is empty, otherwise renames
        /// OldObligationType to NewObligationType. A save goes ahead only if
        /// CheckObligationTypeExist returns false and no other entry in the account's list matches
        /// the new name ignoring case. Otherwise the reply carries success false and an 'Exist'
        /// message. After the add or update and its activity record, the reply is success true with
        /// 'Saved'.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken()]
        public ActionResult SaveObligationType(FormCollection collection)
        {

            // Without an AccountID in session the form is never read and the else branch replies
            // with success false. This check also guarantees Session["AccountID"] is non-null when
            // the catch block calls ToString on it.
            if (Session["AccountID"] != null)
            {
                try
                {
                    string strAccountID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager clsLookupValuesManager = new LookupValuesManager();

                    // Both form fields must be posted: a missing field makes Trim throw, and the
                    // catch below turns that into a plain message reply. Because of the trimming,
                    // ' Fee ' and 'Fee' count as the same name in every later check, and the name
                    // is stored without the spaces.
                    var strNewObligationType = collection["NewObligationType"].Trim();
                    var strOldObligationType = collection["OldObligationType"].Trim();

                    // The manager's own check gets the account, old and new names and runs first.
                    // Any result other than false ends the request with the 'Exist' reply, and
                    // nothing is changed.
                    if (clsLookupValuesManager.CheckObligationTypeExist(strAccountID, strOldObligationType, strNewObligationType) == false)
                    {
                        IEnumerable<LookupType> lstLookupTypes = clsLookupValuesManager.GetObligationTypes(strAccountID);

                        // When the manager returns null for the list, the else branch adds the new
                        // name as a create even if an old name was posted. In that case a rename
                        // request becomes an add.
                        if (lstLookupTypes != null)
                        {
                            // Narrows the list to entries equal to the new name after lower-casing
                            // both sides. Where is deferred, so the filter runs again each time
                            // Count or FirstOrDefault below enumerates it.
                            lstLookupTypes = lstLookupTypes.Where(s => s.TypeName.ToLower().Equals(strNewObligationType.ToLower()));
                            // An empty old name marks a create; a non-empty one marks a rename of
                            // that old entry.
                            if (string.IsNullOrEmpty(strOldObligationType))
                            {
                                // Any case-insensitive match blocks the create. With 'Penalty'
                                // stored, posting 'PENALTY' returns the 'Exist' reply.
                                if (lstLookupTypes.Count() == 0)
                                {
                                    // The session user name is unescaped with
                                    // Uri.UnescapeDataString and then URL-decoded again before it
                                    // is passed as the acting user. A missing session value
                                    // becomes an empty string through Convert.ToString.
                                    clsLookupValuesManager.AddObligationType(strAccountID, strNewObligationType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    // The activity record is built only after the add call
                                    // returns, so if AddObligationType throws, no record is
                                    // written. ObjectID holds the trimmed name.
                                    UserActivityEntity clsUserActivity = new UserActivityEntity();
                                    clsUserActivity.ActionType = "Create";
                                    clsUserActivity.Activity = "Create Obligation Type: " + strNewObligationType;
                                    clsUserActivity.Object = "Settings Obligation Type";
                                    clsUserActivity.ObjectID = strNewObligationType;
                                    clsUserActivity.ParentObject = "Settings";
                                    clsUserActivity.ParentObjectID = "";
                                    clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);
                                }
                                else
                                {
                                    return Json(new { success = false, Response = "'" + strNewObligationType + "' Obligation Type Exist" });
                                }
                            }
                            else
                            {
                                // The second condition lets a rename change only letter case. With
                                // old 'Fee' and new 'fee', the stored 'Fee' matches the new name
                                // but also equals the old one, so data is null and the update
                                // runs. With old 'Fee' and new 'Penalty' while 'Penalty' exists,
                                // the match differs from the old name and the request is refused.
                                var data = lstLookupTypes.FirstOrDefault(a => a.TypeName.ToLower() == strNewObligationType.ToLower() && a.TypeName.ToLower() != strOldObligationType.ToLower());
                                if (data == null)
                                {
                                    // The update runs before the message and the activity record,
                                    // so a failing update leaves neither behind.
                                    clsLookupValuesManager.UpdateObligationType(strAccountID, strOldObligationType, strNewObligationType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    // Describes the rename as an XML string with the tenant, both
                                    // names, the lookup kind and the operation. Names go through
                                    // SecurityElement.Escape so characters such as & or < keep the
                                    // markup well formed; 'R&D' becomes 'R&amp;D'.
                                    string strMessageDetails = "";
                                    strMessageDetails += "<Message>";
                                    strMessageDetails += "<TenantID>" + strAccountID + "</TenantID>";
                                    strMessageDetails += "<NewObligationType>" + SecurityElement.Escape(strNewObligationType) + "</NewObligationType>";
                                    strMessageDetails += "<OldObligationType>" + SecurityElement.Escape(strOldObligationType) + "</OldObligationType>";
                                    strMessageDetails += "<RelationalData>ObligationType</RelationalData>";
                                    strMessageDetails += "<Operation>Update</Operation>";
                                    strMessageDetails += "</Message>";
                                    // The finished XML is handed to General.AddMessage. Only
                                    // renames and deletes send such a message; creates do not.
                                    new General.General().AddMessage(strMessageDetails);

                                    // The rename's activity record stores the new name in both
                                    // Activity and ObjectID and does not keep the old name.
                                    UserActivityEntity clsUserActivity = new UserActivityEntity();
                                    clsUserActivity.ActionType = "Update";
                                    clsUserActivity.Activity = "Edit Obligation Type: " + strNewObligationType;
                                    clsUserActivity.Object = "Settings Obligation Type";
                                    clsUserActivity.ObjectID = strNewObligationType;
                                    clsUserActivity.ParentObject = "Settings";
                                    clsUserActivity.ParentObjectID = "";
                                    clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);
                                }
                                else
                                {
                                    return Json(new { success = false, Response = "'" + strNewObligationType + "' Obligation Type Exist" });
                                }
                            }
                        }
                        else
                        {
                            // This create path is taken when no list was returned. No local
                            // duplicate check runs here, only the manager check above.
                            clsLookupValuesManager.AddObligationType(strAccountID, strNewObligationType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                            UserActivityEntity clsUserActivity = new UserActivityEntity();
                            clsUserActivity.ActionType = "Create";
                            clsUserActivity.Activity = "Create Obligation Type: " + strNewObligationType;
                            clsUserActivity.Object = "Settings Obligation Type";
                            clsUserActivity.ObjectID = strNewObligationType;
                            clsUserActivity.ParentObject = "Settings";
                            clsUserActivity.ParentObjectID = "";
                            clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);
                        }
                        // Reached after either the create or the rename branch completes, since
                        // every refusal has already returned.
                        return Json(new { success = true, Response = "Saved" });
                    }
                    else
                    {
                        return Json(new { success = false, Response = "'" + strNewObligationType + "' Obligation Type Exist" });
                    }
                }
                catch (Exception ex)
                {
                    // Logged with Info priority under the Settings module. Session["AccountID"] is
                    // non-null here because the outer check passed.
                    new eContracts365ErrorLog()
                   .LogError(ex, "SettingsController : SaveObligationType", Session["AccountID"].ToString(),
                             LogPriority.Info.ToString(), ModuleType.Settings.ToString(), LogType.Code.ToString());

                    // The error reply is the bare exception message string, not the
                    // success/Response object, so callers must handle both shapes.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(new { success = false, Response = "Account ID Not Available" });
            }
        }
        /// <summary>
        /// Deletes the named obligation type for the session's account, then sends a Delete XML
        /// message and writes an activity record, in that order. No existence check is made here,
        /// so the outcome rests on DeleteObligationType. On success the reply is the plain string
        /// 'Deleted'.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken()]
        public ActionResult DeleteObligationType(string obligationType)
        {

            if (Session["AccountID"] != null)
            {
                try
                {
                    string strAccountID = Convert.ToString(Session["AccountID"]);
                    // obligationType arrives from the request untrimmed and is passed on as
                    // received, unlike the trimmed names in the save actions.
                    new LookupValuesManager().DeleteObligationType(strAccountID, obligationType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                    // The delete message carries a single ObligationType element instead of the
                    // New/Old pair used for renames.
                    string strMessageDetails = "";
                    strMessageDetails += "<Message>";
                    strMessageDetails += "<TenantID>" + strAccountID + "</TenantID>";
                    strMessageDetails += "<ObligationType>" + SecurityElement.Escape(obligationType) + "</ObligationType>";
                    strMessageDetails += "<RelationalData>ObligationType</RelationalData>";
                    strMessageDetails += "<Operation>Delete</Operation>";
                    strMessageDetails += "</Message>";
                    new General.General().AddMessage(strMessageDetails);

                    UserActivityEntity clsUserActivity = new UserActivityEntity();
                    clsUserActivity.ActionType = "Delete";
                    clsUserActivity.Activity = "Obligation Type Deleted: " + obligationType;
                    clsUserActivity.Object = "Settings Obligation Type";
                    clsUserActivity.ObjectID = obligationType;
                    clsUserActivity.ParentObject = "Settings";
                    clsUserActivity.ParentObjectID = "";
                    clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);

                    // The success reply is a string rather than the save actions' success/Response
                    // object.
                    return Json("Deleted", JsonRequestBehavior.DenyGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog()
                  .LogError(ex, "SettingsController : DeleteObligationType", Session["AccountID"].ToString(),
                            LogPriority.Info.ToString(), ModuleType.Settings.ToString(), LogType.Code.ToString());

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // With no account in session the reply is the string 'Not Found', a different
                // shape from the save actions' no-session object.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }



        /// <summary>
        /// Same create-or-rename flow as SaveObligationType, applied to unit types through the
        /// NewUnitType and OldUnitType form fields and the unit-type manager calls. Refusals use
        /// the 'Unit Type Exist' wording.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken()]
        public ActionResult SaveUnitType(FormCollection collection)
        {

            if (Session["AccountID"] != null)
            {
                try
                {
                    string strAccountID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager clsLookupValuesManager = new LookupValuesManager();

                    // A missing NewUnitType or OldUnitType field makes Trim throw, and the catch
                    // replies with the exception message.
                    var strNewUnitType = collection["NewUnitType"].Trim();
                    var strOldUnitType = collection["OldUnitType"].Trim();

                    // If the manager check for unit types returns anything other than false, the
                    // save is refused before the list is fetched.
                    if (clsLookupValuesManager.CheckUnitTypeExist(strAccountID, strOldUnitType, strNewUnitType) == false)
                    {
                        IEnumerable<LookupType> lstLookupTypes = clsLookupValuesManager.GetUnitTypes(strAccountID);

                        if (lstLookupTypes != null)
                        {
                            // Case-insensitive filter on the new name, evaluated lazily by the
                            // Count or FirstOrDefault call that follows.
                            lstLookupTypes = lstLookupTypes.Where(s => s.TypeName.ToLower().Equals(strNewUnitType.ToLower()));
                            if (string.IsNullOrEmpty(strOldUnitType))
                            {
                                if (lstLookupTypes.Count() == 0)
                                {
                                    clsLookupValuesManager.AddUnitType(strAccountID, strNewUnitType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    UserActivityEntity clsUserActivity = new UserActivityEntity();
                                    clsUserActivity.ActionType = "Create";
                                    clsUserActivity.Activity = "Create Unit Type: " + strNewUnitType;
                                    clsUserActivity.Object = "Settings Unit Type";
                                    clsUserActivity.ObjectID = strNewUnitType;
                                    clsUserActivity.ParentObject = "Settings";
                                    clsUserActivity.ParentObjectID = "";
                                    clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);
                                }
                                else
                                {
                                    return Json(new { success = false, Response = "'" + strNewUnitType + "' Unit Type Exist" });
                                }
                            }
                            else
                            {
                                // With 'Kg' stored, renaming 'Kg' to 'KG' passes because the only
                                // match equals the old name. Renaming 'Litre' to 'kg' is refused.
                                var data = lstLookupTypes.FirstOrDefault(a => a.TypeName.ToLower() == strNewUnitType.ToLower() && a.TypeName.ToLower() != strOldUnitType.ToLower());
                                if (data == null)
                                {
                                    // The update comes first, so if it throws, no message and no
                                    // activity record follow.
                                    clsLookupValuesManager.UpdateUnitType(strAccountID, strOldUnitType, strNewUnitType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    // Rename message for unit types, with both names escaped and
                                    // RelationalData set to UnitType.
                                    string strMessageDetails = "";
                                    strMessageDetails += "<Message>";
                                    strMessageDetails += "<TenantID>" + strAccountID + "</TenantID>";
                                    strMessageDetails += "<NewUnitType>" + SecurityElement.Escape(strNewUnitType) + "</NewUnitType>";
                                    strMessageDetails += "<OldUnitType>" + SecurityElement.Escape(strOldUnitType) + "</OldUnitType>";
                                    strMessageDetails += "<RelationalData>UnitType</RelationalData>";
                                    strMessageDetails += "<Operation>Update</Operation>";
                                    strMessageDetails += "</Message>";
                                    new General.General().AddMessage(strMessageDetails);

                                    UserActivityEntity clsUserActivity = new UserActivityEntity();
                                    clsUserActivity.ActionType = "Update";
                                    clsUserActivity.Activity = "Edit Unit Type: " + strNewUnitType;
                                    clsUserActivity.Object = "Settings Unit Type";
                                    clsUserActivity.ObjectID = strNewUnitType;
                                    clsUserActivity.ParentObject = "Settings";
                                    clsUserActivity.ParentObjectID = "";
                                    clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);
                                }
                                else
                                {
                                    return Json(new { success = false, Response = "'" + strNewUnitType + "' Unit Type Exist" });
                                }
                            }
                        }
                        else
                        {
                            // Reached only when GetUnitTypes returns null. The name is added with
                            // only the manager check behind it.
                            clsLookupValuesManager.AddUnitType(strAccountID, strNewUnitType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                            UserActivityEntity clsUserActivity = new UserActivityEntity();
                            clsUserActivity.ActionType = "Create";
                            clsUserActivity.Activity = "Create Unit Type: " + strNewUnitType;
                            clsUserActivity.Object = "Settings Unit Type";
                            clsUserActivity.ObjectID = strNewUnitType;
                            clsUserActivity.ParentObject = "Settings";
                            clsUserActivity.ParentObjectID = "";
                            clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);
                        }
                        return Json(new { success = true, Response = "Saved" });
                    }
                    else
                    {
                        return Json(new { success = false, Response = "'" + strNewUnitType + "' Unit Type Exist" });
                    }
                }
                catch (Exception ex)
                {
                    // Errors from unit-type actions are logged under ModuleType.ProjectUnitType
                    // rather than Settings.
                    new eContracts365ErrorLog()
                   .LogError(ex, "SettingsController : SaveUnitType", Session["AccountID"].ToString(),
                             LogPriority.Info.ToString(), ModuleType.ProjectUnitType.ToString(), LogType.Code.ToString());

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(new { success = false, Response = "Account ID Not Available" });
            }
        }
        /// <summary>
        /// Deletes the named unit type, then sends the Delete message and writes the activity
        /// record. A throw at any step skips the remaining steps and returns the exception message.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken()]
        public ActionResult DeleteUnitType(string unitType)
        {

            if (Session["AccountID"] != null)
            {
                try
                {
                    string strAccountID = Convert.ToString(Session["AccountID"]);
                    // unitType is used exactly as received from the request.
                    new LookupValuesManager().DeleteUnitType(strAccountID, unitType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                    string strMessageDetails = "";
                    strMessageDetails += "<Message>";
                    strMessageDetails += "<TenantID>" + strAccountID + "</TenantID>";
                    strMessageDetails += "<UnitType>" + SecurityElement.Escape(unitType) + "</UnitType>";
                    strMessageDetails += "<RelationalData>UnitType</RelationalData>";
                    strMessageDetails += "<Operation>Delete</Operation>";
                    strMessageDetails += "</Message>";
                    new General.General().AddMessage(strMessageDetails);

                    UserActivityEntity clsUserActivity = new UserActivityEntity();
                    clsUserActivity.ActionType = "Delete";
                    // The activity text here reads 'Delete Unit Type:', while the obligation and
                    // amendment deletes use '... Type Deleted:'.
                    clsUserActivity.Activity = "Delete Unit Type: " + unitType;
                    clsUserActivity.Object = "Settings Unit Type";
                    clsUserActivity.ObjectID = unitType;
                    clsUserActivity.ParentObject = "Settings";
                    clsUserActivity.ParentObjectID = "";
                    clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);

                    return Json("Deleted", JsonRequestBehavior.DenyGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog()
                  .LogError(ex, "SettingsController : DeleteUnitType", Session["AccountID"].ToString(),
                            LogPriority.Info.ToString(), ModuleType.ProjectUnitType.ToString(), LogType.Code.ToString());

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // The no-session reply is the plain string 'Not Found'.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }



        /// <summary>
        /// Same create-or-rename flow as the other two save actions, for amendment types, driven by
        /// the NewAmendmentType and OldAmendmentType form fields. Refusals reply with the
        /// 'Amendment Type Exist' wording.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken()]
        public ActionResult SaveAmendmentType(FormCollection collection)
        {

            if (Session["AccountID"] != null)
            {
                try
                {
                    string strAccountID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager clsLookupValuesManager = new LookupValuesManager();

                    var strNewAmendmentType = collection["NewAmendmentType"].Trim();
                    var strOldAmendmentType = collection["OldAmendmentType"].Trim();

                    // The amendment-type manager check must return false before any local
                    // duplicate check runs.
                    if (clsLookupValuesManager.CheckAmendmentTypeExist(strAccountID, strOldAmendmentType, strNewAmendmentType) == false)
                    {
                        IEnumerable<LookupType> lstLookupTypes = clsLookupValuesManager.GetAmendmentTypes(strAccountID);

                        if (lstLookupTypes != null)
                        {
                            // Lower-cased equality filter; 'Extension' and 'EXTENSION' match each
                            // other.
                            lstLookupTypes = lstLookupTypes.Where(s => s.TypeName.ToLower().Equals(strNewAmendmentType.ToLower()));
                            if (string.IsNullOrEmpty(strOldAmendmentType))
                            {
                                if (lstLookupTypes.Count() == 0)
                                {
                                    clsLookupValuesManager.AddAmendmentType(strAccountID, strNewAmendmentType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    UserActivityEntity clsUserActivity = new UserActivityEntity();
                                    clsUserActivity.ActionType = "Create";
                                    clsUserActivity.Activity = "Create Amendment Type: " + strNewAmendmentType;
                                    clsUserActivity.Object = "Settings Amendment Type";
                                    clsUserActivity.ObjectID = strNewAmendmentType;
                                    clsUserActivity.ParentObject = "Settings";
                                    clsUserActivity.ParentObjectID = "";
                                    clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);
                                }
                                else
                                {
                                    return Json(new { success = false, Response = "'" + strNewAmendmentType + "' Amendment Type Exist" });
                                }
                            }
                            else
                            {
                                // A case-only rename such as 'extension' to 'Extension' passes,
                                // because the matching entry equals the old name.
                                var data = lstLookupTypes.FirstOrDefault(a => a.TypeName.ToLower() == strNewAmendmentType.ToLower() && a.TypeName.ToLower() != strOldAmendmentType.ToLower());
                                if (data == null)
                                {
                                    // The update goes before the message and the activity record,
                                    // so a failure here stops both.
                                    clsLookupValuesManager.UpdateAmendmentType(strAccountID, strOldAmendmentType, strNewAmendmentType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    string strMessageDetails = "";
                                    strMessageDetails += "<Message>";
                                    strMessageDetails += "<TenantID>" + strAccountID + "</TenantID>";
                                    strMessageDetails += "<NewAmendmentType>" + SecurityElement.Escape(strNewAmendmentType) + "</NewAmendmentType>";
                                    strMessageDetails += "<OldAmendmentType>" + SecurityElement.Escape(strOldAmendmentType) + "</OldAmendmentType>";
                                    strMessageDetails += "<RelationalData>AmendmentType</RelationalData>";
                                    strMessageDetails += "<Operation>Update</Operation>";
                                    strMessageDetails += "</Message>";
                                    // Rename message for amendment types, sent only after the
                                    // update call returns.
                                    new General.General().AddMessage(strMessageDetails);

                                    UserActivityEntity clsUserActivity = new UserActivityEntity();
                                    clsUserActivity.ActionType = "Update";
                                    clsUserActivity.Activity = "Edit Amendment Type: " + strNewAmendmentType;
                                    clsUserActivity.Object = "Settings Amendment Type";
                                    clsUserActivity.ObjectID = strNewAmendmentType;
                                    clsUserActivity.ParentObject = "Settings";
                                    clsUserActivity.ParentObjectID = "";
                                    clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);
                                }
                                else
                                {
                                    return Json(new { success = false, Response = "'" + strNewAmendmentType + "' Amendment Type Exist" });
                                }
                            }
                        }
                        else
                        {
                            // Create without a local duplicate check, taken only when
                            // GetAmendmentTypes returns null.
                            clsLookupValuesManager.AddAmendmentType(strAccountID, strNewAmendmentType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                            UserActivityEntity clsUserActivity = new UserActivityEntity();
                            clsUserActivity.ActionType = "Create";
                            clsUserActivity.Activity = "Create Amendment Type: " + strNewAmendmentType;
                            clsUserActivity.Object = "Settings Amendment Type";
                            clsUserActivity.ObjectID = strNewAmendmentType;
                            clsUserActivity.ParentObject = "Settings";
                            clsUserActivity.ParentObjectID = "";
                            clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);
                        }
                        return Json(new { success = true, Response = "Saved" });
                    }
                    else
                    {
                        return Json(new { success = false, Response = "'" + strNewAmendmentType + "' Amendment Type Exist" });
                    }
                }
                catch (Exception ex)
                {
                    // Errors from amendment-type actions are logged under
                    // ModuleType.ContractAmendmentType.
                    new eContracts365ErrorLog()
                   .LogError(ex, "SettingsController : SaveAmendmentType", Session["AccountID"].ToString(),
                             LogPriority.Info.ToString(), ModuleType.ContractAmendmentType.ToString(), LogType.Code.ToString());

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(new { success = false, Response = "Account ID Not Available" });
            }
        }
        /// <summary>
        /// Deletes the named amendment type, then sends the Delete message and writes the activity
        /// record. On success the reply is the string 'Deleted'.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken()]
        public ActionResult DeleteAmendmentType(string amendmentType)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string strAccountID = Convert.ToString(Session["AccountID"]);
                    // No existence or trimming step comes before the delete; amendmentType is
                    // passed as received.
                    new LookupValuesManager().DeleteAmendmentType(strAccountID, amendmentType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                    string strMessageDetails = "";
                    strMessageDetails += "<Message>";
                    strMessageDetails += "<TenantID>" + strAccountID + "</TenantID>";
                    // The name is escaped so markup characters in it cannot break the XML message.
                    strMessageDetails += "<AmendmentType>" + SecurityElement.Escape(amendmentType) + "</AmendmentType>";
                    strMessageDetails += "<RelationalData>AmendmentType</RelationalData>";
                    strMessageDetails += "<Operation>Delete</Operation>";
                    strMessageDetails += "</Message>";
                    new General.General().AddMessage(strMessageDetails);

                    UserActivityEntity clsUserActivity = new UserActivityEntity();
                    clsUserActivity.ActionType = "Delete";
                    clsUserActivity.Activity = "Amendment Type Deleted: " + amendmentType;
                    clsUserActivity.Object = "Settings Amendment Type";
                    clsUserActivity.ObjectID = amendmentType;
                    clsUserActivity.ParentObject = "Settings";
                    clsUserActivity.ParentObjectID = "";
                    clsUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), clsUserActivity);

                    // The reply shapes match the other delete actions: 'Deleted' on success, the
                    // exception message on failure, 'Not Found' without a session.
                    return Json("Deleted", JsonRequestBehavior.DenyGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog()
                  .LogError(ex, "SettingsController : DeleteAmendmentType", Session["AccountID"].ToString(),
                            LogPriority.Info.ToString(), ModuleType.ContractAmendmentType.ToString(), LogType.Code.ToString());

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
    }
}
