/*
 * Manages a tenant's licence types and serves a group of settings pages and JSON lookups, all
 * keyed by the AccountID held in the session. Saving or deleting a licence type goes through
 * LookupValuesManager. Update and delete then pass an XML message to General.AddMessage, and every
 * successful write records a UserActivityEntity. GetCurrentUser fills the session keys the other
 * actions read: it finds the account by the SPHostUrl query value and loads the current SharePoint
 * user. Failures are logged through eContracts365ErrorLog and returned as JSON text rather than
 * thrown.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.ReportManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.oAuthManager;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Adds a licence type when OldLicenceType is empty and renames OldLicenceType to
        /// NewLicenceType otherwise. Replies with a JSON object {success, responseText} on the
        /// normal paths and with a bare JSON string when an exception is caught, so callers must
        /// handle both shapes.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveLicenceType(FormCollection collection)
        {
            {
                // With no AccountID in the session nothing is read or written; the caller gets
                // success=false.
                if (Session["AccountID"] != null)
                {
                    try
                    {
                        var accountId = Convert.ToString(Session["AccountID"]);
                        LookupValuesManager lookManager = new LookupValuesManager();

                        // FormCollection returns null for a missing key, so a form without either
                        // field makes Trim throw. The catch block below then turns that into
                        // "Internal Server Error.".
                        string newLicenceType = collection["NewLicenceType"].Trim();
                        string oldLicenceType = collection["OldLicenceType"].Trim();

                        // The manager's existence check runs first, and a true result skips all
                        // local checks and goes straight to the "Exist" reply at the end.
                        var licenceExist = lookManager.CheckLicenceTypeExist(accountId, oldLicenceType, newLicenceType);

                        if (licenceExist == false)
                        {
                            var olicnceType = lookManager.GetLicenceTypes(accountId);
                            if (olicnceType != null)
                            {
                                // Narrows the tenant's list to entries whose name equals the new
                                // name ignoring case, e.g. new "software" keeps an existing
                                // "Software". Both branches below work only on this narrowed list.
                                olicnceType = olicnceType.Where(s => s.TypeName.ToLower().Equals(newLicenceType.ToLower())).ToList();
                                // An empty old name means the request is a create, not a rename.
                                if (String.IsNullOrEmpty(oldLicenceType))
                                {
                                    // Zero case-insensitive matches means the name is free; any
                                    // match returns the "Exist" reply without adding.
                                    if (olicnceType.Count() == 0)
                                    {
                                        // The session user name is unescaped twice, first by
                                        // Uri.UnescapeDataString and then by
                                        // HttpUtility.UrlDecode. For example, "A%2520B" becomes
                                        // "A%20B" and then "A B"; UrlDecode also turns '+' into a
                                        // space.
                                        lookManager.AddLicenceType(accountId, newLicenceType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                        // The activity record is written only after AddLicenceType
                                        // returns, so a failed add leaves no activity entry.
                                        UserActivityEntity activityEntity = new UserActivityEntity();
                                        activityEntity.ActionType = "Create";
                                        activityEntity.Activity = "Create Licence Type: " + newLicenceType;
                                        activityEntity.Object = "Licence Type";
                                        activityEntity.ObjectID = newLicenceType;
                                        activityEntity.ParentObject = "Settings";
                                        activityEntity.ParentObjectID = "";
                                        activityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), activityEntity);
                                    }
                                    else
                                    {
                                        return Json(new { success = false, responseText = "'" + newLicenceType + "' Licence Type Exist" });
                                    }
                                }
                                else
                                {
                                    // Looks for a match that equals the new name but not the old
                                    // one, which lets a case-only rename pass. For old "Trial" and
                                    // new "TRIAL", the match "trial" equals the old name, so it is
                                    // excluded and the update proceeds. For old "Trial" and new
                                    // "Full" with "Full" already present, a match is found and the
                                    // update is refused.
                                    var updatedLicenceType = olicnceType.FirstOrDefault(a => a.TypeName.ToLower() == newLicenceType.ToLower() && a.TypeName.ToLower() != oldLicenceType.ToLower());
                                    if (updatedLicenceType == null)
                                    {
                                        // The stored rename happens before the message and
                                        // activity steps. An exception in those later steps still
                                        // leaves the rename saved, but the client then gets the
                                        // error reply.
                                        lookManager.UpdateLicenceType(accountId, oldLicenceType, newLicenceType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                                        string message = "";
                                        // Builds the XML by string concatenation.
                                        // SecurityElement.Escape replaces <, >, &, quotes and
                                        // apostrophes in both names; accountId is inserted as is.
                                        message += "<Message>";
                                        message += "<TenantID>" + accountId + "</TenantID>";
                                        message += "<NewLicenceType>" + System.Security.SecurityElement.Escape(newLicenceType) + "</NewLicenceType>";
                                        message += "<OldLicenceType>" + System.Security.SecurityElement.Escape(oldLicenceType) + "</OldLicenceType>";
                                        message += "<RelationalData>LicenceType</RelationalData>";
                                        message += "<Operation>Update</Operation>";
                                        message += "</Message>";
                                        // The message carries both the old and new names under
                                        // RelationalData LicenceType with Operation Update.
                                        new General.General().AddMessage(message);

                                        UserActivityEntity activityEntity = new UserActivityEntity();
                                        activityEntity.ActionType = "Update";
                                        activityEntity.Activity = "Edit Licence Type: " + newLicenceType;
                                        activityEntity.Object = "Licence Type";
                                        activityEntity.ObjectID = newLicenceType;
                                        activityEntity.ParentObject = "Settings";
                                        activityEntity.ParentObjectID = "";
                                        activityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), activityEntity);
                                    }
                                    else
                                    {
                                        return Json(new { success = false, responseText = "'" + newLicenceType + "' Licence Type Exist" });
                                    }
                                }
                            }
                            else
                            {
                                // When GetLicenceTypes returns null, no local duplicate filtering
                                // is possible. The type is added relying only on
                                // CheckLicenceTypeExist, and OldLicenceType is not consulted, so a
                                // rename request also ends up as an add here.
                                lookManager.AddLicenceType(accountId, newLicenceType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                UserActivityEntity activityEntity = new UserActivityEntity();
                                activityEntity.ActionType = "Create";
                                activityEntity.Activity = "Create Licence Type: " + newLicenceType;
                                activityEntity.Object = "Licence Type";
                                activityEntity.ObjectID = newLicenceType;
                                activityEntity.ParentObject = "Settings";
                                activityEntity.ParentObjectID = "";
                                activityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), activityEntity);
                            }

                            // Reached by every add or update path that did not return early with
                            // "Exist".
                            return Json(new { success = true, responseText = "Saved" });
                        }
                        else
                        {
                            return Json(new { success = false, responseText = "'" + newLicenceType + "' Licence Type Exist" });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure is logged as Critical under the SQLDatabase module with no
                        // extra parameters, and the client receives only a fixed text.
                        eContracts365ErrorLog log = new eContracts365ErrorLog();
                        log.LogError(ex, "SettingsController : SaveLicenceType",
                            Convert.ToString(Session["AccountID"]),
                            LogPriority.Critical.ToString(), ModuleType.SQLDatabase.ToString(),
                            LogType.Exception.ToString(),
                            new string[0]);
                        return Json("Internal Server Error.");
                    }
                }
                else
                {
                    return Json(new { success = false, responseText = "Account ID Not Available" });
                }
            }
        }

        /// <summary>
        /// Deletes one licence type by name, then posts a Delete message and records a user
        /// activity, in that order.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteLicenceType(string licenceType)
        {
            {
                if (Session["AccountID"] != null)
                {
                    try
                    {
                        var accountId = Convert.ToString(Session["AccountID"]);
                        LookupValuesManager manager = new LookupValuesManager();
                        // If DeleteLicenceType throws, neither the message nor the activity is
                        // produced, because both come after it inside the same try.
                        manager.DeleteLicenceType(accountId, licenceType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                        string message = "";
                        message += "<Message>";
                        message += "<TenantID>" + accountId + "</TenantID>";
                        // Unlike the update message, this one carries a single LicenceType element
                        // holding the escaped name.
                        message += "<LicenceType>" + System.Security.SecurityElement.Escape(licenceType) + "</LicenceType>";
                        message += "<RelationalData>LicenceType</RelationalData>";
                        message += "<Operation>Delete</Operation>";
                        message += "</Message>";
                        new General.General().AddMessage(message);

                        UserActivityEntity activityEntity = new UserActivityEntity();
                        activityEntity.ActionType = "Delete";
                        activityEntity.Activity = "Delete Licence Type:" + licenceType;
                        activityEntity.Object = "Licence Type";
                        activityEntity.ObjectID = licenceType;
                        activityEntity.ParentObject = "Settings";
                        activityEntity.ParentObjectID = "";
                        activityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), activityEntity);

                        // The success reply allows GET even though the action itself accepts only
                        // DELETE.
                        return Json("Deleted", JsonRequestBehavior.AllowGet);
                    }
                    catch (Exception ex)
                    {
                        eContracts365ErrorLog log = new eContracts365ErrorLog();
                        // The licence type name is passed as the log's parameter array so the
                        // failing value is recorded.
                        log.LogError(ex,
                            "SettingsController : DeleteLicenceType",
                            Convert.ToString(Session["AccountID"]),
                            LogPriority.Critical.ToString(), ModuleType.SQLDatabase.ToString(),
                            LogType.Exception.ToString(),
                            new[] { licenceType });
                        return Json("Internal Server Error.");
                    }
                }
                else
                {
                    // With no AccountID the reply is "Not Found", and no delete is attempted.
                    return Json("Not Found", JsonRequestBehavior.DenyGet);
                }
            }
        }

        /// <summary>
        /// Like the other parameterless page actions here, only returns the view of the same name
        /// with no model or ViewBag data.
        /// </summary>
        public ActionResult MetricsSettings()
        {
            return View();
        }

        public ActionResult GlobalFieldConfiguration()
        {
            return View();
        }

        public ActionResult GlobalFieldConfigurations()
        {
            return View();
        }

        public ActionResult ErrorLogsHistory()
        {
            return View();
        }
        public ActionResult PastErrorLogsHistory()
        {
            return View();
        }

        public ActionResult PastErrorLogsFileDetails()
        {
            return View();
        }

        public ActionResult Clause()
        {
            return View();
        }

        public ActionResult ClauseDB()
        {
            return View();
        }

        public ActionResult SearchClause()
        {
            return View();
        }

        /// <summary>
        /// Resolves the tenant from the SPHostUrl query value, stores account and SharePoint user
        /// details in the session, and sets ViewBag.IsEnable to "no", which nothing below changes.
        /// Returns nothing; callers read the results from the session.
        /// </summary>
        public void GetCurrentUser()
        {
            ViewBag.IsEnable = "no";

            string sphostURL = "";
            // A missing SPHostUrl leaves an empty string, which is still passed to
            // GetAccountByHostURL.
            if (HttpContext.Request.QueryString["SPHostUrl"] != null)
            {
                sphostURL = Convert.ToString(HttpContext.Request.QueryString["SPHostUrl"]);
            }

            AccountManager.AccountManager manager = new AccountManager.AccountManager();
            AccountsEntity account = new AccountsEntity();
            // When no account matches, the method ends without touching the session.
            account = manager.GetAccountByHostURL(sphostURL);

            if (account != null)
            {
                // The account's PartitionKey is what the rest of the controller reads back as
                // AccountID.
                HttpContext.Session["AccountID"] = account.PartitionKey;
                HttpContext.Session["SPHostUrl"] = account.HostURL;
                HttpContext.Session["APIKey"] = account.ApiKey;

                string clientID = account.ClientID;
                string clientsecret = account.ClientSecret;

                // These are static TokenHelper members, so the client id and secret set here apply
                // to every later TokenHelper call in the process, not only to this request.
                TokenHelper.ClientId = clientID;
                TokenHelper.ClientSecret = clientsecret;

                // Built outside the try block, so an empty or malformed SPHostUrl makes the Uri
                // constructor throw out of the method uncaught.
                var hostUrl = new Uri(sphostURL);

                string accessToken = "";
                try
                {
                    // First source of the access token is the SharePoint context's user token for
                    // the host; it may be replaced below.
                    var spContext = SharePointContextProvider.Current.GetSharePointContext(HttpContext);
                    if (spContext != null)
                    {
                        accessToken = spContext.UserAccessTokenForSPHost;
                    }

                    // When the request also carries a context token, the token obtained from it at
                    // the end of this block overwrites the one taken from spContext.
                    var contextTokenString = TokenHelper.GetContextTokenFromRequest(Request);
                    if (contextTokenString != null)
                    {
                        // The authority of this web application's own URL is used as the expected
                        // audience when validating the context token.
                        var spHostUrl = Request.Url;
                        SharePointContextToken contextToken = null;

                        contextToken = TokenHelper.ReadAndValidateContextToken(contextTokenString, spHostUrl.Authority);
                        try
                        {
                            // A failure to get a refresh token is logged and ignored, so the
                            // access token is still requested afterwards.
                            var refreshToken = TokenHelper.GetRefreshToken(sphostURL, contextTokenString, spHostUrl.Authority);
                            HttpContext.Session["RefreshToken"] = refreshToken;
                        }
                        catch (Exception ex)
                        {
                            eContracts365ErrorLog log = new eContracts365ErrorLog();
                            log.LogError(ex, "SettingsController : GetCurrentUser", Session["AccountID"].ToString(),
                                LogPriority.Critical.ToString(), ModuleType.SQLDatabase.ToString(),
                                LogType.Exception.ToString(), new string[0]);
                        }

                        // Exchanges the validated context token for an app access token against
                        // the SharePoint host authority.
                        accessToken = TokenHelper.GetAccessToken(contextToken, hostUrl.Authority).AccessToken;
                    }

                    // SharePoint is called only when one of the two sources produced a token;
                    // otherwise only the account session keys are set.
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        var clientContext = TokenHelper.GetClientContextWithAccessToken(hostUrl.ToString(), accessToken);
                        Web web = clientContext.Web;

                        // Two ExecuteQuery round trips: one loads the web, the second loads its
                        // CurrentUser.
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();

                        clientContext.Load(web.CurrentUser);
                        clientContext.ExecuteQuery();

                        HttpContext.Session["CurrentUserId"] = clientContext.Web.CurrentUser.Id;
                        HttpContext.Session["CurrentUserLoginName"] = clientContext.Web.CurrentUser.LoginName;
                        // Keeps the last '|'-separated segment of the claims login name; for
                        // "a|b|c" this stores "c". The same segment is used for the user lookup
                        // below.
                        HttpContext.Session["OEmail"] = clientContext.Web.CurrentUser.LoginName.Split('|').Last();
                        HttpContext.Session["UserName"] = clientContext.Web.CurrentUser.Title;
                        // UserTitle is the text before the first space of the display title, e.g.
                        // "First Last" gives "First".
                        HttpContext.Session["UserTitle"] = clientContext.Web.CurrentUser.Title.Split(' ').First();

                        // The configured httpRuntime values are not read; when the section is an
                        // HttpRuntimeSection, the fixed string "100000" is stored.
                        if (ConfigurationManager.GetSection("system.web/httpRuntime") is HttpRuntimeSection)
                        {
                            HttpContext.Session["MaxRequestLength"] = "100000";
                        }

                        // UserID is set only when the tenant has a user record matching the login
                        // segment; otherwise the key keeps any earlier value.
                        var user = manager.GetUserDetails(account.PartitionKey, "", clientContext.Web.CurrentUser.LoginName.Split('|').Last(), "");

                        if (user != null)
                        {
                            HttpContext.Session["UserID"] = user.RowKey;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure after the account was found is logged; the session keys set
                    // before the failure stay in place.
                    eContracts365ErrorLog log = new eContracts365ErrorLog();
                    log.LogError(ex, "SettingsController : GetCurrentUser", Session["AccountID"].ToString(),
                        LogPriority.Critical.ToString(), ModuleType.SQLDatabase.ToString(),
                        LogType.Exception.ToString(), new string[0]);
                }
            }
        }

        /// <summary>
        /// Reports whether any contract still uses the given contract type, returning a message
        /// string. Nothing is deleted here.
        /// </summary>
        [HttpGet]
        public ActionResult GetContractByContractType(string contractTypeID)
        {
            eContracts365ErrorLog log = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                var responseMessage = "";
                try
                {
                    var accountID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    // The type is looked up by ID, but contracts are matched by the type's name.
                    // An unknown ID leaves responseMessage empty, and the reply is an empty
                    // string.
                    ContractTypesEntity contractType = lookupValuesManager.GetContractTypeDetails(accountID, contractTypeID);
                    if (contractType != null)
                    {
                        ContractManager.ContractManager contractManager = new ContractManager.ContractManager();
                        IEnumerable<ContractsEntity> contracts = contractManager.GetContractsListByContractTypeName(accountID, contractType.ContractType);

                        // Count() enumerates the whole result just to test for zero.
                        if (contracts.Count() == 0)
                        {
                            responseMessage = "No Contract Exit.";
                        }
                        else
                        {
                            responseMessage = "Contract Type cannot be deleted. Related contract exists.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log == null)
                    {
                        log = new eContracts365ErrorLog();
                    }
                    log.LogError(ex,
                        "SettingsController : GetContractByContractType",
                        Session["AccountID"].ToString(),
                        LogPriority.Critical.ToString(),
                        ModuleType.Contract.ToString(),
                        LogType.Exception.ToString(),
                        new string[0]);
                    // On error the exception message itself is sent back to the client.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                return Json(responseMessage, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Account ID Not Available", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Although marked HttpDelete, this only reads: no record is removed. It returns one of two
        /// messages depending on whether any request still uses the type.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult GetRequestByRequestType(string requestTypeID)
        {
            eContracts365ErrorLog log = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            { 
                var responseMessage = "";
                try
                {
                    var accountID = Convert.ToString(Session["AccountID"]);
                    RequestManager.RequestManager requestManager = new RequestManager.RequestManager();
                    // As with contract types, the lookup is by ID and the usage check is by the
                    // type's name; an unknown ID yields an empty string.
                    RequestTypesEntity requestType = requestManager.GetRequestTypeDetails(accountID, requestTypeID);
                    if (requestType != null)
                    {
                        IEnumerable<RequestEntity> requests = requestManager.GetRequestsByRequestType(accountID, requestType.RequestType);

                        if (requests.Count() == 0)
                        {
                            responseMessage = "Request Type Deleted";
                        }
                        else
                        {
                            responseMessage = "Request Type cannot be deleted. Related request exists.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (log == null)
                    {
                        log = new eContracts365ErrorLog();
                    }
                    log.LogError(ex, "SettingsController : GetRequestByeRequestType", Session["AccountID"].ToString(),
                        LogPriority.Critical.ToString(), ModuleType.Request.ToString(),
                        LogType.Exception.ToString(), new[] { requestTypeID });
                    // The error reply denies GET, while the success reply below allows it.
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
                return Json(responseMessage, JsonRequestBehavior.AllowGet);
            }
            else
            {
                // Without a JsonRequestBehavior argument this reply uses the MVC default, which
                // denies GET.
                return Json("Account ID Not Available");
            }
        }

        //Milestone types
        [HttpGet]
        public ActionResult GetMilestonetypes()
        {
            // Returns the tenant's milestone types as a JSON array, or the exception message as a
            // JSON string on failure.
            if (Session["AccountID"] != null)
            {
                try
                {
                    var accountID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    List<LookupType> milestonetypes = lookupValuesManager.GetMilestoneTypes(accountID);
                    return Json(milestonetypes, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog log = new eContracts365ErrorLog();
                    log.LogError(ex, "SettingsController : GetMilestonetypes", Session["AccountID"].ToString(),
                        LogPriority.Critical.ToString(), ModuleType.Milestone.ToString(),
                        LogType.Exception.ToString(), new string[0]);
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Puts the tenant's counterparty types in ViewBag.CounterpartyTypes for the view. The view
        /// is returned even without a session or after an error, in which case that ViewBag entry
        /// is never set.
        /// </summary>
        [FeatureActionFilters]
        public ActionResult CounterpartyTypes()
        {
            if (Session["AccountID"] != null)
            {
                LookupValuesManager lookManager = new LookupValuesManager();
                try
                {
                    var counterparties = lookManager.GetCounterpartyTypes(Convert.ToString(Session["AccountID"]));
                    ViewBag.CounterpartyTypes = counterparties;
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog log = new eContracts365ErrorLog();
                    log.LogError(ex, "SettingsController : CounterpartyTypes", Session["AccountID"].ToString(),
                        LogPriority.Critical.ToString(), ModuleType.Counterparty.ToString(),
                        LogType.Exception.ToString(), new string[0]);
                }
            }
            return View();
        }

        [FeatureActionFilters]
        public ActionResult CounterpartySettings()
        {
            return View();
        }

        public ActionResult WorkflowAlertSettings()
        {
            return View();
        }

        public ActionResult DefaultReminderSetup()
        {
            return View();
        }

        public ActionResult RequestAssignment()
        {
            return View();
        }

        /// <summary>
        /// The lookupname parameter is accepted but not used; only the view is returned.
        /// </summary>
        public ActionResult StandardLookupValues(string lookupname)
        {
            return View();
        }

        /// <summary>
        /// Maps a lookup's display name to its data source and returns the entries whose names
        /// contain searchKeyword.
        /// </summary>
        [HttpGet]
        public ActionResult SearchStandardLookupValues(string lookupname,string searchKeyword)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lookManager = new LookupValuesManager();
                    List<LookupType> lookupValues = null;
                    // Four display names map to GetStandardLookupValues keys and the rest to
                    // dedicated getters. A name matching no case leaves lookupValues null, so the
                    // reply is success=true with responseText "null".
                    switch (lookupname)
                    {
                        case "Area of Modification / Deviation":
                            lookupValues = lookManager.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "AreasofModification");
                            break;
                        case "Send Notices for":
                            lookupValues = lookManager.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "SendNoticesfor");
                            break;
                        case "Procurement Category":
                            lookupValues = lookManager.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "ProcurementCategory");
                            break;
                        case "Remedies / Damages":
                            lookupValues = lookManager.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "RemediesorDamages");
                            break;
                        case "Milestone Types":
                            lookupValues = lookManager.GetMilestoneTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Obligation Types":
                            lookupValues = lookManager.GetObligationTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Amendment Types":
                            lookupValues = lookManager.GetAmendmentTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Counterparty Types":
                            lookupValues = lookManager.GetCounterpartyTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Contract Pricing Types":
                            lookupValues = lookManager.GetContractPricingTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Billing Frequency":
                            lookupValues = lookManager.GetBillingFrequency(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Payment Types":
                            lookupValues = lookManager.GetPaymentTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Unit Types":
                            lookupValues = lookManager.GetUnitTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Licence Types":
                            lookupValues = lookManager.GetLicenceTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Clause Category":
                            lookupValues = lookManager.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "ClauseCategory");
                            break;
                    }
                    if (lookupValues != null)
                    {
                        // Case-insensitive substring match, e.g. "pay" keeps "Payment Types". A
                        // null searchKeyword or a null TypeName throws here and ends in the catch
                        // block.
                        lookupValues = lookupValues.Where(x=>x.TypeName.ToLower().Contains(searchKeyword.ToLower())).Select(x=>x).ToList();
                    }

                    // responseText is itself a JSON string inside the JSON reply, so the client
                    // must parse it a second time.
                    return Json(new { success = true, responseText = JsonConvert.SerializeObject(lookupValues) }, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog log = new eContracts365ErrorLog();
                    log.LogError(ex, "SettingsController : SearchStandardLookupValues", Session["AccountID"].ToString(),
                        LogPriority.Critical.ToString(), ModuleType.Settings.ToString(),
                        LogType.Exception.ToString(), new string[0]);

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(new { success = false, responseText = "Account ID not available" }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Lists the tenant's recycle-bin contracts whose titles contain searchKeyword, ignoring
        /// case.
        /// </summary>
        [HttpGet]
        public ActionResult SearchForRecycleBin(string searchKeyword)
        {
            IEnumerable<ContractsEntity> contractList = null;
            if (Session["AccountID"] != null)
            {
                try
                {
                    // The whole recycle bin is fetched, with empty strings for the two extra
                    // arguments, and filtering happens in memory afterwards.
                    contractList = new ContractManager.ContractManager().GetContractsInRecycleBin(Convert.ToString(Session["AccountID"]), "", "");
                    // A contract with a null ContractTitle or a null searchKeyword throws here,
                    // which sends the exception message back instead of a list.
                    contractList = contractList.Where(x => x.ContractTitle.ToLower().Contains(searchKeyword.ToLower())).Select(x => x).ToList();

                    // The list is serialized to a string first, so the reply is a JSON-encoded
                    // string that the client must parse again.
                    return Json(JsonConvert.SerializeObject(contractList), JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog log = new eContracts365ErrorLog();
                    log.LogError(ex, "SettingsController : SearchForRecycleBin", Session["AccountID"].ToString(),
                        LogPriority.Critical.ToString(), ModuleType.Settings.ToString(),
                        LogType.Exception.ToString(), new string[0]);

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
