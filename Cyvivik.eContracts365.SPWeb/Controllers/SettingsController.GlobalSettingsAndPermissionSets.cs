/*
 * Edits an account's global settings record and manages permission sets and bulk user updates, all
 * scoped by the AccountID held in session. Each public action first checks Session["AccountID"].
 * Without it, the JSON actions return a message and the permission-set page returns a view with no
 * model. The two settings saves follow the same path: load the existing GlobalSettingsEntity
 * through General, create one keyed by the account ID if none exists, copy form values onto it,
 * persist it, and on success write a user activity record. Permission-set reads and writes go
 * through SecurityManager, and bulk user changes read and write each user through AccountManager.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ProjectManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.AccountManager;
using System.Data;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.oAuthManager;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {
        #region Settings

        /// <summary>
        /// PUT guarded by an anti-forgery check, returning a JSON string: "Saved", "Unable to
        /// Save", the exception message, or "Account ID Not Available". Only fields whose keys are
        /// present in the posted form are changed, so a form carrying just one setting leaves every
        /// other stored setting as it was.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveGlobalSettings(FormCollection collection)
        {
            eContracts365ErrorLog logError = new eContracts365ErrorLog();

            if (Session["AccountID"] != null)
            {
                General.General objGeneral = new General.General();

                GlobalSettingsEntity objGlobalSettingsEntity = null;

                // The lookup runs before the try block, so an exception thrown while loading the
                // settings is not handled by the catch below.
                objGlobalSettingsEntity = objGeneral.GetGlobalSettings(Convert.ToString(Session["AccountID"]));

                try
                {
                    // With no stored record for the account, a new entity is built with the
                    // account ID as both PartitionKey and RowKey. That gives one settings row per
                    // account, and InsertOrUpdateGlobalSettings then creates it.
                    if (objGlobalSettingsEntity == null)
                    {
                        objGlobalSettingsEntity = new GlobalSettingsEntity();

                        objGlobalSettingsEntity.PartitionKey = Convert.ToString(Session["AccountID"]);

                        objGlobalSettingsEntity.RowKey = Convert.ToString(Session["AccountID"]);
                    }

                    // The inequality test only skips assigning a value equal to the stored one, so
                    // the result is the same as assigning whenever the key is present.
                    if (collection.AllKeys.Contains("BackupsLimit") && objGlobalSettingsEntity.BackupsLimit != collection["BackupsLimit"])
                    {
                        objGlobalSettingsEntity.BackupsLimit = collection["BackupsLimit"];
                    }

                    if (collection.AllKeys.Contains("RenewalReminders"))
                    {
                        // The reminder and tagging values are URL-decoded before storage, while
                        // the flag and backup values below are stored exactly as posted. For
                        // example, "30%2C60" is stored as "30,60".
                        objGlobalSettingsEntity.RenewalReminders = HttpUtility.UrlDecode(collection["RenewalReminders"]);
                    }

                    // This key test ignores case, but the other Contains checks use the default
                    // case-sensitive comparison. A key posted as "milestonereminders" passes here,
                    // and the indexer still finds it because the form collection's own key lookup
                    // ignores case. The same casing on any other key would be skipped.
                    if (collection.AllKeys.Contains("MilestoneReminders", StringComparer.OrdinalIgnoreCase))
                    {
                        objGlobalSettingsEntity.MilestoneReminders = HttpUtility.UrlDecode(collection["MilestoneReminders"]);
                    }

                    if (collection.AllKeys.Contains("CreateCounterpartyRequest"))
                    {
                        objGlobalSettingsEntity.CreateCounterpartyRequest = collection["CreateCounterpartyRequest"];
                    }

                    if (collection.AllKeys.Contains("CreateCounterpartyContract"))
                    {
                        objGlobalSettingsEntity.CreateCounterpartyContract = collection["CreateCounterpartyContract"];
                    }

                    if (collection.AllKeys.Contains("CreateCounterpartyBA"))
                    {
                        objGlobalSettingsEntity.CreateCounterpartyBA = collection["CreateCounterpartyBA"];
                    }

                    if (collection.AllKeys.Contains("CreateCounterpartyCA"))
                    {
                        objGlobalSettingsEntity.CreateCounterpartyCA = collection["CreateCounterpartyCA"];
                    }

                    if (collection.AllKeys.Contains("CreateCounterpartyDocument"))
                    {
                        objGlobalSettingsEntity.CreateCounterpartyDocument = collection["CreateCounterpartyDocument"];
                    }

                    if (collection.AllKeys.Contains("ConfigurationBackup"))
                    {
                        objGlobalSettingsEntity.ConfigurationBackup = collection["ConfigurationBackup"];
                    }

                    if (collection.AllKeys.Contains("ReferenceDataBackup"))
                    {
                        objGlobalSettingsEntity.ReferenceDataBackup = collection["ReferenceDataBackup"];
                    }

                    if (collection.AllKeys.Contains("BusinessDataBackup"))
                    {
                        objGlobalSettingsEntity.BusinessDataBackup = collection["BusinessDataBackup"];
                    }

                    if (collection.AllKeys.Contains("LogsBackup"))
                    {
                        objGlobalSettingsEntity.LogsBackup = collection["LogsBackup"];
                    }

                    if (collection.AllKeys.Contains("UserRoleSetting"))
                    {
                        objGlobalSettingsEntity.UserRoleSetting = collection["UserRoleSetting"];
                    }

                    if (collection.AllKeys.Contains("DocumentReminders"))
                    {
                        objGlobalSettingsEntity.DocumentReminders = HttpUtility.UrlDecode(collection["DocumentReminders"]);
                    }

                    if (collection.AllKeys.Contains("RestrictHighSecurityTagging"))
                    {
                        objGlobalSettingsEntity.RestrictHighSecurityTagging = HttpUtility.UrlDecode(collection["RestrictHighSecurityTagging"]);
                    }

                    // The activity record is written only after the save reports success. A false
                    // result returns "Unable to Save" without any activity entry.
                    if (objGeneral.InsertOrUpdateGlobalSettings(objGlobalSettingsEntity))
                    {

                        UserActivityEntity userActivityEntity = new UserActivityEntity();
                        userActivityEntity.ActionType = "Update";
                        userActivityEntity.Activity = "Edit Global Settings";
                        userActivityEntity.Object = "Global Settings";
                        userActivityEntity.ObjectID = objGlobalSettingsEntity.RowKey;
                        userActivityEntity.ParentObject = "Settings";
                        userActivityEntity.ParentObjectID = "";
                        // The session user name is unescaped and then URL-decoded, so doubly
                        // encoded input is fully decoded. For example, "a%2540b" becomes "a%40b"
                        // and then "a@b".
                        userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        UserActivityManager UM = new UserActivityManager();
                        UM.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);

                        return Json("Saved");
                    }
                    else
                    {
                        return Json("Unable to Save");
                    }
                }
                catch (Exception ex)
                {
                    string strRequestData = string.Join(",", collection);
                    if (logError == null)
                    {
                        logError = new eContracts365ErrorLog();
                    }
                    // Session["AccountID"] is non-null here because the outer check passed, so
                    // ToString does not throw.
                    logError.LogError(ex, "SettingsController : SaveGlobalSettings", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.GlobalSettings.ToString(), LogType.OAuth.ToString(), strRequestData);

                    // Errors are returned as the bare exception message with DenyGet, so clients
                    // must reach this action with a non-GET verb to read it.
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Unlike SaveGlobalSettings, every field here is taken from the form whether its key is
        /// present or not. A missing key reads as null and overwrites the stored value with null.
        /// This action also covers the recycle-bin, expiry, renewal and auto-status fields. It
        /// leaves RestrictHighSecurityTagging untouched, so that setting keeps its stored value.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveGlobalSettingsByContractStatus(FormCollection collection)
        {
            eContracts365ErrorLog logError = new eContracts365ErrorLog();

            if (Session["AccountID"] != null)
            {
                General.General objGeneral = new General.General();

                GlobalSettingsEntity objGlobalSettingsEntity = null;

                objGlobalSettingsEntity = objGeneral.GetGlobalSettings(Convert.ToString(Session["AccountID"]));

                try
                {
                    if (objGlobalSettingsEntity == null)
                    {
                        objGlobalSettingsEntity = new GlobalSettingsEntity();

                        objGlobalSettingsEntity.PartitionKey = Convert.ToString(Session["AccountID"]);

                        objGlobalSettingsEntity.RowKey = Convert.ToString(Session["AccountID"]);
                    }

                    // The comparison does not guard against a missing key:
                    // collection["RecycleBinContracts"] is then null, which differs from a stored
                    // "30", so null is written.
                    if (objGlobalSettingsEntity.RecycleBinContracts != collection["RecycleBinContracts"])
                    {
                        objGlobalSettingsEntity.RecycleBinContracts = collection["RecycleBinContracts"];
                    }

                    if (objGlobalSettingsEntity.AboutToExpire != collection["AboutToExpire"])
                    {
                        objGlobalSettingsEntity.AboutToExpire = collection["AboutToExpire"];
                    }

                    if (objGlobalSettingsEntity.UpForRenewal != collection["UpForRenewal"])
                    {
                        objGlobalSettingsEntity.UpForRenewal = collection["UpForRenewal"];
                    }

                    if (objGlobalSettingsEntity.RecycleBinRequests != collection["RecycleBinRequests"])
                    {
                        objGlobalSettingsEntity.RecycleBinRequests = collection["RecycleBinRequests"];
                    }

                    if (objGlobalSettingsEntity.BackupsLimit != collection["BackupsLimit"])
                    {
                        objGlobalSettingsEntity.BackupsLimit = collection["BackupsLimit"];
                    }

                    // HttpUtility.UrlDecode returns null for null input, so an absent reminder key
                    // stores null rather than an empty string.
                    objGlobalSettingsEntity.RenewalReminders = HttpUtility.UrlDecode(collection["RenewalReminders"]);

                    objGlobalSettingsEntity.MilestoneReminders = HttpUtility.UrlDecode(collection["MilestoneReminders"]);

                    objGlobalSettingsEntity.CreateCounterpartyRequest = collection["CreateCounterpartyRequest"];

                    objGlobalSettingsEntity.CreateCounterpartyContract = collection["CreateCounterpartyContract"];

                    objGlobalSettingsEntity.CreateCounterpartyBA = collection["CreateCounterpartyBA"];

                    objGlobalSettingsEntity.CreateCounterpartyCA = collection["CreateCounterpartyCA"];

                    objGlobalSettingsEntity.CreateCounterpartyDocument = collection["CreateCounterpartyDocument"];

                    objGlobalSettingsEntity.ConfigurationBackup = collection["ConfigurationBackup"];

                    objGlobalSettingsEntity.ReferenceDataBackup = collection["ReferenceDataBackup"];

                    objGlobalSettingsEntity.BusinessDataBackup = collection["BusinessDataBackup"];

                    objGlobalSettingsEntity.LogsBackup = collection["LogsBackup"];

                    objGlobalSettingsEntity.UserRoleSetting = collection["UserRoleSetting"];

                    objGlobalSettingsEntity.DocumentReminders = HttpUtility.UrlDecode(collection["DocumentReminders"]);

                    // The form keys AutoActive, AutoExpire and AutoDocsExpire map to properties
                    // with longer names. Renaming either side breaks the mapping without any
                    // error.
                    objGlobalSettingsEntity.AutoActiveOnContractStart = collection["AutoActive"];

                    objGlobalSettingsEntity.AutoExpireOnContractEnd = collection["AutoExpire"];

                    objGlobalSettingsEntity.AutoDocsExpireOnContractEnd = collection["AutoDocsExpire"];

                    // As in SaveGlobalSettings, the activity entry is written only when the
                    // insert-or-update reports success.
                    if (objGeneral.InsertOrUpdateGlobalSettings(objGlobalSettingsEntity))
                    {
                        #region Logs User Activity
                        UserActivityEntity userActivityEntity = new UserActivityEntity();
                        userActivityEntity.ActionType = "Update";
                        userActivityEntity.Activity = "Edit Global Settings";
                        userActivityEntity.Object = "Global Settings";
                        userActivityEntity.ObjectID = objGlobalSettingsEntity.RowKey;
                        userActivityEntity.ParentObject = "Settings";
                        userActivityEntity.ParentObjectID = "";
                        userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        UserActivityManager UserActivityManager = new UserActivityManager();
                        UserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);
                        #endregion
                        return Json("Saved");
                    }
                    else
                    {
                        return Json("Unable to Save");
                    }
                }
                catch (Exception ex)
                {
                    string strRequestData = string.Join(",", collection);
                    if (logError == null)
                    {
                        logError = new eContracts365ErrorLog();
                    }
                    // The log source text is the same as in SaveGlobalSettings, so log entries
                    // from the two actions cannot be told apart by that field.
                    logError.LogError(ex, "SettingsController : SaveGlobalSettings", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.GlobalSettings.ToString(), LogType.OAuth.ToString(), strRequestData);

                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }
        #endregion

        /// <summary>
        /// The role and permissions of a user of the session's account (SecurityManager.GetUserPermission).
        /// </summary>
        private UserRoleAndPermission GetUserPermission(string userID)
        {
            // Session["AccountID"] is an object, so Convert.ToString turns a missing value into an
            // empty string rather than null before it reaches SecurityManager.
            return new SecurityManager.SecurityManager().GetUserPermission(Convert.ToString(Session["AccountID"]), userID);
        }

        #region Permission set

        /// <summary>
        /// GET that builds the permission-set page. The account's permission sets become the view
        /// model, a country list goes into ViewBag.Country, and a business-area tree serialized as
        /// JSON goes into ViewBag.Source. Any exception is logged and the page is rendered with no
        /// model.
        /// </summary>
        [HttpGet]
        public ActionResult PermissionSet()
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    GetUserPermission("FLjtZKUo");

                    IEnumerable<PermissionSet> viewPermissionSet = null;

                    SecurityManager.SecurityManager securityManager = new SecurityManager.SecurityManager();

                    viewPermissionSet = securityManager.GetPermissionSets(Convert.ToString(Session["AccountID"]));

                    // Each country name serves as both the option text and the submitted value, so
                    // the form posts the name itself.
                    ViewBag.Country = new SelectList((from m in new LookupValuesManager().GetCountries(Convert.ToString(Session["AccountID"])) select new SelectListItem { Text = m.Country, Value = m.Country }), "Value", "Text");

                    var ListBusinessAreas = new General.General().GetBusinessAreas(Convert.ToString(Session["AccountID"]));

                    string Json = "";

                    // ToDictionary throws on a duplicate RowKey. That lands in the outer catch,
                    // and the page renders with no model.
                    var lookup = ListBusinessAreas.ToDictionary(business => business.RowKey);

                    // An area that names itself as parent is a root; every other area is appended
                    // to its parent's ChildrenData. For example, A(parent A), B(parent A) and
                    // C(parent B) yield A → [B] and B → [C]. Because the same objects are linked,
                    // serializing the root carries the whole subtree.
                    foreach (var business in lookup.Values)
                    {
                        if (business.ParentBusinessAreaID != business.RowKey)
                        {
                            // Any exception while attaching one area, such as a parent ID missing
                            // from the lookup, is swallowed. That area and its descendants are
                            // then absent from the serialized tree.
                            try
                            {
                                lookup[business.ParentBusinessAreaID].ChildrenData.Add(business);
                            }
                            catch { }
                        }
                    }

                    // First throws when no area is its own parent, including an empty list, and
                    // that sends the request to the catch. With several self-parented areas, only
                    // the first one found is serialized.
                    var root = lookup.Values.First(business => business.ParentBusinessAreaID == business.RowKey);

                    // Camel-casing turns ChildrenData into "childrenData". Indented formatting
                    // puts a space after each colon, and the Replace below depends on that exact
                    // text. Without indentation the output would read "childrenData":[], and the
                    // Replace would not match.
                    var settings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver(), Formatting = Formatting.Indented };
                    Json = JsonConvert.SerializeObject(root, settings);

                    // This strips empty child arrays from leaf nodes, but only where a comma
                    // follows. An empty array that is the object's last property stays in the
                    // JSON.
                    Json = Json.Replace("\"childrenData\": [],", "");

                    ViewBag.Source = Json;

                    return View(viewPermissionSet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog logError = new eContracts365ErrorLog();
                    logError.LogError(ex, "SettingsController : PermissionSet", Session["AccountID"].ToString(), LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.OAuth.ToString());

                    return View();
                }
            }
            else
            {
                return View();
            }
        }

        /// <summary>
        /// PUT that creates or updates a permission set from form fields. A null or empty RowKey
        /// marks a new set, which gets Created and CreatedBy. Modified and ModifiedBy are stamped
        /// on every call. The RowKey is handed unchanged to SecurityManager.AddUpdatePermissionSet.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult AddUpdatePermissionSet(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // collection["RowKey"] is already a string, so Convert.ToString leaves a
                    // missing key as null. The IsNullOrEmpty test below covers both null and "".
                    string RowKey = Convert.ToString(collection["RowKey"]);

                    PermissionSet objPS = new PermissionSet();

                    objPS.PermissionSetTitle = Convert.ToString(collection["PermissionSetTitle"]);

                    objPS.BusinessAreas = Convert.ToString(collection["BusinessAreas"]);

                    objPS.IncludeSubBusinessArea = Convert.ToString(collection["IncludeSubBusinessArea"]);

                    objPS.PermInDocuments = Convert.ToString(collection["PermInDocuments"]);

                    objPS.PermInContracts = Convert.ToString(collection["PermInContracts"]);

                    objPS.PermInCounterparty = Convert.ToString(collection["PermInCounterparty"]);

                    objPS.PermissionSetDescription = Convert.ToString(collection["PermissionSetDescription"]);

                    if (string.IsNullOrEmpty(RowKey))
                    {
                        objPS.Created = DateTime.UtcNow;

                        objPS.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    }

                    objPS.Modified = DateTime.UtcNow;

                    objPS.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                    SecurityManager.SecurityManager securityManager = new SecurityManager.SecurityManager();

                    securityManager.AddUpdatePermissionSet(Convert.ToString(Session["AccountID"]), RowKey, objPS);

                    // Success returns an object with Success and responseText, but an exception
                    // returns a bare string. Callers have to handle both shapes.
                    return Json(new { Success = true, responseText = "Saved" });
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog logError = new eContracts365ErrorLog();
                    logError.LogError(ex, "SettingsController : AddUpdatePermissionSet", Session["AccountID"].ToString(), LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.OAuth.ToString());

                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json(new { Success = false, responseText = "Account ID Not Available" });
            }
        }

        /// <summary>
        /// GET with AllowGet that returns the permission set as JSON. A lookup failure returns the
        /// exception message and a missing session returns "Not Found", both as plain strings.
        /// </summary>
        [HttpGet]
        public ActionResult GetPermissionSetDetails(string permissionSetID)
        {
            if (Session["AccountID"] != null)
            {
                SecurityManager.SecurityManager securityManager = new SecurityManager.SecurityManager();

                PermissionSet permissionSetData = null;

                try
                {
                    permissionSetData = securityManager.GetPermissionSetDetails(Convert.ToString(Session["AccountID"]), permissionSetID);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog logError = new eContracts365ErrorLog();
                    logError.LogError(ex, "SettingsController : GetPermissionSetDetails", Session["AccountID"].ToString(), LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.OAuth.ToString());

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }

                return Json(permissionSetData, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// DELETE guarded by an anti-forgery check. On success it returns "Deleted"; a failure is
        /// logged and returns the exception message.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeletePermissionSet(string permissionSetID)
        {
            if (Session["AccountID"] != null)
            {
                SecurityManager.SecurityManager securityManager = new SecurityManager.SecurityManager();

                try
                {
                    securityManager.DeletePermissionSet(Convert.ToString(Session["AccountID"]), permissionSetID);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog logError = new eContracts365ErrorLog();
                    logError.LogError(ex, "SettingsController : DeletePermissionSet", Session["AccountID"].ToString(), LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.OAuth.ToString());

                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }

                return Json("Deleted", JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.DenyGet);
            }
        }

        /// <summary>
        /// PUT that enables or disables several users at once. RowKey holds semicolon-separated
        /// user keys, and every listed user gets the same posted IsEnabled value.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult UpdateMultipleUserStatus(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // Keys are trimmed, and blank entries are skipped by the check below. For
                    // example, "u1; u2;" yields "u1", "u2" and "", and only the first two are
                    // updated.
                    foreach (string RowKey in Convert.ToString(collection["RowKey"]).Split(';').Select(p => p.Trim()).ToArray())
                    {
                        if (!string.IsNullOrEmpty(RowKey))
                        {
                            AccountManager.AccountManager objaccountManager = new AccountManager.AccountManager();

                            oAuthManager.oAuthManager oAuthManager = new oAuthManager.oAuthManager("");

                            string rowkey = RowKey;

                            string strAccountID = Convert.ToString(Session["AccountID"]);

                            UsersEntity user = new UsersEntity();

                            // Each user is read, changed and written back one at a time. If one
                            // update throws, the loop stops and users earlier in the list keep
                            // their new status.
                            user = objaccountManager.GetUserDetails(strAccountID, rowkey, "", "");

                            user.Modified = DateTime.UtcNow;

                            user.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                            user.IsEnabled = Convert.ToString(collection["IsEnabled"]);

                            objaccountManager.UpdateUser(strAccountID, rowkey, user);
                        }
                    }

                    return Json(new { Success = true, responseText = "Saved" });
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog logError = new eContracts365ErrorLog();
                    logError.LogError(ex, "SettingsController : UpdateMultipleUserStatus", Session["AccountID"].ToString(), LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.OAuth.ToString());

                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json(new { Success = false, responseText = "Account ID Not Available" });
            }
        }

        /// <summary>
        /// PUT that adds permission sets to several users. Posted sets are merged with each user's
        /// existing ones, so this action never removes a set from a user.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult UpdateMultipleUserPermissionSet(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // Unlike the status update, these keys are not trimmed. "u1; u2" passes " u2",
                    // with its leading space, to GetUserDetails.
                    foreach (string RowKey in Convert.ToString(collection["RowKey"]).Split(';'))
                    {
                        if (!string.IsNullOrEmpty(RowKey))
                        {
                            AccountManager.AccountManager objaccountManager = new AccountManager.AccountManager();

                            oAuthManager.oAuthManager oAuthManager = new oAuthManager.oAuthManager("");

                            string rowkey = RowKey;

                            string strAccountID = Convert.ToString(Session["AccountID"]);

                            UsersEntity user = new UsersEntity();

                            user = objaccountManager.GetUserDetails(strAccountID, rowkey, "", "");

                            // A user with no sets simply takes the posted value. Otherwise the
                            // merge starts from the posted list and appends each old set that is
                            // not in it, separated by "; ". For example, stored "A; B" with posted
                            // "B; C" becomes "B; C; A".
                            if (string.IsNullOrEmpty(user.PermissionSet))
                            {
                                user.PermissionSet = Convert.ToString(collection["PermissionSet"]);
                            }
                            else
                            {
                                var newData = Convert.ToString(collection["PermissionSet"]);

                                // Both lists are trimmed so that "B" and " B" compare equal. The
                                // stored string keeps its original spacing except where new text
                                // is appended.
                                var oldPermissionSets = user.PermissionSet.Split(';').Select(p => p.Trim());

                                var newPermissionSets = newData.Split(';').Select(p => p.Trim()).ToArray();

                                foreach (var localValue in oldPermissionSets)
                                {
                                    if (!newPermissionSets.Contains(localValue))
                                    {
                                        newData = newData + "; " + localValue;
                                    }
                                }

                                user.PermissionSet = newData;
                            }

                            user.Modified = DateTime.UtcNow;

                            user.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                            objaccountManager.UpdateUser(strAccountID, rowkey, user);
                        }
                    }

                    return Json(new { Success = true, responseText = "Saved" });
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog logError = new eContracts365ErrorLog();
                    logError.LogError(ex, "SettingsController : UpdateMultipleUserPermissionSet", Session["AccountID"].ToString(), LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.OAuth.ToString());

                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json(new { Success = false, responseText = "Account ID Not Available" });
            }
        }
        #endregion
    }
}
