/*
 * Handles the settings screens for contract status order, currencies, contract value display and
 * alerts, all scoped to the tenant whose ID is held in Session["AccountID"]. Each action first
 * checks that session value. When it is missing, the write actions return a JSON message and the
 * data-loading pages render their view without a model. Writes go through LookupValuesManager or
 * NotificationManager, and then a UserActivityEntity is recorded through UserActivityManager. Most
 * write actions catch any exception, log it with eContracts365ErrorLog and return an error string.
 * Currency updates and deletes also build a small XML message with escaped values and hand it to
 * General().AddMessage.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        #region Contract Status

        /// <summary>
        /// Saves the display order of contract statuses from the order in which they were posted,
        /// along with each status's name. Each posted item only needs its RowKey and
        /// ContractStatus; the stored entity is reloaded so its other fields are kept.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveStatusOrder(IEnumerable<ContractStatusEntity> legalEntities)
        {
            // Position counter. It starts at 0 and is incremented before use, so the first posted
            // status gets CLMOrder 1.
            int i = 0;
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lvmanager = new LookupValuesManager();
                    // A null sequence makes this foreach throw, which lands in the catch and
                    // returns "Internal Server Error."
                    foreach (var item in legalEntities)
                    {
                        // The counter advances even when the lookup below finds nothing. For three
                        // posted items where the second is not found, the stored orders are 1 and
                        // 3.
                        i++;
                        ContractStatusEntity entity = null;
                        entity = lvmanager.GetContractStatusDetails(Convert.ToString(Session["AccountID"]), item.RowKey, "");
                        if (entity != null)
                        {
                            entity.CLMOrder = i;
                            // The posted name overwrites the stored one, so renames can be saved
                            // in the same request as a reorder.
                            entity.ContractStatus = item.ContractStatus;
                            lvmanager.UpdateContractStatus(Convert.ToString(Session["AccountID"]), entity.RowKey, entity);
                            // One activity record is written per status actually updated.
                            // Unmatched RowKeys produce no record.
                            UserActivityEntity userActivity = new UserActivityEntity();
                            userActivity.ActionType = "Update";
                            userActivity.Activity = "Edit Order:" + entity.ContractStatus;
                            userActivity.Object = "Contract Status";
                            userActivity.ObjectID = entity.RowKey;
                            userActivity.ParentObject = "Settings";
                            userActivity.ParentObjectID = "";
                            // The session user name is percent-unescaped and then URL-decoded
                            // before being recorded. The same decoding is used for every UserID
                            // and ModifiedBy in this file.
                            userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        }
                    }
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SaveStatusOrder", Convert.ToString(Session["AccountID"]), Convert.ToString(LogPriority.Normal), Convert.ToString(ModuleType.Settings), Convert.ToString(LogType.ExceptionLog));
                    return Json("Internal Server Error.");
                }
            }
            return Json("Account ID Not Available");
        }
        #endregion

        #region Contract Value
        /// <summary>
        /// Renders the currency list for the tenant. With no account in session, the view gets a
        /// null model.
        /// </summary>
        public ActionResult ContractValue()   
        {
            LookupValuesManager lvManager = new LookupValuesManager();
            if (Session["AccountID"] != null)
            {
                IEnumerable<CurrenciesEntity> viewModel = lvManager.GetCurrencies(Convert.ToString(Session["AccountID"]));
                return View(viewModel);
            }
            else
            {
                return View();
            }
        }

        /// <summary>
        /// Creates a currency when the form has no RowKey, and otherwise updates the one it names.
        /// Name and abbreviation must each be unique within the tenant, compared
        /// case-insensitively.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveCurrency(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string tenantID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager lvmanager = new LookupValuesManager();
                    CurrenciesEntity currencyEntity = new CurrenciesEntity();
                    // Currency and Abbreviation are trimmed before storing and before the
                    // duplicate checks. A missing field makes Trim throw, and the catch returns
                    // "Internal Server Error."
                    currencyEntity.Currency = collection["Currency"].Trim();
                    currencyEntity.Abbreviation = collection["Abbreviation"].Trim();
                    currencyEntity.TranslationRate = Convert.ToDouble(collection["TranslationRate"]);
                    currencyEntity.BaseCurrency = collection["BaseCurrency"];
                    currencyEntity.RowKey = collection["Rowkey"];
                    currencyEntity.Modified = DateTime.UtcNow;
                    currencyEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    // The tenant's full currency list is loaded once and reused by both the create
                    // and update checks.
                    IEnumerable<CurrenciesEntity> collectionList = lvmanager.GetCurrencies(tenantID);
                    // These queries are deferred and only run when Count() is called below.
                    // ToLower on both sides makes "Euro" and "EURO" count as the same.
                    var Exists = collectionList.Where(s => s.Currency.ToLower().Equals(currencyEntity.Currency.ToLower()));
                    var ExistsAbbr = collectionList.Where(s => s.Abbreviation.ToLower().Equals(currencyEntity.Abbreviation.ToLower()));
                
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {

                        // The name is checked before the abbreviation. When both clash, only the
                        // name error is returned.
                        if (Exists.Count() == 0)
                        {
                            if (ExistsAbbr.Count() == 0)
                            {
                                currencyEntity.Created = DateTime.UtcNow;
                                currencyEntity.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                lvmanager.AddCurrency(tenantID, currencyEntity);
                            }
                            else {
                                // Returning here skips the activity record, so only successful
                                // creates are logged.
                                return Json(new { error = "'" + currencyEntity.Abbreviation + "' abbreviation exist." });
                            }
                            UserActivityEntity userActivity = new UserActivityEntity();
                            userActivity.ActionType = "Create";
                            userActivity.Activity = "Create Currency:" + currencyEntity.Currency;
                            userActivity.Object = "Currencies";
                            userActivity.ObjectID = currencyEntity.RowKey;
                            userActivity.ParentObject = "Settings";
                            userActivity.ParentObjectID = "";
                            userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        }
                        else {
                            return Json(new { error = "'" + currencyEntity.Currency + "' Currency exist." });
                        }
                    }
                    else
                    {
                       
                        // On update, the record being edited is excluded by RowKey. A currency can
                        // therefore be saved with its own unchanged name or abbreviation without
                        // tripping the duplicate check.
                        var CurrencyExist = collectionList.FirstOrDefault(a => a.Currency.ToLower() == currencyEntity.Currency.ToLower() && a.RowKey != collection["RowKey"]);
                        var AbbrExist = collectionList.FirstOrDefault(a => a.Abbreviation.ToLower() == currencyEntity.Abbreviation.ToLower() && a.RowKey != collection["RowKey"]);
                      
                        if (CurrencyExist == null)
                        {
                            if (AbbrExist == null)
                            {
                                // The old record is read before UpdateCurrency runs, so the
                                // message below can carry the abbreviation as it was before the
                                // change.
                                CurrenciesEntity oldEntity = lvmanager.GetCurrencyDetail(tenantID, collection["RowKey"], "", "");
                                lvmanager.UpdateCurrency(tenantID, collection["RowKey"], currencyEntity);
                                // SecurityElement.Escape replaces <, >, &, quotes and apostrophes,
                                // so values with those characters cannot break the XML structure.
                                // The message pairs the old and new abbreviation for the tenant.
                                string xmlCurr = "";
                                xmlCurr = xmlCurr + "<Message>";
                                xmlCurr = xmlCurr + "<TenantID>" + SecurityElement.Escape(tenantID) + "</TenantID>";
                                xmlCurr = xmlCurr + "<NewCurrency>" + SecurityElement.Escape(currencyEntity.Abbreviation) + "</NewCurrency>";
                                xmlCurr = xmlCurr + "<OldCurrency>" + SecurityElement.Escape(oldEntity.Abbreviation) + "</OldCurrency>";
                                xmlCurr = xmlCurr + "<RelationalData>Currency</RelationalData>";
                                xmlCurr = xmlCurr + "<Operation>Update</Operation>";
                                xmlCurr = xmlCurr + "</Message>";
                                new General.General().AddMessage(xmlCurr);
                                UserActivityEntity userActivity = new UserActivityEntity();
                                userActivity.ActionType = "Update";
                                userActivity.Activity = "Update Currency: " + currencyEntity.Currency;
                                userActivity.Object = "Currencies";
                                userActivity.ObjectID = currencyEntity.RowKey;
                                userActivity.ParentObject = "Settings";
                                userActivity.ParentObjectID = "";
                                userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                            } else
                            {
                                return Json(new { error = "'" + currencyEntity.Abbreviation + "' abbreviation exist." });     
                            }
                        }
                        else {
                            return Json(new { error = "'" + currencyEntity.Currency + "' Currency exist." });
                        }
                    }
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SaveCurrency", Convert.ToString(Session["AccountID"]), Convert.ToString(LogPriority.Normal), Convert.ToString(ModuleType.Settings), Convert.ToString(LogType.ExceptionLog));
                    return Json("Internal Server Error.");
                }
            }
            return Json("Account ID Not Available");
        }

        /// <summary>
        /// Saves whether contract values are shown in base currency, plus the currency display
        /// style, into the tenant's single settings row.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveContractValueDisplay(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lvmanger = new LookupValuesManager();
                    SettingsEntity settingsEntity = null;
                    // An existing settings row is loaded first, so fields this action does not set
                    // keep their stored values. A new empty entity is used only when none exists.
                    settingsEntity = lvmanger.GetSettings(Convert.ToString(Session["AccountID"]));
                    if (settingsEntity == null)
                    {
                        settingsEntity = new SettingsEntity();
                    }
                    // PartitionKey and RowKey are both the account ID, giving one settings row per
                    // tenant.
                    settingsEntity.PartitionKey = Convert.ToString(Session["AccountID"]);
                    settingsEntity.RowKey = Convert.ToString(Session["AccountID"]);
                    // Both values are stored as the raw form strings, which are null if the field
                    // was not posted.
                    settingsEntity.IsContractValueInBaseCurrency = collection["ContractValueDisplay"];
                    settingsEntity.CurrencyDisplayStyle = collection["CurrencyDisplayStyle"];                 
                    settingsEntity.Modified = DateTime.UtcNow;
                    settingsEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    var response = lvmanger.UpdateSettings(Convert.ToString(Session["AccountID"]), settingsEntity);
                    // The activity record is written before the result is checked, so it is logged
                    // even when UpdateSettings returns false.
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Save";
                    userActivity.Activity = "Save Contract Value Display";
                    userActivity.Object = " Settings Contract Value";
                    userActivity.ObjectID = settingsEntity.RowKey;
                    userActivity.ParentObject = "Settings";
                    userActivity.ParentObjectID = "";
                    userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                    // The client gets a success flag and message instead of a bare string, unlike
                    // the currency actions.
                    if (response)
                    {
                        return Json(new { success = true, message = "Saved." }, JsonRequestBehavior.AllowGet);
                    }
                    return Json(new { success = false, message = "Unable to Save." }, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SaveContractValueDisplay", Convert.ToString(Session["AccountID"]), Convert.ToString(LogPriority.Normal), Convert.ToString(ModuleType.Settings), Convert.ToString(LogType.ExceptionLog));
                    return Json(new { success = false, message = "Internal Server Error." }, JsonRequestBehavior.AllowGet);
                }
            }
            return Json(new { success = false, message = "Account ID not available" }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Deletes a currency by RowKey, then sends a delete message and logs the activity.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteCurrency(string currencyID)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string tenantID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager lvmanager = new LookupValuesManager();
                    // The record is fetched before deletion so its abbreviation and name are still
                    // available afterwards. If nothing is found, the property reads throw and the
                    // catch returns "Internal Server Error." By then the delete call has already
                    // run.
                    var currenciesEntity = lvmanager.GetCurrencyDetail(tenantID, currencyID, "", "");
                    lvmanager.DeleteCurrency(tenantID, currencyID);
                    string xmlCurr = "";
                    xmlCurr = xmlCurr + "<Message>";
                    xmlCurr = xmlCurr + "<TenantID>" + SecurityElement.Escape(tenantID) + "</TenantID>";
                    xmlCurr = xmlCurr + "<Currency>" + SecurityElement.Escape(currenciesEntity.Abbreviation) + "</Currency>";
                    xmlCurr = xmlCurr + "<RelationalData>Currency</RelationalData>";
                    xmlCurr = xmlCurr + "<Operation>Delete</Operation>";
                    xmlCurr = xmlCurr + "</Message>";
                    new General.General().AddMessage(xmlCurr);
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Delete";
                    userActivity.Activity = "Delete Currency: " + currenciesEntity.Currency;
                    userActivity.Object = "Currencies";
                    userActivity.ObjectID = currenciesEntity.RowKey;
                    userActivity.ParentObject = "Settings";
                    userActivity.ParentObjectID = "";
                    userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                    return Json("Currency Deleted");
                }
                catch (Exception ex)
                {
                    // The currency ID is passed as an extra argument so the error log shows which
                    // record failed.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : DeleteCurrency", Convert.ToString(Session["AccountID"]), Convert.ToString(LogPriority.Normal), Convert.ToString(ModuleType.Settings), Convert.ToString(LogType.ExceptionLog),currencyID);
                    return Json("Internal Server Error.");
                }
            }
            return Json("Account ID Not Available");
        }
        #endregion

        #region Notifications        
        /// <summary>
        /// Renders the tenant's alert list. Any exception while loading redirects to the Error
        /// controller's Index action instead of returning JSON.
        /// </summary>
        public ActionResult AlertNotification() 
        {
            try
            {
                if (Session["AccountID"] != null)
                {
                    IEnumerable<AlertsEntity> model = new NotificationManager().GetAlerts(Convert.ToString(Session["AccountID"]));
                    return View(model);
                }
                else {
                    return View();
                }
            }
            catch (Exception)
            {
                return RedirectToAction("Index", "Error");
            }
        }
        public ActionResult UserAlertSetting() 
        {
            return View();
        }
        /// <summary>
        /// Loads the same alert list as AlertNotification for a different view. There is no
        /// try/catch here, so exceptions are not redirected.
        /// </summary>
        public ActionResult AlertLog()
        {
            if (Session["AccountID"] != null)
            {
                IEnumerable<AlertsEntity>  model = new NotificationManager().GetAlerts(Convert.ToString(Session["AccountID"]));
                return View(model);
            }
            else
            {
                return View();
            }
        }

        # region Alerts

        /// <summary>
        /// Saves the alert email signature and sender address into the tenant settings row. It
        /// follows the same load-or-create and key rules as SaveContractValueDisplay.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveAlertNotification(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lvmanger = new LookupValuesManager();
                    SettingsEntity settingsEntity = null;
                    settingsEntity = lvmanger.GetSettings(Convert.ToString(Session["AccountID"]));
                    if (settingsEntity == null)
                    {
                        settingsEntity = new SettingsEntity();
                    }
                    settingsEntity.PartitionKey = Convert.ToString(Session["AccountID"]);
                    settingsEntity.RowKey = Convert.ToString(Session["AccountID"]);
                    // Only these two fields change here. Contract value settings in the same row
                    // are kept because the row was loaded first.
                    settingsEntity.AlertEmailSignature = collection["Signature"];
                    settingsEntity.AlertFrom = collection["FromAddress"];
                    settingsEntity.Modified = DateTime.UtcNow;
                    settingsEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    var response = lvmanger.UpdateSettings(Convert.ToString(Session["AccountID"]), settingsEntity);  
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Update";
                    // The activity text includes the full signature as posted.
                    userActivity.Activity = "Edit Alert Notification: " + settingsEntity.AlertEmailSignature;
                    userActivity.Object = "Alerts";
                    userActivity.ObjectID = settingsEntity.RowKey;
                    userActivity.ParentObject = "Settings";
                    userActivity.ParentObjectID = "";
                    userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                    if (response)
                    {
                        return Json("Saved");
                    }
                    return Json("Unable to Save");
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SaveAlertNotification", Convert.ToString(Session["AccountID"]), Convert.ToString(LogPriority.Normal), Convert.ToString(ModuleType.Settings), Convert.ToString(LogType.ExceptionLog));
                    return Json("Internal Server Error.");
                }
            }
            return Json("Account ID Not Available");
        }

        /// <summary>
        /// Returns one alert as JSON for the edit form, looked up by RowKey within the tenant.
        /// </summary>
        [HttpGet]
        public ActionResult GetAlertDetail(string id)
        {
            if (Session["AccountID"] != null)
            {
                AlertsEntity alertEntity = new NotificationManager().GetAlertDetail(Convert.ToString(Session["AccountID"]), id);
                return Json(alertEntity, JsonRequestBehavior.AllowGet);
            }
            return Json("Not Found", JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Creates a new alert when RowKey is empty, and otherwise replaces the one named. The
        /// entity is built entirely from the form, so any field not posted is stored as null, false
        /// or 0.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult UpdateAlert(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    NotificationManager alertManager = new NotificationManager();
                    AlertsEntity alertEntity = new AlertsEntity();
                    alertEntity.AlertGroup = collection["AlertGroup"];
                    alertEntity.EventName = collection["EventName"];
                    alertEntity.Priority = collection["Priority"];
                    alertEntity.AlertTitle = collection["AlertTitle"];
                    // The rich text fields arrive HTML-encoded and are decoded before storage. For
                    // example, "&lt;b&gt;" is stored as "<b>".
                    alertEntity.AlertText = HttpUtility.HtmlDecode(collection["AlertText"]);
                    // Convert.ToBoolean accepts "true" or "false" in any case and gives false for
                    // a missing value. Any other text throws, and the catch returns "Internal
                    // Server Error."
                    alertEntity.Active = Convert.ToBoolean(collection["Active"]);
                    alertEntity.SendTo = collection["SendTo"];
                    alertEntity.SendAsNotification = Convert.ToBoolean(collection["SendAsNotification"]);
                    alertEntity.SendAsEmail = Convert.ToBoolean(collection["SendAsEmail"]);
                    alertEntity.AlertFrequency = collection["AlertFrequency"];
                    // Each reminder becomes an integer: a missing field gives 0, and an empty or
                    // non-numeric string throws FormatException.
                    alertEntity.Reminder1 = Convert.ToInt32(collection["Reminder1"]);
                    alertEntity.Reminder2 = Convert.ToInt32(collection["Reminder2"]);
                    alertEntity.Reminder3 = Convert.ToInt32(collection["Reminder3"]);
                    alertEntity.ReminderTitle = collection["ReminderTitle"];
                    alertEntity.ReminderText = HttpUtility.HtmlDecode(collection["ReminderText"]);
                    alertEntity.Modified = DateTime.UtcNow;
                    alertEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        alertManager.AddAlert(Convert.ToString(Session["AccountID"]), alertEntity);
                    }
                    else
                    {
                        alertManager.UpdateAlert(Convert.ToString(Session["AccountID"]), collection["RowKey"], alertEntity);
                    }
                    // Both create and update are logged with ActionType "Update".
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Update";
                    userActivity.Activity = "Edit Alert: " + alertEntity.EventName;
                    userActivity.Object = "Alerts";
                    userActivity.ObjectID = alertEntity.RowKey;
                    userActivity.ParentObject = "Settings";
                    userActivity.ParentObjectID = "";
                    userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    // Errors from this action are logged under ModuleType.Contracts rather than
                    // Settings.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : UpdateAlert", Convert.ToString(Session["AccountID"]), Convert.ToString(LogPriority.Normal), Convert.ToString(ModuleType.Contracts), Convert.ToString(LogType.ExceptionLog));
                    return Json("Internal Server Error.");
                }
            }
            return Json("Account ID Not Available");          
        }

        /// <summary>
        /// Sets one alert's visibility flag and records the user who changed it. There is no
        /// try/catch, so a bad AlertID or a non-boolean Visibility value raises an exception to the
        /// MVC pipeline instead of returning a JSON message.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult UpdateAlertVisibility(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                new NotificationManager().UpdateAlertVisibility(Convert.ToString(Session["AccountID"]), Convert.ToString(collection["AlertID"]), Convert.ToBoolean(collection["Visibility"]), HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                return Json("Saved");
            }
            return Json("Account ID Not Available");           
        }
        #                 endregion
        #endregion

    }
}
