/*
 * Serves JSON endpoints for the settings page, each scoped to the account ID held in
 * Session["AccountID"]. The search actions fetch a whole list from a request or lookup manager,
 * filter it in memory with a case-insensitive substring match, and serialize the result with
 * Newtonsoft before handing it to MVC's Json, so the client receives JSON text inside a JSON
 * string. The field-validate actions report whether a contract type, contract field or request
 * field is still in use by returning one of two fixed messages. GetStandardLookupValues maps a
 * display name to a lookup list, and DeleteStandardLookupvalue deletes one value, then passes an
 * XML message to AddMessage, then records a user activity, in that order. Every action returns a
 * fixed reply when the session has no account ID, and on an exception it logs through
 * eContracts365ErrorLog and returns the exception message.
 */
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using System.Data;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {


        /// <summary>
        /// Searches for requests in the recycle bin
        /// </summary>
        /// <param name="searchKeyword">The search keyword</param>
        /// <returns>Search Requests In JSON format</returns>

        [HttpGet]
        public ActionResult SearchForRequestRecycleBin(string searchKeyword)
        {
            // Without an account ID in session there is no account to scope the lookup to, so the
            // action replies "Not Found" instead of searching.
            if (Session["AccountID"] != null)
            {
                try
                {
                    // Fetches every recycle-bin request for the account; the keyword is not passed
                    // down, so all filtering happens in memory on the next line.
                    IEnumerable<RequestEntity> requests = new RequestManager.RequestManager().GetRequestsInRecyclebin(Convert.ToString(Session["AccountID"]));
                    // Lowers both sides, so keyword "lease" matches the title "Office Lease
                    // Renewal". An empty keyword matches every request because Contains("") is
                    // true. A null keyword or a null title throws here, which ends in the catch
                    // below. Select(x => x) returns each item unchanged.
                    requests = requests.Where(x => x.RequestTitle.ToLower().Contains(searchKeyword.ToLower())).Select(x => x).ToList();
                    // The list is first serialized to JSON text, and Json then encodes that text
                    // again as a string, so the client must parse the reply twice to get the
                    // array. AllowGet is needed for MVC to return JSON to a GET request.
                    return Json(Newtonsoft.Json.JsonConvert.SerializeObject(requests), JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    // Session["AccountID"] passed the outer null check in this request, so
                    // ToString is called on a non-null value here.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SearchForRequestRecycleBin", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.DBLog.ToString());
                    // Success and failure bodies are both JSON strings, so the client tells them
                    // apart only by whether the inner text parses as an array.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // "Not Found" means there is no account in session. A search with no matches
                // returns the serialized empty list "[]" instead.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Searches for request types
        /// </summary>
        /// <param name="searchKeyword">The search keyword</param>
        /// <returns>Search Request Types In JSON format</returns>
        [HttpGet]
        public ActionResult SearchRequestTypes(string searchKeyword)
        {
            // Same session check and reply as the recycle-bin search.
            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<RequestTypesEntity> requests = null;
                    // Loads every request type for the account before filtering.
                    requests = new RequestManager.RequestManager().GetRequestTypesAll(Convert.ToString(Session["AccountID"]));
                    // Matches on the RequestType text, case-insensitively, so "pur" finds
                    // "Purchase Order".
                    requests = requests.Where(x => x.RequestType.ToLower().Contains(searchKeyword.ToLower())).Select(x => x).ToList();
                    // Double encoded in the same way as the recycle-bin search, so the client
                    // parses twice.
                    return Json(Newtonsoft.Json.JsonConvert.SerializeObject(requests), JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SearchRequestTypes", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.DBLog.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Searches the document types.
        /// </summary>
        /// <param name="searchKeyword">The search keyword.</param>
        /// <returns>Search Document Types In JSON format</returns>
        [HttpGet]
        public ActionResult SearchDocumentTypes(string searchKeyword)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    List<LookupType> oLookupTypeList = null;
                    // Document types come from the lookup manager as LookupType items and are
                    // matched on TypeName.
                    oLookupTypeList = new General.LookupValuesManager().GetDocumentTypes(Convert.ToString(Session["AccountID"]));
                    // Case-insensitive substring match; an empty keyword keeps the whole list.
                    oLookupTypeList = oLookupTypeList.Where(x => x.TypeName.ToLower().Contains(searchKeyword.ToLower())).Select(x => x).ToList();
                    return Json(Newtonsoft.Json.JsonConvert.SerializeObject(oLookupTypeList), JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    // Logged under ModuleType.ContractManager, while the two request searches
                    // above log under RequestManager.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SearchDocumentTypes", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.ContractManager.ToString(), LogType.DBLog.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Searches the legal entities.
        /// </summary>
        /// <param name="searchKeyword">The search keyword.</param>
        /// <returns>Search Legal Entities In JSON format</returns>

        [HttpGet]
        public ActionResult SearchLegalEntities(string searchKeyword)
        {
            // From here on, three searches use a Status wrapper instead of a bare string, both on
            // success and when the account is missing.
            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<LegalEntity> legalEntities = null;
                    // Loads all legal entities for the account; matching is on LegalEntityName.
                    legalEntities = new General.LookupValuesManager().GetLegalEntities(Convert.ToString(Session["AccountID"]));
                    legalEntities = legalEntities.Where(x => x.LegalEntityName.ToLower().Contains(searchKeyword.ToLower())).Select(x => x).ToList();
                    // The serialized list sits in the LegalEntity property next to Status = true,
                    // so the client reads that property and parses it as JSON.
                    return Json(new { Status = true, LegalEntity = Newtonsoft.Json.JsonConvert.SerializeObject(legalEntities) }, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SearchLegalEntities", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.LegalEntity.ToString(), LogType.DBLog.ToString());
                    // The error reply is a plain string without the Status field, unlike the
                    // success and no-account replies of this action.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // The no-account reply keeps the wrapper shape, with Status = false and the reason
                // in ErrorMessage.
                return Json(new { Status = false, ErrorMessage = "Account ID not available" }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Searches the Contract values
        /// </summary>
        /// <param name="searchKeyword">The search keyword.</param>
        /// <returns>Search Contract values In JSON format</returns>

        [HttpGet]
        public ActionResult SearchContractValues(string searchKeyword)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<CurrenciesEntity> objCurrencies = null;
                    // Currencies are the data searched here; matching is on the Currency text.
                    objCurrencies = new General.LookupValuesManager().GetCurrencies(Convert.ToString(Session["AccountID"]));
                    // Because both sides are lowered, "us" matches "USD".
                    objCurrencies = objCurrencies.Where(x => x.Currency.ToLower().Contains(searchKeyword.ToLower())).Select(x => x).ToList();

                    // The list is returned in the ContractValueCurrency property, serialized as
                    // JSON text.
                    return Json(new { Status = true, ContractValueCurrency = Newtonsoft.Json.JsonConvert.SerializeObject(objCurrencies) }, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    // Logged under ModuleType.LegalEntity.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SearchContractValues", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.LegalEntity.ToString(), LogType.DBLog.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(new { Status = false, ErrorMessage = "Account ID not available" }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Gets Search ContractTypes In Settings.
        /// </summary>
        /// <param name="searchKeyword">The search keyword.</param>
        /// <returns>Search ContractTypes In JSON format</returns>
        [HttpGet]
        public ActionResult SearchContractTypes(string searchKeyword)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<ContractTypesEntity> lsContractTypes = null;
                    // Loads every contract type for the account before filtering on ContractType.
                    lsContractTypes = new General.LookupValuesManager().GetContractTypesAll(Convert.ToString(Session["AccountID"]));
                    lsContractTypes = lsContractTypes.Where(x => x.ContractType.ToLower().Contains(searchKeyword.ToLower())).Select(x => x).ToList();

                    // The list is returned in the ContractTypes property, serialized as JSON text,
                    // with Status = true.
                    return Json(new { Status = true, ContractTypes = Newtonsoft.Json.JsonConvert.SerializeObject(lsContractTypes) }, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SearchContractTypes", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.ContractTypes.ToString(), LogType.DBLog.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // Same wrapper shape as the other Status-based searches when the account ID is
                // missing.
                return Json(new { Status = false, ErrorMessage = "Account ID not available" }, JsonRequestBehavior.AllowGet);
            }
        }



        /// <summary>
        /// Searches for Labels in Settings
        /// </summary>
        /// <param name="searchKeyword">The search keyword.</param>
        /// <returns>Search Labels In JSON format</returns>
        [HttpGet]
        public ActionResult SearchLabels(string searchKeyword)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<LabelEntity> labels = null;
                    // Loads every label for the account; this search is the only one that checks
                    // two fields.
                    labels = new General.LookupValuesManager().GetLabelAll(Convert.ToString(Session["AccountID"]));
                    // A label is kept if either its category or its title contains the keyword, so
                    // "fin" keeps a label in category "Finance" even when its title lacks "fin".
                    // The category is tested first, and the title is tested only when the category
                    // does not match.
                    labels = labels.Where(x => x.LabelCategory.ToLower().Contains(searchKeyword.ToLower()) || x.LabelTitle.ToLower().Contains(searchKeyword.ToLower())).Select(x => x).ToList();

                    // Bare double-encoded string, like the request and document-type searches,
                    // with no Status wrapper.
                    return Json(Newtonsoft.Json.JsonConvert.SerializeObject(labels), JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SearchLabels", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.LegalEntity.ToString(), LogType.DBLog.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Searches for Custom lookup values in Settings
        /// </summary>
        /// <param name="searchKeyword">The search keyword.</param>
        /// <returns>Search Custom values In JSON format</returns>
        [HttpGet]
        public ActionResult SearchCustomLookupValues(string searchKeyword, string lookupname)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    List<LookupType> lstCustomLookup = null;
                    // lookupname chooses which custom lookup list the manager returns. It is
                    // passed through unchanged, and only searchKeyword is used to filter.
                    lstCustomLookup = new General.LookupValuesManager().GetCustomLookupNew(Convert.ToString(Session["AccountID"]), lookupname);
                    // Matched on TypeName, case-insensitively; an empty keyword keeps every value
                    // of that lookup.
                    lstCustomLookup = lstCustomLookup.Where(x => x.TypeName.ToLower().Contains(searchKeyword.ToLower())).Select(x => x).ToList();

                    return Json(Newtonsoft.Json.JsonConvert.SerializeObject(lstCustomLookup), JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SearchCustomLookupValues", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.LegalEntity.ToString(), LogType.DBLog.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Gets the contract by contract type for field validate.
        /// </summary>
        /// <param name="contractTypeID">The contract type identifier.</param>
        [HttpGet]
        public ActionResult GetContractByContractTypeForFieldValidate(string contractTypeID)
        {
            // The logger is created before the session check, so it exists even on the no-account
            // path.
            eContracts365ErrorLog oLog = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                string returnval = "";
                try
                {
                    General.LookupValuesManager oLookup = new General.LookupValuesManager();

                    // The ID is first resolved to the type's details, because contracts are then
                    // looked up by the type's name rather than by its ID.
                    ContractTypesEntity objCntType = oLookup.GetContractTypeDetails(Convert.ToString(Session["AccountID"]), contractTypeID);
                    // When no type is found, returnval stays empty and the action returns an empty
                    // string, which is neither of the two messages below.
                    if (objCntType != null)
                    {
                        ContractManager.ContractManager objCntManager = new ContractManager.ContractManager();
                        // Lists the account's contracts whose contract type has this name; any
                        // contract at all blocks deletion.
                        var lstcontract = objCntManager.GetContractsByContractTypeName(Convert.ToString(Session["AccountID"]), objCntType.ContractType);
                        // The caller learns the outcome only from the returned text, so changing
                        // either message changes what the caller receives.
                        if (lstcontract.Count() == 0)
                        {
                            returnval = "No Contract Exit.";
                        }
                        else
                        {
                            returnval = "Contract Type cannot be deleted. Related contract exists.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (oLog == null)
                        oLog = new eContracts365ErrorLog();

                    oLog.LogError(ex, "SettingsController : GetContractByContractTypeForFieldValidate", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.ContractTypes.ToString(), LogType.DBLog.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                // Reached only when the try block completes; the reply is one of the two messages
                // or the empty string.
                return Json(returnval, JsonRequestBehavior.AllowGet);
            }
            else
            {
                // The no-account reply here differs in wording from the search actions' "Not
                // Found".
                return Json("Account ID Not Available", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Gets the contract type all by field name.
        /// </summary>
        /// <param name="contractFieldName">Name of the contract field.</param>
        [HttpGet]
        public ActionResult GetContractTypesAllByFieldName(string contractFieldName)
        {
            eContracts365ErrorLog oLog = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                string returnval = "";
                try
                {
                    General.LookupValuesManager oLookup = new General.LookupValuesManager();

                    // Finds the contract types that use this contract field name; one or more of
                    // them means the field is still in use.
                    var lsContractTypes = oLookup.GetContractTypesAllByFieldName(Convert.ToString(Session["AccountID"]), contractFieldName);
                    // Zero types gives the "No Contract type Exit." text; any other count gives
                    // the deletion-blocked message.
                    if (lsContractTypes.Count() == 0)
                    {
                        returnval = "No Contract type Exit.";
                    }
                    else
                    {
                        returnval = "Contract Field cannot be deleted. Related contract type exists.";
                    }
                }
                catch (Exception ex)
                {
                    if (oLog == null)
                        oLog = new eContracts365ErrorLog();

                    oLog.LogError(ex, "SettingsController : GetContractTypesAllByFieldName", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.ContractTypes.ToString(), LogType.DBLog.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                // Returned as a bare JSON string, with no Status wrapper.
                return Json(returnval, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Account ID Not Available", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Gets the request type all by field name.
        /// </summary>
        /// <param name="requestfieldname">Name of the request field.</param>
        [HttpGet]
        public ActionResult GetRequestTypesAllByFieldName(string requestfieldname)
        {
            eContracts365ErrorLog oLog = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                string returnval = "";
                try
                {
                    Cyvivik.eContracts365.RequestManager.RequestManager oRequest = new Cyvivik.eContracts365.RequestManager.RequestManager();

                    // Asks the request manager for the request types that use this request field
                    // name.
                    var lsRequestTypes = oRequest.GetRequestTypesAllByFieldName(Convert.ToString(Session["AccountID"]), requestfieldname);
                    if (lsRequestTypes.Count() == 0)
                    {
                        // Uses the same "No Contract type Exit." text as the contract-field check,
                        // so both empty outcomes reach the caller as identical text.
                        returnval = "No Contract type Exit.";
                    }
                    else
                    {
                        // A non-zero count means the field is referenced by at least one request
                        // type.
                        returnval = "Request Field cannot be deleted. Related request type exists.";
                    }
                }
                catch (Exception ex)
                {
                    if (oLog == null)
                        oLog = new eContracts365ErrorLog();

                    oLog.LogError(ex, "SettingsController : GetRequestTypesAllByFieldName", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.ContractTypes.ToString(), LogType.DBLog.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                return Json(returnval, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Account ID Not Available", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        ///  Gets Standard Look up values
        /// </summary>
        /// <param name="lookupname">standard lookup name</param>
        /// <returns>Returns The standard lookup values</returns>
        public ActionResult GetStandardLookupValues(string lookupname)
        {
            // This action has no HTTP verb attribute, so MVC routes any verb to it.
            if (Session["AccountID"] != null)
            {
                try
                {
                    General.LookupValuesManager oLookupManager = new General.LookupValuesManager();
                    List<LookupType> lstLookupValues = null;

                    // Exact, case-sensitive match on the display name. Five names map to a data
                    // key for the generic GetStandardLookupValues, for example "Remedies /
                    // Damages" goes to "RemediesorDamages", and the other nine call a dedicated
                    // getter.
                    switch (lookupname)
                    {
                        case "Area of Modification / Deviation":
                            lstLookupValues = oLookupManager.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "AreasofModification");
                            break;
                        case "Send Notices for":
                            lstLookupValues = oLookupManager.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "SendNoticesfor");
                            break;
                        case "Procurement Category":
                            lstLookupValues = oLookupManager.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "ProcurementCategory");
                            break;
                        case "Remedies / Damages":
                            lstLookupValues = oLookupManager.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "RemediesorDamages");
                            break;
                        case "Milestone Types":
                            // From here to "Licence Types" each case uses its own manager method
                            // with only the account ID, instead of a key string.
                            lstLookupValues = oLookupManager.GetMilestoneTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Obligation Types":
                            lstLookupValues = oLookupManager.GetObligationTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Amendment Types":
                            lstLookupValues = oLookupManager.GetAmendmentTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Counterparty Types":
                            lstLookupValues = oLookupManager.GetCounterpartyTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Contract Pricing Types":
                            lstLookupValues = oLookupManager.GetContractPricingTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Billing Frequency":
                            lstLookupValues = oLookupManager.GetBillingFrequency(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Payment Types":
                            lstLookupValues = oLookupManager.GetPaymentTypes(Convert.ToString(Session["AccountID"]));
                            break;

                        case "Unit Types":
                            lstLookupValues = oLookupManager.GetUnitTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Licence Types":
                            lstLookupValues = oLookupManager.GetLicenceTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "Clause Category":
                            // "Clause Category" returns to the generic method, using the key
                            // "ClauseCategory".
                            lstLookupValues = oLookupManager.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "ClauseCategory");
                            break;
                    }

                    // A name that matches no case leaves lstLookupValues null. Newtonsoft
                    // serializes that as the text "null", so LookupValues is "null" while Status
                    // is still true.
                    return Json(new { Status = true, LookupValues = Newtonsoft.Json.JsonConvert.SerializeObject(lstLookupValues) }, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : GetStandardLookupValues", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.LegalEntity.ToString(), LogType.DBLog.ToString());
                    // Error replies are bare strings without Status, as in the other wrapped
                    // actions.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // The no-account reply uses the Status = false wrapper, with its own wording.
                return Json(new { Status = false, ErrorMessage = "Account ID Not Found" }, JsonRequestBehavior.AllowGet);
            }

        }

        /// <summary>
        /// Deletes the Standard lookup values
        /// </summary>
        /// <param name="standardlookupvalue">The standardlookupvalue.</param>
        /// <param name="oLookupType">standard lookup type</param>
        /// <returns>Status of the operation</returns>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteStandardLookupvalue(string standardlookupvalue, string oLookupType)
        {
            // Both the delete and the activity record need the account and the user name from
            // session.
            if (Session["AccountID"] != null)
            {
                try
                {
                    // Read once and reused for the delete call and the TenantID element of the
                    // message.
                    string oAccountID = Convert.ToString(Session["AccountID"]);
                    // Holds the data key for the message; it stays empty unless a case below
                    // matches.
                    string oSubID = string.Empty;
                    General.LookupValuesManager oLookup = new General.LookupValuesManager();
                    // Only the five types that GetStandardLookupValues reads through a key can
                    // match here. For any other name, such as "Milestone Types", nothing is
                    // deleted and oSubID stays empty, yet the message, the activity and the
                    // "Deleted" reply below still happen.
                    switch (oLookupType)
                    {
                        case "Area of Modification / Deviation":
                            // The user name is decoded twice, first by Uri.UnescapeDataString and
                            // then by HttpUtility.UrlDecode, so "a%2540b" becomes "a%40b" and then
                            // "a@b". UrlDecode also turns "+" into a space.
                            oLookup.DeleteStandardLookupValue(oAccountID, standardlookupvalue, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))), "AreasofModification");
                            // The same key passed to the delete is kept for the LookupType element
                            // of the message.
                            oSubID = "AreasofModification";
                            break;
                        case "Send Notices for":
                            oLookup.DeleteStandardLookupValue(oAccountID, standardlookupvalue, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))), "SendNoticesfor");
                            oSubID = "SendNoticesfor";
                            break;
                        case "Procurement Category":
                            oLookup.DeleteStandardLookupValue(oAccountID, standardlookupvalue, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))), "ProcurementCategory");
                            oSubID = "ProcurementCategory";
                            break;
                        case "Remedies / Damages":
                            oLookup.DeleteStandardLookupValue(oAccountID, standardlookupvalue, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))), "RemediesorDamages");
                            oSubID = "RemediesorDamages";
                            break;
                        case "Clause Category":
                            oLookup.DeleteStandardLookupValue(oAccountID, standardlookupvalue, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))), "ClauseCategory");
                            oSubID = "ClauseCategory";
                            break;
                    }
                    // The XML is built by string concatenation. For account "acc1", type
                    // "Procurement Category" and value "IT" the result is
                    // <Message><TenantID>acc1</TenantID><LookupType>ProcurementCategory</LookupType><LookupValue>IT</LookupValue><RelationalData>StandardLookupvalue</RelationalData><Operation>Delete</Operation></Message>.
                    string oMsg = "";
                    oMsg = oMsg + "<Message>";
                    oMsg = oMsg + "<TenantID>" + oAccountID + "</TenantID>";
                    oMsg = oMsg + "<LookupType>" + oSubID + "</LookupType>";
                    // The value is escaped with SecurityElement.Escape so that characters such as
                    // <, >, & and quotes do not break the XML. For example "R&D" is written as
                    // "R&amp;D". The account ID and oSubID are not escaped.
                    oMsg = oMsg + "<LookupValue>" + System.Security.SecurityElement.Escape(standardlookupvalue) + "</LookupValue>";
                    // These two elements are fixed text for every standard lookup delete.
                    oMsg = oMsg + "<RelationalData>StandardLookupvalue</RelationalData>";
                    oMsg = oMsg + "<Operation>Delete</Operation>";
                    oMsg = oMsg + "</Message>";
                    // The message is sent only after the delete call returns. If the delete
                    // throws, control jumps to the catch, and neither the message nor the activity
                    // is produced.
                    new Cyvivik.eContracts365.General.General().AddMessage(oMsg);
                    // The activity record is created after the message is sent, so a failure in
                    // AddMessage leaves the value deleted but not recorded as an activity.
                    TableEntities.UserActivityEntity usrActivity = new TableEntities.UserActivityEntity();
                    usrActivity.ActionType = "Delete";
                    // Combines the display name and the value, for example "Clause Category
                    // Deleted: Indemnity".
                    usrActivity.Activity = oLookupType + " Deleted: " + standardlookupvalue;
                    usrActivity.Object = "Settings " + oLookupType;
                    // ObjectID holds the lookup value text itself, since standard lookup values
                    // are named by their text here.
                    usrActivity.ObjectID = standardlookupvalue;
                    usrActivity.ParentObject = "Settings";
                    // The parent object is the settings area as a whole, so its ID is left empty.
                    usrActivity.ParentObjectID = "";
                    // Decoded in the same two steps as the name passed to the delete call.
                    usrActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    // If recording the activity throws, the client gets the exception message even
                    // though the delete and the message have already completed.
                    new General.UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), usrActivity);
                    // The fixed text "Deleted" is the success reply.
                    return Json("Deleted", JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : DeleteStandardLookupvalue", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.LegalEntity.ToString(), LogType.DBLog.ToString());
                    // DenyGet only refuses GET requests, and this action accepts only DELETE, so
                    // the error message is still returned.
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                // Reached when the session has no account ID; nothing is deleted and no message or
                // activity is produced.
                return Json("Not Found", JsonRequestBehavior.DenyGet);
            }

        }
    }
}
