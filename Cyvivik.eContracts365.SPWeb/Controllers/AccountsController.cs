/*
 * Serves the account pages and their AJAX endpoints, reading the current account from
 * Session["AccountID"] and working through AccountManager, UtilityManager, LookupValuesManager and
 * BlobStorageHandler. Read actions load the account's settings or license limits and pass them to
 * views. Save actions pull every value straight from the raw request form, so each named form
 * field must be posted or the action fails. SubscriptionChangePlan sends a plan-change email built
 * from the account's branding settings. The GetAccount* endpoints return either an entity or a
 * plain JSON string on rejection or error. Every catch logs through the shared objErrorLog field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    /// <summary>
    /// MVC controller; most actions treat a missing Session["AccountID"] as "not signed in" and
    /// return early or fall back to a plain view.
    /// </summary>
    public class AccountsController : Controller
    {
        /// <summary>
        /// Shared error logger for every action; each catch block recreates it if it has been set
        /// to null, so logging never dereferences a null field.
        /// </summary>
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        #region Subscription
        /// <summary>
        /// Renders the subscription view with the account's settings. The model is never null: it
        /// starts as an empty entity, is replaced by the lookup result, and is reset to an empty
        /// entity if the lookup returns null or throws.
        /// </summary>
        public ActionResult Subscription()
        {
            AccountSettingEntity obj = new AccountSettingEntity();
            try
            {
                // Convert.ToString on a null session value yields an empty string, so with no
                // session the lookup runs with "" rather than failing here.
                string accountid = Convert.ToString(Session["AccountID"]);
                AccountManager.AccountManager objAccountMgr = new AccountManager.AccountManager();
                obj = objAccountMgr.GetAccountSettingDetails(accountid);
                if (obj == null)
                {
                    obj = new AccountSettingEntity();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "AccountsController : Subscription", "", LogPriority.Medium.ToString(),
                    ModuleType.SPWEB.ToString(), LogType.Exception.ToString());
            }
            return View(obj);
        }
        /// <summary>
        /// Emails a plan-change request from the posted description and company name, applying the
        /// account's date format and email branding, and answers with a JSON status object.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SubscriptionChangePlan(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    UtilityManager.UtilityManager objUtilityMgr = new UtilityManager.UtilityManager();
                    // Default format used when the account has no DateFormat stored.
                    string Dateformat = "MM/dd/yyyy";
                    string fromemail = "no-reply@notifications.example";
                    string EmailHeader = "", EmailFooter = "", EmailFooterUrl = "";
                    AccountSettingEntity objSetting = objUtilityMgr.GetSingleEntityByAccountID<AccountSettingEntity>(Convert.ToString(Session["AccountID"]), "AccountSetting");
                    if (objSetting != null && !string.IsNullOrEmpty(objSetting.DateFormat))
                        Dateformat = objSetting.DateFormat.ToLower().Replace("mm", "MM");
                    // A custom sender address is used only when the account has company branding
                    // switched on; otherwise the default no-reply sender stays.
                    if (objSetting != null && !string.IsNullOrEmpty(objSetting.NotificationEmail) && objSetting.CompanyBrandingFeature == true)
                        fromemail = objSetting.NotificationEmail;
                    if (objSetting != null && !string.IsNullOrEmpty(objSetting.EmailHeader))
                        EmailHeader = objSetting.EmailHeader;
                    if (objSetting != null && !string.IsNullOrEmpty(objSetting.EmailFooter))
                        EmailFooter = objSetting.EmailFooter;
                    if (objSetting != null && !string.IsNullOrEmpty(objSetting.EmailFooterUrl))
                        EmailFooterUrl = objSetting.EmailFooterUrl;
                    string accountid = Convert.ToString(Session["AccountID"]);
                    HttpRequest request = System.Web.HttpContext.Current.Request;
                    // GetValues returns null for a field that was not posted, so indexing [0]
                    // throws; the catch below then logs it and returns the failure JSON.
                    string contractid = Convert.ToString(request.Form.GetValues("username")[0]);
                    string Description = Convert.ToString(request.Form.GetValues("description")[0]);
                    string CompanyName = Convert.ToString(request.Form.GetValues("companyName")[0]);
                    General.General objGeneralMgr = new General.General();
                    // Example: companyName "Acme" gives the subject "Change Plan from Acme.".
                    string strSubject = "Change Plan from " + CompanyName + ".";
                    // The posted description becomes the body, addressed to a fixed plans mailbox
                    // and recipient name, with header, footer and footer URL from the account
                    // settings.
                    objUtilityMgr.SendEmail(fromemail, "plans@vendor.example", "Jordan Lee", "", strSubject, Description, Dateformat, "", false, EmailHeader, EmailFooter, EmailFooterUrl, "");
                    // Success is reported as soon as SendEmail returns without throwing.
                    return Json(new { status = true, message = "Plan Changed and Mail Sent." });
                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }

                    objErrorLog.LogError(ex, "AccountsController : SubscriptionChangePlan", "", LogPriority.Medium.ToString(),
                        ModuleType.SPWEB.ToString(), LogType.Exception.ToString());
                    return Json(new { status = false, message = "Failed to Change Plan." });
                }
            }
            else
            {
                // Reached when the session has no account, before any settings or form values are
                // read.
                return Json(new { status = false, message = "Account ID Not Available" });
            }
        }
        #endregion Subscription

        #region Account Settings
        /// <summary>
        /// Fills the ViewBag drop-downs (industries, time zones, locales) and renders the settings
        /// form with the account's saved settings.
        /// </summary>
        public ActionResult AccountSettings()
        {
            // Model-less view used when there is no session account; no ViewBag lists are set on
            // that path.
            ActionResult obj = View();
            if (Session["AccountID"] != null)
            {
                try
                {
                    General.LookupValuesManager objValManager = new General.LookupValuesManager();
                    // Industry name is used as both text and value, so the stored Industry setting
                    // must match a lookup entry by name to be preselected.
                    var lstIndustry = objValManager.GetIndustries(Convert.ToString(Session["AccountID"])).Select(m => new SelectListItem { Text = m.Industry, Value = m.Industry });
                    ViewBag.Industry = new SelectList(lstIndustry, "Value", "Text");

                    // Time zones come from the server OS; Value holds the zone Id that
                    // SaveAccountSettings later stores as Timezone.
                    var timezoneinfo = TimeZoneInfo.GetSystemTimeZones();
                    var lstTimezones = new List<SelectListItem>();
                    foreach (var timezone in timezoneinfo)
                    {
                        lstTimezones.Add(new SelectListItem { Text = timezone.DisplayName, Value = timezone.Id });
                    }
                    ViewBag.TimeZone = lstTimezones;

                    // The flags are OR-ed, so the list is the union of specific cultures and
                    // installed Win32 cultures; culture Name (for example "en-US") is the value.
                    CultureInfo[] cultureInfo = CultureInfo.GetCultures(CultureTypes.SpecificCultures | CultureTypes.InstalledWin32Cultures);
                    List<SelectListItem> lstLocales = new List<SelectListItem>();
                    foreach (CultureInfo cinfo in cultureInfo)
                    {
                        lstLocales.Add(new SelectListItem { Text = cinfo.EnglishName, Value = Convert.ToString(cinfo.Name) });
                    }
                    // Sorted by English name for display; OrderBy is deferred, so sorting happens
                    // when the view enumerates it.
                    ViewBag.Locale = lstLocales.OrderBy(x => x.Text);
                    string accountid = Convert.ToString(Session["AccountID"]);
                    AccountManager.AccountManager objAccountMgr = new AccountManager.AccountManager();

                    AccountSettingEntity objEntity = new AccountSettingEntity();
                    // Unlike Subscription, a null result is passed to the view unchanged.
                    objEntity = objAccountMgr.GetAccountSettingDetails(accountid);
                    return View(objEntity);
                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }

                    objErrorLog.LogError(ex, "AccountsController : AccountSettings", "", LogPriority.Medium.ToString(),
                        ModuleType.SPWEB.ToString(), LogType.Exception.ToString());
                    // Drop-down entries set before the failure stay in ViewBag, but the view gets
                    // no model.
                    return View();
                }
            }
            return obj;
        }
        #endregion

        #region Resources
        public ActionResult Resources()
        {
            return View();
        }
        #endregion Resources

        /// <summary>
        /// Saves the settings form: stores an optional uploaded logo, builds a settings entity from
        /// the form, reassigns the Super Admin role if a contact name changed, saves the entity,
        /// and on success copies name and address to the organisation record.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveAccountSettings(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string accountid = Convert.ToString(Session["AccountID"]);
                    string logopath = "";
                    HttpRequest request = System.Web.HttpContext.Current.Request;
                    // Hidden field carrying the currently saved logo URL, kept when no new file is
                    // uploaded.
                    string clientLogo = Convert.ToString(request.Form.GetValues("hdnCompanyLogo")[0]);
                    if (request.Files.Count > 0)
                    {
                        var file = request.Files[0];
                        // Extension is the text after the last dot; with no dot, Split returns one
                        // element and the whole file name is used. Example: "logo.final.png" gives
                        // "png" and the blob name "companylogo_ACC1.png" for account ACC1.
                        string ext = file.FileName.Split('.').LastOrDefault();
                        string fileName = "companylogo_" + accountid + "." + ext;
                        BlobStorageHandler objBlobHandler = new BlobStorageHandler();
                        // Blob name depends only on account ID and extension, so an account's logo
                        // always lands under the same name for a given extension.
                        string strUrl = objBlobHandler.SaveFile(file.InputStream, "companylogo/" + fileName);
                        logopath = logopath + ";" + strUrl.Replace("http://", "https://");
                        logopath = logopath.Substring(1);
                    }
                    // With no upload, the previously saved logo is kept; with neither an upload
                    // nor a hidden value, CompanyLogo is saved as an empty string.
                    if (request.Files.Count == 0 && !string.IsNullOrEmpty(clientLogo))
                    {
                        logopath = clientLogo;
                    }
                    AccountManager.AccountManager objAccountMgr = new AccountManager.AccountManager();
                    AccountSettingEntity objEntity = new AccountSettingEntity();
                    // PartitionKey and RowKey are both the account ID, giving exactly one settings
                    // row per account.
                    objEntity.PartitionKey = accountid;
                    objEntity.RowKey = accountid;
                    objEntity.CompanyName = Convert.ToString(request.Form.GetValues("CompanyName")[0]);
                    objEntity.Industry = Convert.ToString(request.Form.GetValues("Industry")[0]);
                    objEntity.Country = Convert.ToString(request.Form.GetValues("Country")[0]);
                    objEntity.Address = Convert.ToString(request.Form.GetValues("Address")[0]);
                    objEntity.Address2 = Convert.ToString(request.Form.GetValues("Address2")[0]);
                    objEntity.City = Convert.ToString(request.Form.GetValues("City")[0]);
                    objEntity.StateProvince = Convert.ToString(request.Form.GetValues("State")[0]);
                    objEntity.ZipPostalCode = Convert.ToString(request.Form.GetValues("Zip")[0]);
                    objEntity.Website = Convert.ToString(request.Form.GetValues("Website")[0]);
                    objEntity.Timezone = Convert.ToString(request.Form.GetValues("TimeZone")[0]);
                    objEntity.TimeZoneDisplayName = Convert.ToString(request.Form.GetValues("TimeZoneDisplayName")[0]);
                    objEntity.DateFormat = Convert.ToString(request.Form.GetValues("DateFormat")[0]);
                    objEntity.TimeFormat = Convert.ToString(request.Form.GetValues("TimeFormat")[0]);
                    objEntity.WorkWeek = Convert.ToString(request.Form.GetValues("WorkWeek")[0]);
                    objEntity.PrimaryName = Convert.ToString(request.Form.GetValues("Pname")[0]);
                    objEntity.PrimaryDesignation = Convert.ToString(request.Form.GetValues("Pdesignation")[0]);
                    objEntity.PrimaryPhone = Convert.ToString(request.Form.GetValues("Pphone")[0]);
                    objEntity.PrimaryEmail = Convert.ToString(request.Form.GetValues("Pemail")[0]);
                    objEntity.PrimaryEmailVerifiedStatus = Convert.ToString(request.Form.GetValues("PemailStatus")[0]);
                    objEntity.SecondaryName = Convert.ToString(request.Form.GetValues("Sname")[0]);
                    objEntity.SecondaryDesignation = Convert.ToString(request.Form.GetValues("Sdesignation")[0]);
                    objEntity.SecondaryPhone = Convert.ToString(request.Form.GetValues("Sphone")[0]);
                    objEntity.SecondaryEmail = Convert.ToString(request.Form.GetValues("Semail")[0]);
                    objEntity.SecondaryEmailVerifiedStatus = Convert.ToString(request.Form.GetValues("SemailStatus")[0]);
                    objEntity.CompanyLogo = logopath;
                    objEntity.EmailHeader = Convert.ToString(request.Form.GetValues("EmailHeader")[0]);
                    objEntity.EmailFooter = Convert.ToString(request.Form.GetValues("EmailFooter")[0]);
                    objEntity.NotificationEmail = Convert.ToString(request.Form.GetValues("NotificationEmail")[0]);
                    objEntity.EmailFooterUrl = Convert.ToString(request.Form.GetValues("EmailFooterUrl")[0]);
                    // bool.Parse accepts only "true" or "false" (any case, surrounding whitespace
                    // allowed); any other value throws FormatException, and the catch returns that
                    // exception message to the client.
                    objEntity.CompanyBrandingFeature = bool.Parse(request.Form.GetValues("CompanyBrandingFeature")[0]);
                    objEntity.ModifiedBy = Convert.ToString(request.Form.GetValues("username")[0]);
                    // The hidden field holds the primary contact name as last saved; comparing it
                    // with the posted name detects a change of primary contact.
                    string hdnPName = Convert.ToString(request.Form.GetValues("hdnPName")[0]);
                    string Pname = Convert.ToString(request.Form.GetValues("Pname")[0]);
                    // On a change, the old contact's role is cleared and the new one becomes Super
                    // Admin; each update happens only if a user with that name is found. The role
                    // updates run before the settings are saved, so they stay in place even if the
                    // settings save fails.
                    if (hdnPName != Pname)
                    {
                        UsersEntity objOldPUser = new UsersEntity();
                        objOldPUser = objAccountMgr.GetUserDetails(accountid, "", "", hdnPName);
                        if (objOldPUser != null)
                        {
                            objOldPUser.Role = "";
                            objAccountMgr.UpdateUser(accountid, objOldPUser.RowKey, objOldPUser);
                        }
                        UsersEntity objNewPUser = new UsersEntity();
                        objNewPUser = objAccountMgr.GetUserDetails(accountid, "", "", Pname);
                        if (objNewPUser != null)
                        {
                            objNewPUser.Role = "Super Admin";
                            objAccountMgr.UpdateUser(accountid, objNewPUser.RowKey, objNewPUser);
                        }
                    }
                    // Same role hand-over as for the primary contact, applied to the secondary
                    // contact.
                    string hdnSName = Convert.ToString(request.Form.GetValues("hdnSName")[0]);
                    string Sname = Convert.ToString(request.Form.GetValues("Sname")[0]);
                    if (hdnSName != Sname)
                    {
                        UsersEntity objOldSUser = new UsersEntity();
                        objOldSUser = objAccountMgr.GetUserDetails(accountid, "", "", hdnSName);
                        if (objOldSUser != null)
                        {
                            objOldSUser.Role = "";
                            objAccountMgr.UpdateUser(accountid, objOldSUser.RowKey, objOldSUser);
                        }
                        UsersEntity objNewSUser = new UsersEntity();
                        objNewSUser = objAccountMgr.GetUserDetails(accountid, "", "", Sname);
                        if (objNewSUser != null)
                        {
                            objNewSUser.Role = "Super Admin";
                            objAccountMgr.UpdateUser(accountid, objNewSUser.RowKey, objNewSUser);
                        }
                    }
                    // A non-empty returned ID means the save succeeded; that ID is sent back to
                    // the client as the message.
                    string id = objAccountMgr.UpdateAccountSetting(accountid, objEntity);
                    if (!string.IsNullOrEmpty(id))
                    {
                        // Company name and address are copied into the account's organisation
                        // record so it stays in line with the settings just saved.
                        General.LookupValuesManager objMgr = new General.LookupValuesManager();
                        OrganisationsEntity objOrgs = new OrganisationsEntity();
                        objOrgs.OrganisationName = Convert.ToString(request.Form.GetValues("CompanyName")[0]);
                        objOrgs.AddressLine1 = Convert.ToString(request.Form.GetValues("Address")[0]);
                        objOrgs.AddressLine2 = Convert.ToString(request.Form.GetValues("Address2")[0]);
                        objOrgs.City = Convert.ToString(request.Form.GetValues("City")[0]);
                        objOrgs.Country = Convert.ToString(request.Form.GetValues("Country")[0]);
                        objOrgs.State = Convert.ToString(request.Form.GetValues("State")[0]);
                        objOrgs.Zip = Convert.ToString(request.Form.GetValues("Zip")[0]);
                        objMgr.UpdateOrganisationbyAccountSetting(Convert.ToString(Session["AccountID"]), objOrgs);
                        return Json(new { status = true, message = id });
                    }
                    else
                    {
                        return Json(new { status = false, message = "Unable to Save" });
                    }
                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }

                    objErrorLog.LogError(ex, "AccountsController : SaveAccountSettings", "", LogPriority.Medium.ToString(),
                        ModuleType.SPWEB.ToString(), LogType.Exception.ToString());
                    // On failure the raw exception message is returned to the client as the
                    // message text.
                    return Json(new { status = false, message = ex.Message });
                }
            }
            else
            {
                return Json(new { status = false, message = "Account ID Not Available" });
            }
        }

        #region AccountResources
        /// <summary>
        /// Renders license limits for the account ID passed in the request rather than the session
        /// value; exceptions are not caught here.
        /// </summary>
        public ActionResult AccountResources(string accountid)
        {
            AccountManager.AccountManager objAccountMgr = new AccountManager.AccountManager();
            LicenseLimit obj = new LicenseLimit();
            obj = objAccountMgr.GetLicenseLimit(accountid);
            return View(obj);
        }
        #endregion AccountResources

        #region AccountsInformation
        public ActionResult AccountsInformation()
        {
            return View();
        }
        #endregion AccountsInformation

        #region AccountRenewalGenerateFile
        public ActionResult AccountRenewalGenerateFile()
        {
            return View();
        }
        #endregion AccountRenewalGenerateFile

        #region Account Controls

        // GET: Accounts
        public ActionResult Index()
        {
            return View();
        }

        // GET: Accounts/Details/5
        public ActionResult Details(int id)
        {
            return View();
        }

        // GET: Accounts/Create
        public ActionResult Create()
        {
            return View();
        }

        // POST: Accounts/Create
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult Create(FormCollection collection)
        {
            try
            {
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }

        // GET: Accounts/Edit/5
        public ActionResult Edit(int id)
        {
            return View();
        }

        // POST: Accounts/Edit/5
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult Edit(int id, FormCollection collection)
        {
            try
            {
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }

        // GET: Accounts/Delete/5
        public ActionResult Delete(int id)
        {
            return View();
        }

        // POST: Accounts/Delete/5
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult Delete(int id, FormCollection collection)
        {
            try
            {
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }
        /// <summary>
        /// Returns the account entity as JSON, but only for the account held in the session.
        /// </summary>
        [HttpGet]
        public ActionResult GetAccountDetails(string accountid)
        {
            AccountsEntity objAccound = null;

            // Rejects the literal unreplaced route template "{accountid}" and any ID other than
            // the session's. Example: session "A1" with request "A2" returns "Invalid account id".
            if (accountid == "{accountid}" || accountid != Convert.ToString(Session["AccountID"]))
            {
                return Json("Invalid account id", JsonRequestBehavior.AllowGet);
            }
            try
            {
                objAccound = new AccountManager.AccountManager().GetAccountDetail(accountid);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "AccountsController : GetAccountDetails", accountid, LogPriority.Medium.ToString(), ModuleType.SPWEB.ToString(), LogType.Exception.ToString());
                // Errors come back as a plain JSON string, not an object, so callers must tell a
                // string reply apart from an entity.
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }
            return Json(objAccound, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Same session guard as GetAccountDetails; returns the settings entity, or the string "No
        /// Settings Found" when the lookup yields null.
        /// </summary>
        public ActionResult GetAccountSetting(string accountid)
        {
            AccountSettingEntity objAccoundSetting = null;

            if (accountid == "{accountid}" || accountid != Convert.ToString(Session["AccountID"]))
            {
                return Json("Invalid account id", JsonRequestBehavior.AllowGet);
            }
            try
            {
                objAccoundSetting = new AccountManager.AccountManager().GetAccountSettingDetails(accountid);
                if (objAccoundSetting == null) { return Json("No Settings Found", JsonRequestBehavior.AllowGet); }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "AccountsController : GetAccountSetting", accountid, LogPriority.Medium.ToString(), ModuleType.SPWEB.ToString(), LogType.Exception.ToString());
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }
            return Json(objAccoundSetting, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Reports the httpRuntime maxRequestLength value, which ASP.NET measures in kilobytes;
        /// returns "No Settings Found" if the section is missing or reading it throws.
        /// </summary>
        public ActionResult GetMaxRequestLength(string accountid)
        {
            try
            {
                // The "as" cast gives null when the section is missing or of another type, which
                // leads to the else branch below.
                var section = System.Configuration.ConfigurationManager.GetSection("system.web/httpRuntime") as System.Web.Configuration.HttpRuntimeSection;
                if (section != null)
                {
                    int maxRequestLength = section.MaxRequestLength;
                    return Json(maxRequestLength, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    return Json("No Settings Found", JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception)
            {
                return Json("No Settings Found", JsonRequestBehavior.AllowGet);
            }
        }
        #endregion Account Controls
    }
}
