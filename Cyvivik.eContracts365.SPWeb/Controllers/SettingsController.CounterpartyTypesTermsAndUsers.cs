/*
 * Handles tenant settings requests: it adds, renames and deletes counterparty types, opens and
 * clears the session, lists and deletes terms, and lists Office 365 users and groups and adds the
 * chosen users. Most actions read the tenant from Session["AccountID"]. SetSession fills that
 * value only after the account ID and API key pass ValidateApiKey, and LogOut sets it back to
 * null. Until SetSession succeeds, those actions take their "not available" or "Not Found"
 * branches. Counterparty type renames and deletes, and user additions, write to the lookup or
 * account store first, then send an XML message (through General.AddMessage or the
 * "relationaldata" queue), and then record a user activity entry.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.ProjectManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.WorkflowManager;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {
        #region Counterparty Type

        /// <summary>
        /// Adds a counterparty type when OldCounterpartyType is empty, otherwise renames the old
        /// type to the new name. The result is JSON with success true and "Saved", or success false
        /// and an "... Counterparty Type Exist" message.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveCounterpartyType(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string accountID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager objLookupValuesManager = new LookupValuesManager();

                    // If either form field is missing, Trim throws. The catch below logs the error
                    // and returns the exception message as a plain JSON string.
                    string newCounterpartyType = collection["NewCounterpartyType"].Trim();
                    string oldCounterpartyType = collection["OldCounterpartyType"].Trim();
                    // This is the manager's own existence check. When it returns true, the request
                    // ends with the "Exist" response in the outer else, before any list is read.
                    if (!objLookupValuesManager.CheckCounterpartyTypeExist(accountID, oldCounterpartyType, newCounterpartyType))
                    {
                        // When the manager returns no list at all, the else branch below adds the
                        // type without the case-insensitive check.
                        IEnumerable<LookupType> lstCounterpartyTypes = objLookupValuesManager.GetCounterpartyTypes(accountID);
                        if (lstCounterpartyTypes != null)
                        {
                            // The filter is case-insensitive and lazy, and Count() or
                            // FirstOrDefault below runs it. For example, with an existing
                            // "Supplier" and a new "supplier", one item matches, so a create is
                            // rejected.
                            lstCounterpartyTypes = lstCounterpartyTypes.Where(s => s.TypeName.ToLower().Equals(newCounterpartyType.ToLower()));
                            // An empty old name means the request is a create, not a rename.
                            if (string.IsNullOrEmpty(oldCounterpartyType))
                            {
                                if (lstCounterpartyTypes.Count() == 0)
                                {
                                    objLookupValuesManager.AddCounterpartyType(accountID, newCounterpartyType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    #region Activity Log
                                    // Activity Log
                                    UserActivityEntity activity = new UserActivityEntity();
                                    activity.ActionType = "Create";
                                    activity.Activity = "Create Counterparty Type: " + newCounterpartyType;
                                    activity.Object = "Settings Counterparty Type";
                                    activity.ObjectID = newCounterpartyType;
                                    activity.ParentObject = "Settings";
                                    activity.ParentObjectID = "";
                                    activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                                    UserActivityManager objUserActivityManager = new UserActivityManager();
                                    objUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);
                                    #endregion

                                }
                                else
                                {
                                    return Json(new { success = false, responseText = "'" + newCounterpartyType + "' Counterparty Type Exist" });
                                }
                            }
                            else
                            {
                                // For a rename, a match that is the old type itself is ignored, so
                                // a case-only change passes. For example, old "vendor" and new
                                // "Vendor": the only match has TypeName "vendor", which equals the
                                // old name in lower case, so FirstOrDefault returns null and the
                                // update runs.
                                if (lstCounterpartyTypes.FirstOrDefault(a => a.TypeName.ToLower() == newCounterpartyType.ToLower() && a.TypeName.ToLower() != oldCounterpartyType.ToLower()) == null)
                                {
                                    // SetSession stores UserName escaped and then URL-encoded.
                                    // UnescapeDataString and then UrlDecode turn it back into the
                                    // plain name here and in the other actions.
                                    objLookupValuesManager.UpdateCounterpartyType(accountID, oldCounterpartyType, newCounterpartyType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    // SecurityElement.Escape turns characters such as & and < in
                                    // the type names into XML entities, so a name like "R&D"
                                    // cannot break the message markup.
                                    string msgBody = "";
                                    msgBody += "<Message>";
                                    msgBody += "<TenantID>" + accountID + "</TenantID>";
                                    msgBody += "<NewCounterpartyType>" + System.Security.SecurityElement.Escape(newCounterpartyType) + "</NewCounterpartyType>";
                                    msgBody += "<OldCounterpartyType>" + System.Security.SecurityElement.Escape(oldCounterpartyType) + "</OldCounterpartyType>";
                                    msgBody += "<RelationalData>CounterpartyType</RelationalData>";
                                    msgBody += "<Operation>Update</Operation>";
                                    msgBody += "</Message>";
                                    General.General objGeneral = new General.General();
                                    // The message is sent only after UpdateCounterpartyType
                                    // returns. If the update throws, control jumps to the catch,
                                    // and neither the message nor the activity entry is written.
                                    objGeneral.AddMessage(msgBody);

                                    #region Activity Log
                                    // Activity Log
                                    UserActivityEntity activity = new UserActivityEntity();
                                    activity.ActionType = "Update";
                                    activity.Activity = "Edit Counterparty Type: " + newCounterpartyType;
                                    activity.Object = "Settings Counterparty Type";
                                    activity.ObjectID = newCounterpartyType;
                                    activity.ParentObject = "Settings";
                                    activity.ParentObjectID = "";
                                    activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                                    UserActivityManager objUserActivityManager = new UserActivityManager();
                                    objUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);
                                    #endregion

                                }
                                else
                                {
                                    return Json(new { success = false, responseText = "'" + newCounterpartyType + "' Counterparty Type Exist" });
                                }
                            }
                        }
                        else
                        {
                            // With no list to check, this path relies only on
                            // CheckCounterpartyTypeExist and always creates, even if
                            // OldCounterpartyType was given.
                            objLookupValuesManager.AddCounterpartyType(accountID, newCounterpartyType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                            #region Activity Log
                            // Activity Log
                            UserActivityEntity activity = new UserActivityEntity();
                            activity.ActionType = "Create";
                            activity.Activity = "Create Counterparty Type: " + newCounterpartyType;
                            activity.Object = "Settings Counterparty Type";
                            activity.ObjectID = newCounterpartyType;
                            activity.ParentObject = "Settings";
                            activity.ParentObjectID = "";
                            activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                            UserActivityManager objUserActivityManager = new UserActivityManager();
                            objUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);
                            #endregion

                        }
                        // Every create and rename path that did not return early ends here.
                        return Json(new { success = true, responseText = "Saved" });
                    }
                    else
                    {
                        return Json(new { success = false, responseText = "'" + newCounterpartyType + "' Counterparty Type Exist" });
                    }
                }
                catch (Exception exc)
                {
                    eContracts365ErrorLog objeContractsErrorLog = new eContracts365ErrorLog();
                    objeContractsErrorLog.LogError(exc, "SettingsController : SaveCounterpartyType", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.AppLogType.ToString());
                    // Errors come back as a bare message string, not the success/responseText
                    // object, so callers must handle both shapes.
                    return Json(exc.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json(new { success = false, responseText = "Account ID Not Available" });
            }
        }

        /// <summary>
        /// Deletes the type, then sends a Delete message and records an activity entry in that
        /// order. A failed delete skips both of the later steps.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteCounterpartyType(string counterpartyType)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string accountID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                    objLookupValuesManager.DeleteCounterpartyType(accountID, counterpartyType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                    string msgBody = "";
                    msgBody += "<Message>";
                    msgBody += "<TenantID>" + accountID + "</TenantID>";
                    // The type name is escaped for the same reason as in the rename message. The
                    // tenant ID is written as it stands.
                    msgBody += "<CounterpartyType>" + System.Security.SecurityElement.Escape(counterpartyType) + "</CounterpartyType>";
                    msgBody += "<RelationalData>CounterpartyType</RelationalData>";
                    msgBody += "<Operation>Delete</Operation>";
                    msgBody += "</Message>";
                    General.General objGeneral = new General.General();
                    objGeneral.AddMessage(msgBody);

                    #region Activity Log
                    // Activity Log
                    UserActivityEntity activity = new UserActivityEntity();
                    activity.ActionType = "Delete";
                    activity.Activity = "Delete Counterparty Type: " + counterpartyType;
                    activity.Object = "Settings Counterparty Type";
                    activity.ObjectID = counterpartyType;
                    activity.ParentObject = "Settings";
                    activity.ParentObjectID = "";
                    activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                    UserActivityManager objUserActivityManager = new UserActivityManager();
                    objUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);
                    #endregion

                    // Callers check for the literal "Deleted" string, not an object.
                    return Json("Deleted", JsonRequestBehavior.AllowGet);
                }
                catch (Exception exc)
                {
                    eContracts365ErrorLog objeContractsErrorLog = new eContracts365ErrorLog();
                    objeContractsErrorLog.LogError(exc, "SettingsController : DeleteCounterpartyType", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.AppLogType.ToString());
                    return Json(exc.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.DenyGet);
            }
        }

        #endregion

        /// <summary>
        /// Opens the session for a caller that supplies a valid account ID and API key pair.
        /// Nothing is stored unless ValidateApiKey returns true.
        /// </summary>
        [HttpPost]
        public ActionResult SetSession(FormCollection collection)
        {
            try
            {
                // The null check on Session comes first, so validation is skipped when no session
                // state is available and the "Fail" response is returned.
                if (Session != null && new AccountManager.AccountManager().ValidateApiKey(collection["AccountID"], collection["APIKey"]))
                {
                    Session["AccountID"] = collection["AccountID"];
                    Session["SPHostUrl"] = collection["SPHostUrl"];
                    if (collection["UserName"] != null && !string.IsNullOrEmpty(Convert.ToString(collection["UserName"])))
                    {
                        // The name is stored escaped and then encoded; other actions reverse this.
                        // For example, "Ann Lee" becomes "Ann%20Lee" and then "Ann%2520Lee".
                        // Decoding gives "Ann%20Lee" and then "Ann Lee". An empty or missing
                        // UserName leaves any earlier session value in place.
                        Session["UserName"] = HttpUtility.UrlEncode(Uri.EscapeUriString(collection["UserName"]));
                    }
                    Session["APIKey"] = collection["APIKey"];
                    Session["UserID"] = collection["UserID"];
                    if (collection["OEmail"] != null && !string.IsNullOrEmpty(Convert.ToString(collection["OEmail"])))
                    {
                        // OEmail uses the same two-step encoding and is also kept only when
                        // present.
                        HttpContext.Session["OEmail"] = HttpUtility.UrlEncode(Uri.EscapeUriString(collection["OEmail"]));
                    }
                    HttpContext.Session["UserTitle"] = collection["UserTitle"];

                    // When the httpRuntime section exists, the stored limit is the fixed string
                    // "100000", not a value read from that section.
                    if (System.Configuration.ConfigurationManager.GetSection("system.web/httpRuntime") is System.Web.Configuration.HttpRuntimeSection)
                    {
                        HttpContext.Session["MaxRequestLength"] = "100000";
                    }

                    return Json(new { success = true, responseText = "Success" }, JsonRequestBehavior.AllowGet);
                }

                return Json(new { success = false, responseText = "Fail" }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Exceptions come back as success false with the exception text, in the same shape
                // as a failed validation.
                return Json(new { success = false, responseText = ex.Message }, JsonRequestBehavior.AllowGet);
            }

        }


        /// <summary>
        /// Sets the account, user, API key, title and request-limit values to null. Later actions
        /// then find no AccountID and return their not-available responses.
        /// </summary>
        [HttpPost]
        public ActionResult LogOut(string accountID)
        {
            Session["AccountID"] = null;
            Session["UserName"] = null;
            Session["APIKey"] = null;
            Session["UserID"] = null;
            HttpContext.Session["OEmail"] = null;
            HttpContext.Session["UserTitle"] = null;
            HttpContext.Session["MaxRequestLength"] = null;

            return Json("Success");
        }

        #region Terms

        /// <summary>
        /// Renders the terms view for the tenant. A lookup failure is logged and renders the view
        /// with no model, just like a missing session, so the view must cope with a null model.
        /// </summary>
        public ActionResult Terms()
        {
            LookupValuesManager objLookupValuesManager = new LookupValuesManager();
            IEnumerable<TermsEntity> lstTerms = null;

            if (Session["AccountID"] != null)
            {
                try
                {
                    // The terms enumerable is passed to the view as returned by the manager,
                    // without materializing it here.
                    lstTerms = objLookupValuesManager.GetTerms(Convert.ToString(Session["AccountID"]));
                }
                catch (Exception exc)
                {
                    eContracts365ErrorLog objeContractsErrorLog = new eContracts365ErrorLog();
                    objeContractsErrorLog.LogError(exc, "SettingsController : Terms", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.Terms.ToString(), LogType.AppLogType.ToString());
                    return View();
                }

                return View(lstTerms);
            }
            else
            {
                return View();
            }
        }

        /// <summary>
        /// Returns the term entity for termid as JSON, or the exception message when the lookup
        /// throws.
        /// </summary>
        [HttpGet]
        public ActionResult GetTermDetails(string termid)
        {
            if (Session["AccountID"] != null)
            {
                LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                TermsEntity terms = null;
                try
                {
                    terms = objLookupValuesManager.GetTermDetails(Convert.ToString(Session["AccountID"]), termid);
                }
                catch (Exception exc)
                {
                    eContracts365ErrorLog objeContractsErrorLog = new eContracts365ErrorLog();
                    objeContractsErrorLog.LogError(exc, "SettingsController : GetTermDetails", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.Terms.ToString(), LogType.AppLogType.ToString());
                    // On failure the response is a plain string where an entity would be, so the
                    // client must tell the two apart.
                    return Json(exc.Message, JsonRequestBehavior.AllowGet);
                }
                return Json(terms, JsonRequestBehavior.AllowGet);
            }
            else
            {
                // Without a session the response is the literal string "Not Found".
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Deletes one term by its ID for the session tenant. This action writes no message and no
        /// activity entry.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteTerm(string termid)
        {
            if (Session["AccountID"] != null)
            {
                LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                try
                {
                    objLookupValuesManager.DeleteTerm(Convert.ToString(Session["AccountID"]), termid);
                }
                catch (Exception exc)
                {
                    eContracts365ErrorLog objeContractsErrorLog = new eContracts365ErrorLog();
                    objeContractsErrorLog.LogError(exc, "SettingsController : DeleteTerm", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.Terms.ToString(), LogType.AppLogType.ToString());
                    return Json(exc.Message, JsonRequestBehavior.DenyGet);
                }
                // The string "Deleted" is returned only when DeleteTerm did not throw.
                return Json("Deleted", JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.DenyGet);
            }
        }

        #endregion

        #region O365 Users and Groups

        /// <summary>
        /// Renders the view with no model. The session value it reads does not affect the result.
        /// </summary>
        public ActionResult ManageUsers()
        {
            string accountID = Session["AccountID"] as string;
            return View();
        }

        /// <summary>
        /// Lists the tenant's Office 365 users through oAuthManager. Any exception is swallowed and
        /// an empty list is returned, so a failure looks the same as a tenant with no users.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetO365Users(string accountID)
        {
            var li = new List<O365UsersEntity>();
            try
            {
                // The manager is built with an empty string before the session check, so
                // construction errors are also swallowed by the empty catch.
                oAuthManager.oAuthManager objOAuthManager = new oAuthManager.oAuthManager("");
                if (Session["AccountID"] == null)
                {
                    return Json(li, JsonRequestBehavior.AllowGet);
                }
                // If the awaited call throws, li keeps the empty list created above.
                li = await objOAuthManager.GetUsersFromO365(Convert.ToString(Session["AccountID"]));
            }
            catch (Exception)
            {
            }
            return Json(li, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Does the same as GetO365Users for groups: it uses the session tenant, and a missing
        /// session or any exception yields an empty JSON list.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> GetO365UserGroups(string accountID)
        {
            var li = new List<O365UserGroupsEntity>();
            try
            {
                oAuthManager.oAuthManager objOAuthManager = new oAuthManager.oAuthManager("");
                if (Session["AccountID"] == null)
                {
                    return Json(li, JsonRequestBehavior.AllowGet);
                }
                li = await objOAuthManager.GetUserGroupsFromO365(Convert.ToString(Session["AccountID"]));
            }
            catch (Exception)
            {
            }
            return Json(li, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Adds each chosen Office 365 user as a core user with default alert settings and an
        /// activity entry. It then sends one queue message listing all their email addresses.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult AddUser(IEnumerable<O365UsersEntity> o365Users)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
                    oAuthManager.oAuthManager objOAuthManager = new oAuthManager.oAuthManager("");

                    // Addresses are joined with a trailing semicolon. For example, two users "a@x"
                    // and "b@y" give "a@x;b@y;".
                    string emails = "";

                    // The queue is opened before the loop. One message goes to it after all users
                    // are processed.
                    var objQueue = new QueueStorageHandler("relationaldata");
                    // A null user list makes the foreach throw and go to the catch. An empty list
                    // adds no one but still sends a message with an empty EmailID.
                    foreach (O365UsersEntity user in o365Users)
                    {
                        emails = emails + user.EmailID + ";";

                        #region Add User
                        //AddUser
                        UsersEntity objUsersEntity = new UsersEntity();
                        objUsersEntity.UserName = user.UserName;
                        objUsersEntity.EmailID = user.EmailID;
                        // The Office 365 address fills both EmailID and O365EmailID at creation.
                        objUsersEntity.O365EmailID = user.EmailID;
                        objUsersEntity.O365UserID = user.O365UserID;
                        // New users start as enabled business users whose profile is not yet
                        // created.
                        objUsersEntity.UserType = "Business User";
                        objUsersEntity.IsEnabled = "Yes";
                        objUsersEntity.IsProfileCreated = "No";
                        objUsersEntity.Created = DateTime.UtcNow;
                        objUsersEntity.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        objUsersEntity.Modified = DateTime.UtcNow;
                        objUsersEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        // The user is written before its alert row, whose RowKey is read from this
                        // entity after the call.
                        objAccountManager.AddUser(Convert.ToString(Session["AccountID"]), objUsersEntity);

                        UserAlertsEntity objUserAlert = new UserAlertsEntity();
                        objUserAlert.Task = "App Alert; Email Notification";
                        objUserAlert.TaskToMe = "Yes";
                        objUserAlert.TaskFrequency = "Immediately"; ;
                        objUserAlert.Reminders = "App Alert; Email Notification";
                        objUserAlert.RemindersRenewal = "Yes";
                        objUserAlert.RemindersExpiration = "Yes";
                        objUserAlert.RemindersMilestone = "Yes";
                        objUserAlert.RemindersFrequency = "Immediately";
                        // The alert row takes the user entity's RowKey and uses the tenant as its
                        // partition, so each user has one alert row per tenant.
                        objUserAlert.RowKey = objUsersEntity.RowKey;
                        objUserAlert.PartitionKey = Convert.ToString(Session["AccountID"]);

                        NotificationManager objNotificationManager = new NotificationManager();
                        // Every added user gets the same defaults: immediate alerts and every
                        // reminder kind switched on.
                        objNotificationManager.SaveUserAlerts(Convert.ToString(Session["AccountID"]), objUserAlert);
                        #endregion

                        #region Activity Log
                        // Activity Log

                        UserActivityEntity activity = new UserActivityEntity();
                        activity.ActionType = "Create";
                        activity.Activity = "Create User: " + objUsersEntity.UserName + ": Email ID: " + objUsersEntity.EmailID;
                        activity.Object = "User";
                        activity.ObjectID = objUsersEntity.RowKey;
                        activity.ParentObject = "Settings";
                        activity.ParentObjectID = "";
                        activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        UserActivityManager objUserActivityManager = new UserActivityManager();
                        objUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);
                        #endregion
                    }

                    // The message is built only after the loop finishes. If a later user fails,
                    // the earlier users stay saved but no message is queued for any of them.
                    string msgBody = "";
                    msgBody += "<Message>";
                    msgBody += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                    msgBody += "<EmailID>" + emails + "</EmailID>";
                    msgBody += "<RelationalData>NewCoreUser</RelationalData>";
                    msgBody += "</Message>";
                    objQueue.InsertMessage(msgBody);

                    // Success is the literal string "Saved". Errors return the exception text, and
                    // a missing session returns the success/responseText object.
                    return Json("Saved");
                }
                catch (Exception exc)
                {
                    eContracts365ErrorLog objeContractsErrorLog = new eContracts365ErrorLog();
                    objeContractsErrorLog.LogError(exc, "SettingsController : AddUser", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.AppLogType.ToString());
                    return Json(exc.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json(new { success = false, responseText = "Account ID Not Available" });
            }
        }

        #endregion
    }
}
