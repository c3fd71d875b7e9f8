/*
 * Serves the company-profile settings page and its JSON endpoints for legal entities,
 * organisations, and the contract number and title formats, all scoped to the account ID held in
 * session. CompanyProfile loads lookup data into the view. The save, delete and get actions read
 * form fields or an id, call LookupValuesManager to read or write the account's records, and
 * return a short JSON string or object. Each write action records a UserActivityEntity after its
 * store call, and inside its try block turns any exception into a logged error plus the JSON
 * string "Internal Server Error.". A missing session account yields a fixed JSON message, or an
 * empty view, instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        // GET: Settings
        public ActionResult CompanyProfile()
        {
            // Builds the page from lookups keyed by the session account ID. The company profile
            // and the industry, country and currency lists go in ViewBag, organisations go in
            // ViewData, and the legal entities become the view's model. Without a session account
            // the view is rendered with no model and none of these entries.
            LookupValuesManager oLookupValuesManager = new LookupValuesManager();
            if (Session["AccountID"] != null)
            {
                LegalEntity companyProfile = oLookupValuesManager.GetCompanyProfile(Convert.ToString(Session["AccountID"]));

                IEnumerable<LegalEntity> legalEntities = oLookupValuesManager.GetLegalEntities(Convert.ToString(Session["AccountID"]));
                ViewBag.CompanyProfile = companyProfile;                
                // Each SelectListItem uses the industry name as both text and value, so the posted
                // value is the name itself. The outer SelectList reads those two properties back
                // by their names "Value" and "Text".
                SelectList obj = new SelectList(oLookupValuesManager.GetIndustries(Convert.ToString(Session["AccountID"])).Select(m => new SelectListItem { Text = m.Industry, Value = m.Industry }), "Value", "Text");
                ViewBag.Industry = obj;
         
                SelectList countries = new SelectList(oLookupValuesManager.GetCountries(Convert.ToString(Session["AccountID"])).Select(m => new SelectListItem { Text = m.Country, Value = m.Country }), "Value", "Text");
                ViewBag.Country = countries;              

                SelectList currencies = new SelectList(oLookupValuesManager.GetCurrencies(Convert.ToString(Session["AccountID"])).Select(m => new SelectListItem { Text = m.Currency, Value = m.Currency }), "Value", "Text");
                ViewBag.Currency = currencies;

                // Organisations are passed as the raw entity list rather than wrapped in a
                // SelectList like the other lookups.
                var organisations = oLookupValuesManager.GetOrganisations(Convert.ToString(Session["AccountID"]));
                ViewData["Organisation"] = organisations;

                return View(legalEntities);
            }

            else
                return View();                       
        }
        /// <summary>
        /// Creates or updates one legal entity from posted form fields and rejects a name another
        /// entity in the account already uses. An empty or missing RowKey means create; otherwise
        /// RowKey names the entity to update. Replies are "Saved", an object with result "error"
        /// and a message for a duplicate name, or an error string.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveProfile(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string sActionType = "";
                    string sActionName = "";
                    LookupValuesManager oLookupValuesManager = new LookupValuesManager();
                    LegalEntity legalEntity = new LegalEntity();
                    legalEntity.AddressLine1 = collection["Address1"];
                    legalEntity.AddressLine2 = collection["Address2"];
                    legalEntity.City = collection["City"];
                    legalEntity.Country = collection["Country"];
                    legalEntity.DefaultCurrency = collection["Currency"];
                    legalEntity.DefaultGoverningLaw = collection["GoverningLaw"];
                    // The form key is read as ComapnyName exactly, so the page must post that
                    // name. If the field is absent the value is null, Trim throws, and the catch
                    // returns "Internal Server Error.".
                    legalEntity.LegalEntityName = (collection["ComapnyName"]).Trim();
                    legalEntity.Modified = DateTime.UtcNow;
                    // The session user name is unescaped twice, first by Uri.UnescapeDataString
                    // and then by HttpUtility.UrlDecode, so "a%2540b" becomes "a%40b" and then
                    // "a@b". UrlDecode also turns any '+' into a space. A null session value
                    // becomes an empty string through Convert.ToString.
                    legalEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    legalEntity.PrimaryLegalEntitiy = collection["PrimaryEntitiy"];
                    legalEntity.State = collection["State"];
                    legalEntity.Zip = collection["ZipCode"];
                    legalEntity.AuthorizedSignatory = collection["AuthorizedSignatory"];
                    legalEntity.Abbreviation = collection["Abbreviation"];
                    legalEntity.CompanyNumber = collection["CompanyNumber"];
                    legalEntity.CompanyFax = collection["CompanyFax"];
                    // Fetches the account's full legal entity list for the duplicate check. If the
                    // manager returns null, the entity is added in the else branch with no name
                    // check at all.
                    IEnumerable<LegalEntity> existingLegalEntities = oLookupValuesManager.GetLegalEntities(Convert.ToString(Session["AccountID"]));
                    if (existingLegalEntities != null)
                    {
                        // Keeps only entities whose name matches after lower-casing both sides, so
                        // an existing "Acme Ltd" matches a posted "ACME LTD". The posted name is
                        // trimmed but stored names are compared as they are, so a stored " Acme"
                        // would not match "Acme".
                        existingLegalEntities = existingLegalEntities.Where(s => s.LegalEntityName.ToLower().Equals(legalEntity.LegalEntityName.ToLower()));
                        // Create path: stamps Created and CreatedBy, then adds the entity only
                        // when no same-name entity was found.
                        if (string.IsNullOrEmpty(collection["RowKey"]))
                        {
                            legalEntity.Created = DateTime.UtcNow;
                            legalEntity.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            if (existingLegalEntities.Count() == 0)
                            {
                                oLookupValuesManager.AddLegalEntity(Convert.ToString(Session["AccountID"]), legalEntity);
                                sActionType = "Create";
                                sActionName = "Create";
                            }
                            else
                            {
                                return Json(new { result = "error", message = "'" + legalEntity.LegalEntityName + "' Legal entity name exists." });
                            }
                        }
                        else
                        {
                            // Update path: a name match counts as a conflict only when it belongs
                            // to a different row, so re-saving an entity under its own name
                            // passes. For example, updating RowKey "r1" to "Acme" finds nothing
                            // when "Acme" is held by "r1", but returns the error when it is held
                            // by "r2".
                            var findInExisting = existingLegalEntities.FirstOrDefault(a => ((((a.LegalEntityName).ToLower() == legalEntity.LegalEntityName.ToLower())) && (a.RowKey != collection["RowKey"])));
                            if (findInExisting == null)
                            {
                                oLookupValuesManager.UpdateLegalEntity(Convert.ToString(Session["AccountID"]), collection["RowKey"], legalEntity);
                                sActionType = "Update";
                                sActionName = "Edit";
                            }
                            else
                            {
                                return Json(new { result = "error", message = "'" + legalEntity.LegalEntityName + "' Legal entity name exists." });
                            }                            
                        }
                    }
                    else
                    {
                        // When the manager returned no list, the entity is added directly. Created
                        // and CreatedBy stay unset here, since they are only stamped on the
                        // empty-RowKey branch above.
                        oLookupValuesManager.AddLegalEntity(Convert.ToString(Session["AccountID"]), legalEntity);
                        sActionType = "Create";
                        sActionName = "Create";
                    }

                    if (!string.IsNullOrEmpty(sActionType))
                    {
                        // Logs the create or edit under the Settings parent. ObjectID is taken
                        // from the locally built entity's RowKey, not from the posted RowKey
                        // field.
                        UserActivityEntity user = new UserActivityEntity();
                        user.ActionType = sActionType;
                        user.Activity = sActionName + " Legal Entities:" + legalEntity.LegalEntityName;
                        user.Object = "Legal Entities";
                        user.ObjectID = legalEntity.RowKey;
                        user.ParentObject = "Settings";
                        user.ParentObjectID = "";
                        user.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager oUserActivityManager = new UserActivityManager();
                        oUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), user);
                    }
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    // Exceptions are logged with priority P1 under the Settings module. The client
                    // gets a plain JSON error string in a normal response rather than an HTTP
                    // error status.
                    eContracts365ErrorLog oLog = new eContracts365ErrorLog();
                    oLog.LogError(ex, "SettingsController : SaveProfile", Convert.ToString(Session["AccountID"]), LogPriority.P1.ToString(), ModuleType.Settings.ToString(), LogType.Application.ToString());
                    return Json("Internal Server Error.");
                }
            }
            else
                return Json("Account ID Not Available");            
        }

        /// <summary>
        /// Creates or updates an organisation from the form, then copies its name and address into
        /// the account settings. Unlike SaveProfile, the duplicate-name check runs only on update
        /// and compares names case-sensitively, so a create never reports a duplicate.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveOrganisation(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string sActionType = "";
                    string sActionName = "";
                    LookupValuesManager oLookupValuesManager = new LookupValuesManager();
                    OrganisationsEntity organisation = new OrganisationsEntity();
                    organisation.OrganisationName = collection["OrganisationName"];
                    organisation.AddressLine1 = collection["Address1"];
                    organisation.AddressLine2 = collection["Address2"];
                    organisation.City = collection["City"];
                    organisation.Country = collection["Country"];
                    organisation.Modified = DateTime.UtcNow;
                    organisation.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    organisation.State = collection["State"];
                    organisation.Zip = collection["ZipCode"];
                    organisation.KeyPeople = collection["KeyPeople"];
                    organisation.TimeZone = collection["TimeZone"];
                    organisation.DateFormat = collection["DateFormat"];
                    organisation.TimeFormat = collection["TimeFormat"];
                    organisation.WorkWeek = collection["WorkWeek"];
                    organisation.FirstDayofWeek = collection["FirstDayofWeek"];
                    organisation.DefaultCurrency = collection["DefaultCurrency"];

                    // The four role fields and ShowInitialSetup are stored as the raw posted
                    // strings, with no parsing or validation here.
                    organisation.AccountOwners = collection["AccountOwners"];
                    organisation.ContractAdministrators = collection["ContractAdministrators"];
                    organisation.ContractManagers = collection["ContractManagers"];
                    organisation.BusinessManagers = collection["BusinessManagers"];
                    organisation.ShowInitialSetup = collection["ShowInitialSetup"];

                    // An empty RowKey creates the organisation without reading the existing ones.
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        organisation.Created = DateTime.UtcNow;
                        organisation.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        oLookupValuesManager.AddOrganisation(Convert.ToString(Session["AccountID"]), organisation);
                        sActionType = "Create";
                        sActionName = "Create";
                    }
                    else
                    {
                        IEnumerable<OrganisationsEntity> existingOrganisationsInDB;
                        existingOrganisationsInDB = oLookupValuesManager.GetOrganisations(Convert.ToString(Session["AccountID"]));
                        // Only an exact, case-sensitive name match on another row blocks the
                        // update, so "Acme" and "acme" are treated as different names. If
                        // GetOrganisations returns null, FirstOrDefault throws and the catch
                        // replies "Internal Server Error.".
                        var findInExisting = existingOrganisationsInDB.FirstOrDefault(a => (((a.OrganisationName == organisation.OrganisationName)) && (a.RowKey != collection["RowKey"])));
                        if (findInExisting == null)
                        {
                            oLookupValuesManager.UpdateOrganisation(Convert.ToString(Session["AccountID"]), collection["RowKey"], organisation);
                            sActionType = "Update";
                            sActionName = "Edit";
                        }
                        else
                        {
                            return Json(new { result = "error", message = "Company name exists." });
                        }                        
                    }

                    if (!string.IsNullOrEmpty(sActionType))
                    {
                        // Builds an AccountSettingEntity from the posted name, country and address
                        // fields, not from the organisation entity, and passes it to
                        // UpdateAccountSettingbyCompany. Every successful organisation save
                        // therefore also pushes these values to the account settings before the
                        // activity entry is written.
                        AccountManager.AccountManager oAccountManager = new AccountManager.AccountManager();
                        AccountSettingEntity oAccountSettingEntity = new AccountSettingEntity();
                        oAccountSettingEntity.CompanyName = collection["OrganisationName"];
                        oAccountSettingEntity.Country = collection["Country"];
                        oAccountSettingEntity.Address = collection["Address1"];
                        oAccountSettingEntity.Address2 = collection["Address2"];
                        oAccountSettingEntity.City = collection["City"];
                        oAccountSettingEntity.StateProvince = collection["State"];
                        oAccountSettingEntity.ZipPostalCode = collection["ZipCode"];
                        oAccountManager.UpdateAccountSettingbyCompany(Convert.ToString(Session["AccountID"]), oAccountSettingEntity);

                        UserActivityEntity user = new UserActivityEntity();
                        user.ActionType = sActionType;
                        // The activity text records the organisation name and only the first
                        // address line.
                        user.Activity = sActionName + " Company Name:" + organisation.OrganisationName + " And Address:" + organisation.AddressLine1;
                        user.Object = "Organisations";
                        user.ObjectID = organisation.RowKey;
                        user.ParentObject = "Settings";
                        user.ParentObjectID = "";
                        user.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager oUserActivityManager = new UserActivityManager();
                        oUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), user);
                    }
                  
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog oLog = new eContracts365ErrorLog();
                    // Same handling as SaveProfile's catch, tagged with this action's name so the
                    // two sources can be told apart in the log.
                    oLog.LogError(ex, "SettingsController : SaveOrganisation", Convert.ToString(Session["AccountID"]), LogPriority.P1.ToString(), ModuleType.Settings.ToString(), LogType.Application.ToString());
                    return Json("Internal Server Error.");
                }
            }
            else
                return Json("Account ID Not Available");
        }

        /// <summary>
        /// Reads one organisation by id within the session account and returns it as JSON over GET.
        /// Without a session account it returns the string "Not Found" instead.
        /// </summary>
        [HttpGet]
        public ActionResult GetOrganisationDetail(string id)
        {
            if (Session["AccountID"] != null)
            {
                LookupValuesManager oLookupValuesManager = new LookupValuesManager();
                OrganisationsEntity organisation = oLookupValuesManager.GetOrganisationDetail(Convert.ToString(Session["AccountID"]), id);
                // Returns whatever the lookup manager gives for this id, which may be null.
                return Json(organisation, JsonRequestBehavior.AllowGet);
            }
            else
                return Json("Not Found", JsonRequestBehavior.AllowGet);                       
        }
        /// <summary>
        /// Deletes an organisation by id. It loads the record before deleting it so the activity
        /// entry can use the stored name and RowKey.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult DeleteOrganisation(string id)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager oLookupValuesManager = new LookupValuesManager();
                    // If no organisation has this id the result is null, yet the delete call still
                    // runs. Reading OrganisationName afterwards then throws, so the client
                    // receives "Internal Server Error." rather than "Deleted".
                    OrganisationsEntity organisation = oLookupValuesManager.GetOrganisationDetail(Convert.ToString(Session["AccountID"]), id);
                    oLookupValuesManager.DeleteOrganisation(Convert.ToString(Session["AccountID"]), id);

                    UserActivityEntity user = new UserActivityEntity();
                    user.ActionType = "Delete";
                    user.Activity = "Delete Company Name:" + organisation.OrganisationName;
                    user.Object = "Organisations";
                    user.ObjectID = organisation.RowKey;
                    user.ParentObject = "Settings";
                    user.ParentObjectID = "";
                    user.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    UserActivityManager oUserActivityManager = new UserActivityManager();
                    oUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), user);

                    return Json("Deleted", JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog oLog = new eContracts365ErrorLog();
                    oLog.LogError(ex, "SettingsController : DeleteOrganisation", Convert.ToString(Session["AccountID"]), LogPriority.P1.ToString(), ModuleType.Settings.ToString(), LogType.Application.ToString());
                    return Json("Internal Server Error.");
                }
            }
            else
                return Json("Not Found", JsonRequestBehavior.DenyGet);                      
        }

        /// <summary>
        /// Stores the contract number assignment and format for the account, answering to PUT.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveContractNumber(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager oLookupValuesManager = new LookupValuesManager();
                    SettingsEntity settings = null;
                    // Loads the existing settings so fields this action does not touch, such as
                    // ContractTitleFormat, are carried through. When none exist, a new entity
                    // holds only the fields set below.
                    settings = oLookupValuesManager.GetSettings(Convert.ToString(Session["AccountID"]));
                    
                    if (settings == null)
                    {
                        settings = new SettingsEntity();
                    }
                    // PartitionKey and RowKey are both the account ID, so this action and
                    // SaveContractTitle address the same settings row for the account.
                    settings.PartitionKey = Convert.ToString(Session["AccountID"]);
                    settings.RowKey = Convert.ToString(Session["AccountID"]);
                    settings.ContractNumberAssignment = collection["NumberAssignment"];
                    settings.ContractNumberFormat = collection["NumberFormat"];
                    settings.Modified = DateTime.UtcNow;
                    settings.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    // The activity record is written before Result is checked, so it is logged
                    // even when UpdateSettings returns false. The reply then separates "Saved"
                    // from "Unable to Save".
                    bool Result = oLookupValuesManager.UpdateSettings(Convert.ToString(Session["AccountID"]), settings);

                    UserActivityEntity user = new UserActivityEntity();
                    user.ActionType = "Update";
                    user.Activity = "Edit ContactNo:" + settings.ContractNumberFormat;
                    user.Object = "Setting Fields";
                    user.ObjectID = settings.RowKey;
                    user.ParentObject = "Settings";
                    user.ParentObjectID = "";
                    user.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    UserActivityManager oUserActivityManager = new UserActivityManager();
                    oUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), user);

                    if (Result == true)
                        return Json("Saved");
                    return Json("Unable to Save");
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog oLog = new eContracts365ErrorLog();
                    // Errors from this action are tagged with the ContractRepository module rather
                    // than Settings.
                    oLog.LogError(ex, "SettingsController : SaveContractNumber", Convert.ToString(Session["AccountID"]), LogPriority.P1.ToString(), ModuleType.ContractRepository.ToString(), LogType.Application.ToString());
                    return Json("Internal Server Error.");
                }
            }
            else
                return Json("Account ID Not Available");           
        }

        /// <summary>
        /// Follows the same read-modify-write as SaveContractNumber but changes only
        /// ContractTitleFormat, leaving the number fields as loaded.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveContractTitle(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager oLookupValuesManager = new LookupValuesManager();
                    SettingsEntity settings = null;
                    settings = oLookupValuesManager.GetSettings(Convert.ToString(Session["AccountID"]));
                    if (settings == null)
                    {
                        settings = new SettingsEntity();
                    }
                    settings.PartitionKey = Convert.ToString(Session["AccountID"]);
                    settings.RowKey = Convert.ToString(Session["AccountID"]);
                    settings.ContractTitleFormat = collection["TitleFormat"];
                    settings.Modified = DateTime.UtcNow;
                    settings.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    // As in SaveContractNumber, the activity entry below is created regardless of
                    // this Result. Only the JSON reply depends on it.
                    bool Result = oLookupValuesManager.UpdateSettings(Convert.ToString(Session["AccountID"]), settings);

                    UserActivityEntity user = new UserActivityEntity();
                    user.ActionType = "Update";
                    user.Activity = "Edit ContactTitle:" + settings.ContractTitleFormat;
                    user.Object = "Setting Fields";
                    user.ObjectID = settings.RowKey;
                    user.ParentObject = "Settings";
                    user.ParentObjectID = "";
                    user.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    UserActivityManager oUserActivityManager = new UserActivityManager();
                    oUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), user);

                    if (Result == true)
                        return Json("Saved");
                    return Json("Unable to Save");
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog oLog = new eContracts365ErrorLog();
                    // Also logged under the ContractRepository module, with this action's name as
                    // the source.
                    oLog.LogError(ex, "SettingsController : SaveContractTitle", Convert.ToString(Session["AccountID"]), LogPriority.P1.ToString(), ModuleType.ContractRepository.ToString(), LogType.Application.ToString());
                    return Json("Internal Server Error.");
                }
            }
            else
                return Json("Account ID Not Available");
        }
        /// <summary>
        /// Returns one legal entity of the session account by id as JSON over GET, passing through
        /// whatever GetLegalEntityDetail returns. Without a session account it returns "Not Found".
        /// </summary>
        [HttpGet]
        public ActionResult GetLegalEntity(string id)
        {
            if (Session["AccountID"] != null)
            {
                LookupValuesManager oLookupValuesManager = new LookupValuesManager();
                LegalEntity LegalEntity = oLookupValuesManager.GetLegalEntityDetail(Convert.ToString(Session["AccountID"]), id);
                return Json(LegalEntity, JsonRequestBehavior.AllowGet);
            }
            else
                return Json("Not Found", JsonRequestBehavior.AllowGet);            
        }
    }
}
