/*
 * Controller actions that list, search, create, update and delete a tenant's contract approval
 * sheets, and that build the field-assignment screen for one sheet. Every action takes the tenant
 * from Session["AccountID"] and hands storage work to LookupValuesManager. Creating a sheet also
 * seeds two field groups for it, queues a relational-data message and records a user activity.
 * ContractApprovalSheetMetadata gives a sheet empty metadata if it has none, then delegates to
 * ContractApprovalFieldsMetadata. That method fills ViewBag with ordered group names and passes
 * the view the fields the sheet does not yet use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        #region Contract Approval Sheets
        public ActionResult ContractApprovalSheets()
        {
            // When no user id is in session, GetCurrentUser is called first; the AccountID check
            // below alone decides whether sheets are loaded.
            if (HttpContext.Session["CurrentUserId"] == null)
            {
                GetCurrentUser();
            }
            if (Session["AccountID"] != null)
            {
                try
                {
                    var lookUp = new LookupValuesManager();
                    // Convert.ToString turns the session object into the tenant key; the check
                    // above guarantees it is not null here.
                    IEnumerable<ContractApprovalSheetsEntity> cs = lookUp.GetContractApprovalSheetsAll(Convert.ToString(Session["AccountID"]));
                    return View(cs);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog _errorPortal = new eContracts365ErrorLog();
                    _errorPortal.LogError(ex, "SettingsController : ContractApprovalSheets", Session["AccountID"].ToString(), LogPriority.Three.ToString(), ModuleType.CommandCenter.ToString(), LogType.Portal.ToString());
                    // On failure the view gets no model, the same as when no AccountID is present,
                    // so the view must cope with a null model.
                    return View();
                }
            }
            return View();
        }

        [HttpGet]
        public ActionResult SearchContractApprovalSheets(string searchKeyword)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<ContractApprovalSheetsEntity> cs = null;
                    var lookUp = new LookupValuesManager();
                    cs = lookUp.GetContractApprovalSheetsAll(Convert.ToString(Session["AccountID"]));
                    // Case-insensitive substring match on the sheet name, e.g. "pur" matches
                    // "Purchase Sheet"; a null searchKeyword or sheet name throws and ends in the
                    // catch below.
                    cs = cs.Where(x => x.ContractApprovalSheet.ToLower().Contains(searchKeyword.ToLower())).Select(x => x).ToList();
                    cs = cs.OrderBy(SummaryName => SummaryName.ContractApprovalSheet).ToArray(); 
                    // The result is serialized twice: data is a JSON string inside the JSON
                    // response, so the client has to parse data again.
                    return Json(new { success = true, data = JsonConvert.SerializeObject(cs) }, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog _errorPortal = new eContracts365ErrorLog();
                    _errorPortal.LogError(ex, "SettingsController : SearchContractApprovalSheets", Session["AccountID"].ToString(), LogPriority.Three.ToString(), ModuleType.CommandCenter.ToString(), LogType.Portal.ToString());
                    // Errors return only the bare message string, not the success/data object, so
                    // callers must tell the two shapes apart.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            // Without an AccountID the response is success false and no lookup is made.
            return Json(new { success = false, message = "Account ID not available" }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractApprovalSheet(FormCollection collection)
        {
            eContracts365ErrorLog _errorPortal = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lookUp = new LookupValuesManager();
                    ContractApprovalSheetsEntity cs = new ContractApprovalSheetsEntity();
                    cs.ContractType = collection["ContractType"];
                    cs.ContractApprovalSheet = collection["ContractApprovalSheet"];
                    cs.Description = "";
                    cs.ApprovalSheetType = collection["ApprovalSheetType"];
                    // Values are copied straight from the form; a missing key leaves the property
                    // null.
                    cs.IsDefaultApprovalSheet = collection["IsDefaultApprovalSheet"];
                    cs.Modified = DateTime.UtcNow;
                    cs.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    cs.Active = true;

                    // An empty or missing RowKey in the form means a new sheet; anything else is
                    // treated as the key of an existing sheet to update.
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        // Only the create branch sets Metadata, Created and CreatedBy, so an
                        // update sends cs without them.
                        cs.Metadata = "";
                        cs.MetadataInBytes = null;
                        cs.Created = DateTime.UtcNow;
                        cs.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        lookUp.AddContractApprovalSheet(Convert.ToString(Session["AccountID"]), cs);

                        ApprovalFieldGroupsEntity af = new ApprovalFieldGroupsEntity();
                        // Each new sheet gets its own Counterparty group (Order "2") and Amendment
                        // group (Order "3"); ContractApprovalFieldsMetadata later picks up groups
                        // by this ApprovalSheetID.
                        af.FieldGroup = "Counterparty Information";
                        af.Order = "2";
                        af.FieldRelatedTo = "Counterparty";
                        af.FieldGroupName = "Counterparty Information";
                        // cs.RowKey is read only after AddContractApprovalSheet, so both groups,
                        // the queue message and the activity record carry whatever key cs holds
                        // once the add returns.
                        af.ApprovalSheetID = cs.RowKey;
                        lookUp.AddApprovalFieldGroup(Convert.ToString(Session["AccountID"]), af);

                        ApprovalFieldGroupsEntity afa = new ApprovalFieldGroupsEntity();
                        afa.FieldGroup = "Amendment Information";
                        afa.Order = "3";
                        afa.FieldRelatedTo = "Amendment";
                        afa.FieldGroupName = "Amendment Information";
                        afa.ApprovalSheetID = cs.RowKey;
                        lookUp.AddApprovalFieldGroup(Convert.ToString(Session["AccountID"]), afa);

                        //send to relational queue
                        string queueMessage = "";
                        // An XML message giving tenant, sheet key, default flag and operation goes
                        // to the "relationaldata" queue so the change can be reflected in
                        // relational data; values are concatenated as they stand.
                        queueMessage += "<Message>";
                        queueMessage += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                        queueMessage += "<ApprovalSheetID>" + cs.RowKey + "</ApprovalSheetID>";
                        queueMessage += "<IsDefaultApprovalSheet>" + cs.IsDefaultApprovalSheet + "</IsDefaultApprovalSheet>";
                        queueMessage += "<RelationalData>ContractApprovalSheet</RelationalData>";
                        queueMessage += "<Operation>Created</Operation>";
                        queueMessage += "</Message>";
                        QueueStorageHandler qStorageHandler = new QueueStorageHandler("relationaldata");
                        qStorageHandler.InsertMessage(queueMessage);

                        // The activity is logged under the decoded session UserName, the same
                        // value used for CreatedBy and ModifiedBy.
                        UserActivityEntity ua = new UserActivityEntity();
                        ua.ActionType = "Create";
                        ua.Activity = "Create Contract Approval Sheet: " + cs.ContractApprovalSheet;
                        ua.Object = "Contract Approval Sheets";
                        ua.ObjectID = cs.RowKey;
                        ua.ParentObject = "Settings";
                        ua.ParentObjectID = "";
                        ua.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager uaMgr = new UserActivityManager();
                        uaMgr.CreateUserActivity(Convert.ToString(Session["AccountID"]), ua);
                    }
                    else
                    {
                        // The row to update is named by the form's RowKey, not by cs.
                        lookUp.UpdateContractApprovalSheet(Convert.ToString(Session["AccountID"]), collection["RowKey"], cs);

                        UserActivityEntity ua = new UserActivityEntity();
                        ua.ActionType = "Update";
                        ua.Activity = "Edit Contract Approval Sheet: " + cs.ContractApprovalSheet;
                        ua.Object = "Contract Approval Sheets";
                        ua.ObjectID = cs.RowKey;
                        ua.ParentObject = "Settings";
                        ua.ParentObjectID = "";
                        ua.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager uaMgr = new UserActivityManager();
                        uaMgr.CreateUserActivity(Convert.ToString(Session["AccountID"]), ua);
                    }
                    // A successful save answers with cs.RowKey as JSON; POST needs no
                    // JsonRequestBehavior.
                    return Json(cs.RowKey);
                }
                catch (Exception ex)
                {
                    // The form collection is joined into one string and passed to the error log as
                    // extra context.
                    var ArgumentsAsString = string.Join(",", collection);
                    if (_errorPortal == null)
                        _errorPortal = new eContracts365ErrorLog();
                    _errorPortal.LogError(ex, "SettingsController : SaveContractApprovalSheet", Session["AccountID"].ToString(),
                        LogPriority.Three.ToString(), ModuleType.CommandCenter.ToString(), LogType.Portal.ToString(), ArgumentsAsString);
                    // A failed save answers with the exception message as a plain JSON string.
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
                return Json("Account ID Not Available");
        }

        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteContractApprovalSheet(string contractApprovalSheetID)
        {
            eContracts365ErrorLog _errorPortal = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                // retResult is never assigned, so success and "sheet not found" both answer with
                // an empty JSON string.
                string retResult = "";
                try
                {
                    LookupValuesManager lookUp = new LookupValuesManager();
                    // The sheet is read first so a missing id skips the delete and the activity
                    // record without error.
                    var result = lookUp.GetContractApprovalSheetDetails(Convert.ToString(Session["AccountID"]), contractApprovalSheetID);
                    if (result != null)
                    {
                        // The delete runs before the activity is written; if the activity write
                        // throws, the sheet is already gone and the catch still reports an error.
                        lookUp.DeleteContractApprovalSheet(Convert.ToString(Session["AccountID"]), contractApprovalSheetID);
                        UserActivityEntity ua = new UserActivityEntity();
                        ua.ActionType = "Delete";
                        ua.Activity = "Delete Contract Approval Sheet: " + result.ContractType;
                        ua.Object = "Contract Approval Sheets";
                        ua.ObjectID = result.RowKey;
                        ua.ParentObject = "Settings";
                        ua.ParentObjectID = "";
                        ua.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager uaMgr = new UserActivityManager();
                        uaMgr.CreateUserActivity(Convert.ToString(Session["AccountID"]), ua);
                    }
                }
                catch (Exception ex)
                {
                    if (_errorPortal == null)
                        _errorPortal = new eContracts365ErrorLog();
                    _errorPortal.LogError(ex, "SettingsController : DeleteContractApprovalSheet", Session["AccountID"].ToString(),
                    LogPriority.Three.ToString(), ModuleType.CommandCenter.ToString(), LogType.Portal.ToString());
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
                return Json(retResult);
            }
            else
                return Json("Account ID Not Available");
        }


        public ActionResult ContractApprovalSheetMetadata()
        {
            // Convert.ToString yields an empty string when AccountID is missing from session, so
            // the lookups below run with an empty tenant.
            string tenantID = Convert.ToString(Session["AccountID"]);
            string approvalSheetID = Request.QueryString["approvalsheetid"];

            LookupValuesManager lookUp = new LookupValuesManager();
            // This lookup sits outside the try, so an exception here is not caught or logged by
            // this action.
            var approvalSheetFields = lookUp.GetContractApprovalSheetMetadata(tenantID, approvalSheetID);
            try
            {
                // A sheet with no metadata is stored back with empty metadata before the field
                // screen is built.
                if (approvalSheetFields == null)
                {
                    string defaultMetadata = "";
                    ContractApprovalSheetsEntity cs = lookUp.GetContractApprovalSheetDetails(tenantID, approvalSheetID);
                    lookUp.UpdateContractApprovalSheet(tenantID, approvalSheetID, defaultMetadata, cs);
                }
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog _errorPortal = new eContracts365ErrorLog();
                // Failures here are logged at priority Two and do not stop the call below.
                _errorPortal.LogError(ex, "SettingsController : ContractApprovalSheetMetadata", tenantID, LogPriority.Two.ToString(), ModuleType.CommandCenter.ToString(), LogType.Portal.ToString());
            }

            // Control always passes on; the target re-reads Session["AccountID"] for its lookups
            // and uses this tenantID only when logging errors.
            return ContractApprovalFieldsMetadata(tenantID, approvalSheetID);
        }

        public ActionResult ContractApprovalFieldsMetadata(string AccountID, string approvalSheetID)
        {
            var result = View();
            LookupValuesManager lookUp = new LookupValuesManager();
            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<ApprovalFieldGroupsEntity> approvalGroup = null;
                    approvalGroup = lookUp.GetApprovalFieldGroups(Convert.ToString(Session["AccountID"]));
                    // Keeps groups named "Contract Information" from any sheet plus groups of this
                    // sheet, sorted numerically by Order; a non-numeric Order throws and leads to
                    // the error redirect, a null Order counts as 0.
                    approvalGroup = approvalGroup.Where(u => u.FieldGroup == "Contract Information" || u.ApprovalSheetID == approvalSheetID).OrderBy(u => Convert.ToInt32(u.Order));

                    //Create arrays to hold group names and group orders
                    if (approvalGroup != null)
                    {
                        // This counts every matching group, duplicates and unnamed ones included,
                        // so it can exceed GroupNames.Count.
                        int GroupOrderCount = approvalGroup.Count();
                        ViewBag.GroupOrderCount = GroupOrderCount;

                        List<string> GroupNames = new List<string>();

                        Dictionary<string, int> sortedGroups = new Dictionary<string, int>();
                        int counter = -1;
                        foreach (var group in approvalGroup)
                        {
                            // Groups with an empty name are skipped, and duplicate names keep the
                            // first Order seen; since the input is already ascending, that is the
                            // lowest one.
                            if (!string.IsNullOrEmpty(group.FieldGroup) && !(sortedGroups.ContainsKey(group.FieldGroup)))
                            {
                                sortedGroups.Add(group.FieldGroup, Convert.ToInt32(group.Order));
                                counter = counter + 1;
                            }
                        }

                        // Names are re-sorted by Order, e.g. {Amendment Information:3, Contract
                        // Information:1, Counterparty Information:2} gives Contract, Counterparty,
                        // Amendment.
                        foreach (KeyValuePair<string, int> pair in sortedGroups.OrderBy(pair => pair.Value))
                        {
                            GroupNames.Add(pair.Key);
                        }
                        ViewBag.GroupNames = GroupNames;
                    }

                    // A non-null result means the sheet already has fields, which are then hidden
                    // from the offered list.
                    var currentApprovalSheetFields = lookUp.GetIEnumContractApprovalSheetMetadata(Convert.ToString(Session["AccountID"]), approvalSheetID);
                    if (currentApprovalSheetFields != null)
                    {
                        List<string> dGroups = new List<string>();
                        List<ApprovalSheetField> assigned = new List<ApprovalSheetField>();
                        foreach (var field in currentApprovalSheetFields)
                        {
                            if (!dGroups.Contains(field.FieldGroup))
                            {
                                dGroups.Add(field.FieldGroup);
                            }
                            assigned.Add(field);
                        }

                        // Contract, counterparty and amendment fields are merged into one catalog,
                        // in that order.
                        var contractFields = lookUp.GetContractFieldsforApprovalSheet(Convert.ToString(Session["AccountID"])).ToList();
                        contractFields.AddRange(lookUp.GetCounterpartyFieldsforApprovalSheet(Convert.ToString(Session["AccountID"])));
                        contractFields.AddRange(lookUp.GetAmendmentFieldsforApprovalSheet(Convert.ToString(Session["AccountID"])));

                        List<ApprovalSheetField> unasssigned = new List<ApprovalSheetField>();
                        // This list collects catalog fields whose FieldName matches any assigned
                        // field, matching on name only.
                        foreach (var cf in contractFields)
                        {
                            foreach (var a in assigned)
                            {
                                if (a.FieldName == cf.FieldName)
                                {
                                    unasssigned.Add(cf);
                                    break;
                                }
                            }
                        }

                        // Except removes those same instances and returns each remaining distinct
                        // field once; with catalog A, B, C and B assigned, the view gets A and C.
                        var allUnassignedFields = contractFields.Except(unasssigned);
                        result = View(allUnassignedFields);
                    }
                    else
                    {
                        // With no metadata for the sheet, the whole catalog is offered, as it
                        // would be with nothing assigned.
                        var contractFields = lookUp.GetContractFieldsforApprovalSheet(Convert.ToString(Session["AccountID"])).ToList();
                        contractFields.AddRange(lookUp.GetCounterpartyFieldsforApprovalSheet(Convert.ToString(Session["AccountID"])));
                        contractFields.AddRange(lookUp.GetAmendmentFieldsforApprovalSheet(Convert.ToString(Session["AccountID"])));
                        result = View(contractFields);
                    }
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog _errorPortal = new eContracts365ErrorLog();
                    _errorPortal.LogError(ex, "SettingsController : ContractApprovalFieldsMetadata", AccountID,
                        LogPriority.Two.ToString(), ModuleType.CommandCenter.ToString(), LogType.Portal.ToString(), approvalSheetID);
                    // Any failure while building the screen sends the user to the error page with
                    // a fixed message instead of a partial view.
                    return RedirectToAction("Index", "Error/Index", new { message = "Error code: 1001, this is an error!" });
                }
            }
            else
            {
                // Without AccountID the view is rendered with no model and no ViewBag group data.
                result = View();
            }
            return result;
        }
        #endregion
    }
}
