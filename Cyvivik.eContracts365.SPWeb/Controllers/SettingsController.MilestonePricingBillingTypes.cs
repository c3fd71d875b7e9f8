/*
 * Handles tenant-scoped create, rename and delete requests for three lookup lists: milestone
 * types, pricing types and billing frequencies. The three pairs of Save and Delete actions run the
 * same steps and differ only in form fields, manager methods and log labels. Each action reads the
 * tenant from Session["AccountID"] and the acting user from Session["UserName"], and does its
 * storage work through a fresh LookupValuesManager. A save asks the manager whether the old/new
 * pair exists, then filters the tenant's list to names matching the new one ignoring case, to
 * choose between an add (no old name) and a rename (old name given). Renames and deletes, but
 * never creates, then pass an XML notice to General.AddMessage, and each stored change is recorded
 * through UserActivityManager, while any exception is logged through eContracts365ErrorLog and its
 * message returned as JSON.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using System;
using System.Web.Mvc;
using Cyvivik.eContracts365.TableEntities;
using System.Linq;
using System.Security;
using System.Web;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {
        #region :: Milestone Type ::

        /// <summary>
        /// Saves a milestone type from the form fields NewMilestoneType and OldMilestoneType: an
        /// empty OldMilestoneType means create, and a non-empty one means rename old to new.
        /// Replies with JSON {success, message}, which is "Saved" on success or a "'name' Milestone
        /// Type Exist" message when the name is taken, or with the bare exception message string if
        /// anything throws.
        /// </summary>
        [AntiForgeryToken]
        [HttpPost]
        public ActionResult SaveMilestoneType(FormCollection collection)
        {
            // Without a tenant in session nothing is read or written, and the request ends in the
            // "Account ID Not Available" reply at the bottom.
            if (Session["AccountID"] != null)
            {
                try
                {
                    // This tenant ID keys every manager call, the XML notice and the activity
                    // record made below.
                    var tenantID = Convert.ToString(Session["AccountID"]);
                    // A new manager is created per request; no state is kept on the controller
                    // between calls.
                    var lookupValuesManager = new LookupValuesManager();

                    // Both names are trimmed before any comparison, so " Design " and "Design"
                    // count as the same name, and the trimmed form is what gets stored and logged.
                    // A field missing from the form makes Trim throw, which the catch below turns
                    // into an exception reply.
                    var newMilestoing = collection["NewMilestoneType"].Trim();
                    var oldMilestoing = collection["OldMilestoneType"].Trim();

                    // The manager's own check on the old/new pair runs first. When it reports
                    // true, the request ends with the Exist reply from the else branch and the
                    // list below is never fetched.
                    if (!lookupValuesManager.CheckMilestoneTypeExist(tenantID, oldMilestoing, newMilestoing))
                    {
                        // The tenant's full milestone type list, used only for the
                        // case-insensitive duplicate checks that follow.
                        var milestionTypesList = lookupValuesManager.GetMilestoneTypes(tenantID);
                        // A null list leaves nothing to compare against, so the else branch adds
                        // the new name straight away.
                        if (milestionTypesList != null)
                        {
                            //Filter Out the List
                            milestionTypesList = milestionTypesList.Where(s => s.TypeName.ToLower().Equals(newMilestoing.ToLower())).ToList();
                            // After the filter, the list holds only entries whose TypeName equals
                            // the new name ignoring case. An empty or null old name selects the
                            // create path, and anything else selects the rename path.
                            if (string.IsNullOrEmpty(oldMilestoing))
                            {
                                // On the create path any match means the name is taken. For
                                // example, adding "design" while "Design" exists leaves one entry
                                // in the filtered list, so the Exist reply is returned and nothing
                                // is stored.
                                if (milestionTypesList.Count() == 0)
                                {
                                    // The acting user is the session value unescaped by
                                    // Uri.UnescapeDataString and then URL-decoded, so "a%20b"
                                    // becomes "a b". The same decoded name is written as UserID on
                                    // the activity record.
                                    lookupValuesManager.AddMilestoneType(tenantID, newMilestoing, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    //Update in User Activity
                                    UserActivityEntity personUserActivity = new UserActivityEntity();
                                    // The activity is written only after AddMilestoneType returns,
                                    // so a failed add leaves no Create record.
                                    personUserActivity.ActionType = "Create";
                                    personUserActivity.Activity = "Create Milestone Type: " + newMilestoing;
                                    personUserActivity.Object = "Settings Milestone Type";
                                    personUserActivity.ObjectID = newMilestoing;
                                    personUserActivity.ParentObject = "Settings";
                                    personUserActivity.ParentObjectID = "";
                                    personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                                }
                                else
                                {
                                    // This reply carries the trimmed new name, not the text as it
                                    // was posted.
                                    return Json(new { success = false, message = "'" + newMilestoing + "' Milestone Type Exist" });
                                }
                            }
                            else
                            {
                                // On the rename path an entry counts as a duplicate only if it
                                // matches the new name but not the old one, so a change of case
                                // alone is allowed. Example: old "Phase 1" and new "phase 1" give
                                // a filtered list holding "Phase 1". Its lowercase equals the old
                                // name's lowercase, so duplicateRecord is null and the update
                                // runs.
                                var duplicateRecord = milestionTypesList.FirstOrDefault(a => ((a.TypeName.ToLower() == newMilestoing.ToLower()) && (a.TypeName.ToLower() != oldMilestoing.ToLower())));
                                if (duplicateRecord == null)
                                {
                                    // The rename is stored first. The notice and activity record
                                    // that follow are built only after this returns, so if it
                                    // throws neither is produced.
                                    lookupValuesManager.UpdateMilestoneType(tenantID, oldMilestoing, newMilestoing, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    #region :: Update Milestone Type in Project Search ::
                                    // The rename notice is built by string concatenation. Each
                                    // type name goes through SecurityElement.Escape so that
                                    // characters such as <, > and & cannot alter the element
                                    // structure.
                                    var xmlMessage = "";
                                    xmlMessage += "<Message>";
                                    xmlMessage += "<TenantID>" + tenantID + "</TenantID>";
                                    xmlMessage += "<NewMilestoneType>" + SecurityElement.Escape(newMilestoing) + "</NewMilestoneType>";
                                    xmlMessage += "<OldMilestoneType>" + SecurityElement.Escape(oldMilestoing) + "</OldMilestoneType>";
                                    xmlMessage += "<RelationalData>MilestoneType</RelationalData>";
                                    xmlMessage += "<Operation>Update</Operation>";
                                    xmlMessage += "</Message>";
                                    // Only renames reach AddMessage, and the create paths send no
                                    // notice. If this call throws, the rename is already stored,
                                    // no activity record is written, and the catch block answers
                                    // with the exception text.
                                    new General.General().AddMessage(xmlMessage);
                                    #endregion

                                    //Update in User Activity
                                    UserActivityEntity personUserActivity = new UserActivityEntity();
                                    // Logged as an Update with the new name as ObjectID; the old
                                    // name appears nowhere in this record.
                                    personUserActivity.ActionType = "Update";
                                    personUserActivity.Activity = "Edit Milestone Type: " + newMilestoing;
                                    personUserActivity.Object = "Settings Milestone Type";
                                    personUserActivity.ObjectID = newMilestoing;
                                    personUserActivity.ParentObject = "Settings";
                                    personUserActivity.ParentObjectID = "";
                                    personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                                }
                                else
                                {
                                    // The name matched an entry other than the one being renamed,
                                    // so nothing is stored.
                                    return Json(new { success = false, message = "'" + newMilestoing + "' Milestone Type Exist" });
                                }
                            }
                        }
                        else
                        {
                            // Reached only when GetMilestoneTypes returned null. The add runs
                            // without the per-name filtering above and is logged as a Create even
                            // if an old name was supplied.
                            lookupValuesManager.AddMilestoneType(tenantID, newMilestoing, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                            //Update in User Activity
                            UserActivityEntity personUserActivity = new UserActivityEntity();
                            personUserActivity.ActionType = "Create";
                            personUserActivity.Activity = "Create Milestone Type: " + newMilestoing;
                            personUserActivity.Object = "Settings Milestone Type";
                            personUserActivity.ObjectID = newMilestoing;
                            personUserActivity.ParentObject = "Settings";
                            personUserActivity.ParentObjectID = "";
                            personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                        }

                        // All three storing paths (create, rename, and add with no list) share
                        // this reply.
                        return Json(new { success = true, message = "Saved" });
                    }
                    else
                    {
                        // The manager's pair check answered true, so neither the list nor any
                        // storage call was touched.
                        return Json(new { success = false, message = "'" + newMilestoing + "' Milestone Type Exist" });
                    }
                }
                catch (Exception ex)
                {
                    // A new logger is created per failure. The error is logged at High priority
                    // under the ScriptsCodes module tag, with the method name as its source.
                    eContracts365ErrorLog eContracts365 = new eContracts365ErrorLog();
                    eContracts365.LogError(ex, "SettingsController : SaveMilestoneType", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.ScriptsCodes.ToString(), LogType.Error.ToString());
                    // This reply is a bare string, not the {success, message} object the other
                    // replies use, so a client must handle both shapes.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // This is the only reply that needs no manager, and it uses the same {success,
                // message} shape as the other save replies.
                return Json(new { success = false, message = "Account ID Not Available" });
            }
        }

        /// <summary>
        /// Removes the named milestone type for the session tenant. No existence check is made; the
        /// value goes to the manager as given. A Delete notice and an activity record follow.
        /// Replies "Deleted", "Not Found" when no tenant is in session, or the exception message.
        /// </summary>
        [AntiForgeryToken]
        [HttpDelete]
        public ActionResult DeleteMilestoneType(string milestoneType)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    var tenantID = Convert.ToString(Session["AccountID"]);
                    var lookupValuesManager = new LookupValuesManager();
                    // The delete is stored before the notice, so a delete that throws produces
                    // neither notice nor activity record.
                    lookupValuesManager.DeleteMilestoneType(tenantID, milestoneType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                    #region :: Update Milestone Type in Project Search ::
                    // A delete notice carries a single MilestoneType element instead of the
                    // New/Old pair used for renames. RelationalData and Operation name the list
                    // and the action.
                    var xmlMessage = "";
                    xmlMessage += "<Message>";
                    xmlMessage += "<TenantID>" + tenantID + "</TenantID>";
                    xmlMessage += "<MilestoneType>" + SecurityElement.Escape(milestoneType) + "</MilestoneType>";
                    xmlMessage += "<RelationalData>MilestoneType</RelationalData>";
                    xmlMessage += "<Operation>Delete</Operation>";
                    xmlMessage += "</Message>";
                    // If this throws, the delete is already stored but no activity is recorded.
                    new General.General().AddMessage(xmlMessage);
                    #endregion

                    //Update in User Activity
                    UserActivityEntity personUserActivity = new UserActivityEntity();
                    // The deleted name serves both as ObjectID and as the suffix of the Activity
                    // text.
                    personUserActivity.ActionType = "Delete";
                    personUserActivity.Activity = "Milestone Type Deleted: " + milestoneType;
                    personUserActivity.Object = "Settings Milestone Type";
                    personUserActivity.ObjectID = milestoneType;
                    personUserActivity.ParentObject = "Settings";
                    personUserActivity.ParentObjectID = "";
                    personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                    // The action only accepts DELETE requests, so DenyGet does not affect the
                    // normal flow here.
                    return Json("Deleted", JsonRequestBehavior.DenyGet);
                }
                catch (Exception ex)
                {
                    // Same logging as SaveMilestoneType, with this method's name as source.
                    eContracts365ErrorLog eContracts365 = new eContracts365ErrorLog();
                    eContracts365.LogError(ex, "SettingsController : DeleteMilestoneType", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.ScriptsCodes.ToString(), LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // Unlike the save actions, this reply is a plain string rather than a {success,
                // message} object.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
        #endregion

        #region :: Pricing Type ::

        /// <summary>
        /// Runs the same create/rename flow as SaveMilestoneType for contract pricing types. It
        /// reads NewPricingType and OldPricingType, calls the ContractPricingType manager methods,
        /// and words its refusals as "Pricing Type Exist".
        /// </summary>
        [AntiForgeryToken]
        [HttpPost]
        public ActionResult SavePricingType(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    var tenantID = Convert.ToString(Session["AccountID"]);
                    var lookupValuesManager = new LookupValuesManager();

                    // Trimmed as in the milestone flow. OldPricingType is sent empty for a create.
                    var newPricingType = collection["NewPricingType"].Trim();
                    var oldPricingType = collection["OldPricingType"].Trim();

                    // The manager's pair check again comes before the list is fetched.
                    if (!lookupValuesManager.CheckContractPricingTypeExist(tenantID, oldPricingType, newPricingType))
                    {
                        var pricingTypesList = lookupValuesManager.GetContractPricingTypes(tenantID);
                        // A null list sends the request to the unfiltered add in the else branch.
                        if (pricingTypesList != null)
                        {
                            //Filter Out the List
                            pricingTypesList = pricingTypesList.Where(s => s.TypeName.ToLower().Equals(newPricingType.ToLower())).ToList();
                            // The filtered list now holds only entries equal to the new name
                            // ignoring case. An empty old name selects create.
                            if (string.IsNullOrEmpty(oldPricingType))
                            {
                                // With "Fixed Price" stored, a request to add "FIXED PRICE" finds
                                // one match and is refused.
                                if (pricingTypesList.Count() == 0)
                                {
                                    // The user name is decoded the same way as in the milestone
                                    // actions.
                                    lookupValuesManager.AddContractPricingType(tenantID, newPricingType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    //Update in User Activity
                                    UserActivityEntity personUserActivity = new UserActivityEntity();
                                    personUserActivity.ActionType = "Create";
                                    personUserActivity.Activity = "Create Pricing Type: " + newPricingType;
                                    personUserActivity.Object = "Settings Pricing Type";
                                    personUserActivity.ObjectID = newPricingType;
                                    personUserActivity.ParentObject = "Settings";
                                    personUserActivity.ParentObjectID = "";
                                    personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                                }
                                else
                                {
                                    return Json(new { success = false, message = "'" + newPricingType + "' Pricing Type Exist" });
                                }
                            }
                            else
                            {
                                // Renaming "Fixed" to "Hourly" while "hourly" exists finds that
                                // entry, which differs from the old name, so the rename is
                                // refused. Renaming "Fixed" to "FIXED" passes.
                                var duplicateRecord = pricingTypesList.FirstOrDefault(a => ((a.TypeName.ToLower() == newPricingType.ToLower()) && (a.TypeName.ToLower() != oldPricingType.ToLower())));
                                if (duplicateRecord == null)
                                {
                                    // Stored before the notice and the activity record, as in the
                                    // milestone rename.
                                    lookupValuesManager.UpdateContractPricingType(tenantID, oldPricingType, newPricingType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    #region :: Update Pricing Type in Project Search ::
                                    var xmlMessage = "";
                                    xmlMessage += "<Message>";
                                    xmlMessage += "<TenantID>" + tenantID + "</TenantID>";
                                    // Both names are XML-escaped. For example, "T&M" is written as
                                    // "T&amp;M".
                                    xmlMessage += "<NewPricingType>" + SecurityElement.Escape(newPricingType) + "</NewPricingType>";
                                    xmlMessage += "<OldPricingType>" + SecurityElement.Escape(oldPricingType) + "</OldPricingType>";
                                    // RelationalData tells which lookup list the notice concerns,
                                    // here PricingType.
                                    xmlMessage += "<RelationalData>PricingType</RelationalData>";
                                    xmlMessage += "<Operation>Update</Operation>";
                                    xmlMessage += "</Message>";
                                    // Pricing types are announced through AddMessage only on
                                    // rename and delete.
                                    new General.General().AddMessage(xmlMessage);
                                    #endregion

                                    //Update in User Activity
                                    UserActivityEntity personUserActivity = new UserActivityEntity();
                                    // Logged as an Update under the new name.
                                    personUserActivity.ActionType = "Update";
                                    personUserActivity.Activity = "Edit Pricing Type: " + newPricingType;
                                    personUserActivity.Object = "Settings Pricing Type";
                                    personUserActivity.ObjectID = newPricingType;
                                    personUserActivity.ParentObject = "Settings";
                                    personUserActivity.ParentObjectID = "";
                                    personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                                }
                                else
                                {
                                    // The new name belongs to another entry, so nothing is stored.
                                    return Json(new { success = false, message = "'" + newPricingType + "' Pricing Type Exist" });
                                }
                            }
                        }
                        else
                        {
                            // Fallback when GetContractPricingTypes returned null. The name is
                            // added and logged as a Create without the duplicate filtering.
                            lookupValuesManager.AddContractPricingType(tenantID, newPricingType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                            //Update in User Activity
                            UserActivityEntity personUserActivity = new UserActivityEntity();
                            personUserActivity.ActionType = "Create";
                            personUserActivity.Activity = "Create Pricing Type: " + newPricingType;
                            personUserActivity.Object = "Settings Pricing Type";
                            personUserActivity.ObjectID = newPricingType;
                            personUserActivity.ParentObject = "Settings";
                            personUserActivity.ParentObjectID = "";
                            personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                        }

                        // Shared success reply for every path that stored a change.
                        return Json(new { success = true, message = "Saved" });
                    }
                    else
                    {
                        // Refused by the manager's pair check before any list was read.
                        return Json(new { success = false, message = "'" + newPricingType + "' Pricing Type Exist" });
                    }
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog eContracts365 = new eContracts365ErrorLog();
                    // Logged under the Contracts module tag, whereas the milestone actions use
                    // ScriptsCodes.
                    eContracts365.LogError(ex, "SettingsController : SavePricingType", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString());
                    // The exception message is returned as a bare JSON string.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // No tenant in session, so nothing is read or written.
                return Json(new { success = false, message = "Account ID Not Available" });
            }
        }

        /// <summary>
        /// Deletes a pricing type by name for the session tenant, in the same order as
        /// DeleteMilestoneType. The manager deletes it, an XML Delete notice with a PricingType
        /// element is sent, and then a Delete activity is recorded.
        /// </summary>
        [AntiForgeryToken]
        [HttpDelete]
        public ActionResult DeletePricingType(string pricingType)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    var tenantID = Convert.ToString(Session["AccountID"]);
                    var lookupValuesManager = new LookupValuesManager();
                    // The name is passed as received. Unlike in the save action, no trimming is
                    // done.
                    lookupValuesManager.DeleteContractPricingType(tenantID, pricingType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                    #region :: Update Pricing Type in Project Search ::
                    var xmlMessage = "";
                    xmlMessage += "<Message>";
                    xmlMessage += "<TenantID>" + tenantID + "</TenantID>";
                    // Escaped the same way as the rename notices.
                    xmlMessage += "<PricingType>" + SecurityElement.Escape(pricingType) + "</PricingType>";
                    xmlMessage += "<RelationalData>PricingType</RelationalData>";
                    xmlMessage += "<Operation>Delete</Operation>";
                    xmlMessage += "</Message>";
                    // Sent only after the manager delete has returned.
                    new General.General().AddMessage(xmlMessage);
                    #endregion

                    //Update in User Activity
                    UserActivityEntity personUserActivity = new UserActivityEntity();
                    personUserActivity.ActionType = "Delete";
                    // The Activity text here starts "Delete Pricing Type:", while the milestone
                    // delete uses "Milestone Type Deleted:".
                    personUserActivity.Activity = "Delete Pricing Type: " + pricingType;
                    personUserActivity.Object = "Settings Pricing Type";
                    personUserActivity.ObjectID = pricingType;
                    personUserActivity.ParentObject = "Settings";
                    personUserActivity.ParentObjectID = "";
                    personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                    // Success reply is the plain string "Deleted".
                    return Json("Deleted", JsonRequestBehavior.DenyGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog eContracts365 = new eContracts365ErrorLog();
                    // Logged at High priority under the Contracts module tag.
                    eContracts365.LogError(ex, "SettingsController : DeletePricingType", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // A plain string, matching the other delete actions.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
        #endregion

        #region :: Billing Frequency ::

        /// <summary>
        /// Runs the same create/rename flow for billing frequencies, reading NewBillingFrequency
        /// and OldBillingFrequency. Entries are compared on their TypeName property, just as in the
        /// other two lists.
        /// </summary>
        [AntiForgeryToken]
        [HttpPost]
        public ActionResult SaveBillingFrequency(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    var tenantID = Convert.ToString(Session["AccountID"]);
                    var lookupValuesManager = new LookupValuesManager();

                    // Trimmed before every check and before storing.
                    var newBillingFrequency = collection["NewBillingFrequency"].Trim();
                    var oldBillingFrequency = collection["OldBillingFrequency"].Trim();

                    // The manager's pair check short-circuits to the Exist reply.
                    if (!lookupValuesManager.CheckBillingFrequencyExist(tenantID, oldBillingFrequency, newBillingFrequency))
                    {
                        // Fetched only after the pair check passes.
                        var billingFrequencyList = lookupValuesManager.GetBillingFrequency(tenantID);
                        if (billingFrequencyList != null)
                        {
                            //Filter Out the List
                            billingFrequencyList = billingFrequencyList.Where(s => s.TypeName.ToLower().Equals(newBillingFrequency.ToLower())).ToList();
                            // An empty old name selects create, and a non-empty one selects
                            // rename.
                            if (string.IsNullOrEmpty(oldBillingFrequency))
                            {
                                // Adding "monthly" while "Monthly" exists leaves one match, so the
                                // request is refused.
                                if (billingFrequencyList.Count() == 0)
                                {
                                    // Stored before the Create activity is written.
                                    lookupValuesManager.AddBillingFrequency(tenantID, newBillingFrequency, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    //Update in User Activity
                                    UserActivityEntity personUserActivity = new UserActivityEntity();
                                    personUserActivity.ActionType = "Create";
                                    personUserActivity.Activity = "Create Billing Frequency: " + newBillingFrequency;
                                    personUserActivity.Object = "Settings Billing Frequency";
                                    personUserActivity.ObjectID = newBillingFrequency;
                                    personUserActivity.ParentObject = "Settings";
                                    personUserActivity.ParentObjectID = "";
                                    personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                                }
                                else
                                {
                                    return Json(new { success = false, message = "'" + newBillingFrequency + "' Billing Frequency Exist" });
                                }
                            }
                            else
                            {
                                // Renaming "Monthly" to "MONTHLY" passes, because the only match
                                // equals the old name ignoring case. Renaming "Monthly" to
                                // "Quarterly" while "Quarterly" exists is refused.
                                var duplicateRecord = billingFrequencyList.FirstOrDefault(a => ((a.TypeName.ToLower() == newBillingFrequency.ToLower()) && (a.TypeName.ToLower() != oldBillingFrequency.ToLower())));
                                if (duplicateRecord == null)
                                {
                                    // The rename is stored before the notice is built, so a failed
                                    // update sends nothing.
                                    lookupValuesManager.UpdateBillingFrequency(tenantID, oldBillingFrequency, newBillingFrequency, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    #region :: Update Billing Frequency in Project Search ::
                                    var xmlMessage = "";
                                    xmlMessage += "<Message>";
                                    xmlMessage += "<TenantID>" + tenantID + "</TenantID>";
                                    // New and old frequency names are both escaped for XML.
                                    xmlMessage += "<NewBillingFrequency>" + SecurityElement.Escape(newBillingFrequency) + "</NewBillingFrequency>";
                                    xmlMessage += "<OldBillingFrequency>" + SecurityElement.Escape(oldBillingFrequency) + "</OldBillingFrequency>";
                                    xmlMessage += "<RelationalData>BillingFrequency</RelationalData>";
                                    xmlMessage += "<Operation>Update</Operation>";
                                    xmlMessage += "</Message>";
                                    // Only the rename path of this action sends a notice.
                                    new General.General().AddMessage(xmlMessage);
                                    #endregion

                                    //Update in User Activity
                                    UserActivityEntity personUserActivity = new UserActivityEntity();
                                    // Recorded as an Update under the new name.
                                    personUserActivity.ActionType = "Update";
                                    personUserActivity.Activity = "Edit Billing Frequency: " + newBillingFrequency;
                                    personUserActivity.Object = "Settings Billing Frequency";
                                    personUserActivity.ObjectID = newBillingFrequency;
                                    personUserActivity.ParentObject = "Settings";
                                    personUserActivity.ParentObjectID = "";
                                    personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                                }
                                else
                                {
                                    // The new name is held by a different entry, so nothing is
                                    // stored.
                                    return Json(new { success = false, message = "'" + newBillingFrequency + "' Billing Frequency Exist" });
                                }
                            }
                        }
                        else
                        {
                            // Fallback for a null list. The name is added without filtering and
                            // logged as a Create.
                            lookupValuesManager.AddBillingFrequency(tenantID, newBillingFrequency, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                            //Update in User Activity
                            UserActivityEntity personUserActivity = new UserActivityEntity();
                            personUserActivity.ActionType = "Create";
                            personUserActivity.Activity = "Create Billing Frequency: " + newBillingFrequency;
                            personUserActivity.Object = "Settings Billing Frequency";
                            personUserActivity.ObjectID = newBillingFrequency;
                            personUserActivity.ParentObject = "Settings";
                            personUserActivity.ParentObjectID = "";
                            personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                        }

                        // Success reply shared by all three storing paths.
                        return Json(new { success = true, message = "Saved" });
                    }
                    else
                    {
                        // Refused by the manager's pair check.
                        return Json(new { success = false, message = "'" + newBillingFrequency + "' Billing Frequency Exist" });
                    }
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog eContracts365 = new eContracts365ErrorLog();
                    // Logged at High priority under the Contracts module tag.
                    eContracts365.LogError(ex, "SettingsController : SaveBillingFrequency", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // Without a tenant in session, the method returns before any manager is created.
                return Json(new { success = false, message = "Account ID Not Available" });
            }
        }

        /// <summary>
        /// Deletes a billing frequency by name for the session tenant. The manager delete comes
        /// first, then an XML Delete notice with a BillingFrequency element, then a Delete activity
        /// record.
        /// </summary>
        [AntiForgeryToken]
        [HttpDelete]
        public ActionResult DeleteBillingFrequency(string billingFrequency)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    var tenantID = Convert.ToString(Session["AccountID"]);
                    var lookupValuesManager = new LookupValuesManager();
                    // Passed untrimmed and without an existence check.
                    lookupValuesManager.DeleteBillingFrequency(tenantID, billingFrequency, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                    #region :: Update Billing Frequency in Project Search ::
                    var xmlMessage = "";
                    xmlMessage += "<Message>";
                    xmlMessage += "<TenantID>" + tenantID + "</TenantID>";
                    // Escaped like the other notices.
                    xmlMessage += "<BillingFrequency>" + SecurityElement.Escape(billingFrequency) + "</BillingFrequency>";
                    xmlMessage += "<RelationalData>BillingFrequency</RelationalData>";
                    xmlMessage += "<Operation>Delete</Operation>";
                    xmlMessage += "</Message>";
                    // If this throws, the delete stands but no activity is recorded.
                    new General.General().AddMessage(xmlMessage);
                    #endregion

                    //Update in User Activity
                    UserActivityEntity personUserActivity = new UserActivityEntity();
                    personUserActivity.ActionType = "Delete";
                    personUserActivity.Activity = "Delete Billing Frequency: " + billingFrequency;
                    personUserActivity.Object = "Settings Billing Frequency";
                    personUserActivity.ObjectID = billingFrequency;
                    personUserActivity.ParentObject = "Settings";
                    personUserActivity.ParentObjectID = "";
                    personUserActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), personUserActivity);
                    // Success reply is the plain string "Deleted".
                    return Json("Deleted", JsonRequestBehavior.DenyGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog eContracts365 = new eContracts365ErrorLog();
                    // Same logging as the other delete actions, tagged with this method's name.
                    eContracts365.LogError(ex, "SettingsController : DeleteBillingFrequency", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // A plain-string reply when the session holds no tenant.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
        #endregion
    }
}
