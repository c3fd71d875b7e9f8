/*
 * Serves the approval-sheet settings screens. Two actions render partial views listing the fields
 * of one group, two form handlers store a field order and swap group orders in table storage, and
 * two GET handlers return one field or one group as JSON. Every action checks Session["AccountID"]
 * and passes that value as the account key to each LookupValuesManager and storage call. Field and
 * display names go through a looping "&amp;" decode before they reach a view or a JSON result,
 * while group names put into ViewBag are re-encoded with "&amp;". Failures are logged through
 * eContracts365ErrorLog; the partial-view actions then redirect to the error page, and the JSON
 * actions return the exception message.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {

        #region Contract Approval Sheets Actions
        /// <summary>
        /// Renders the saved fields of one group on an approval sheet. It loads the sheet's field
        /// metadata, keeps the fields whose decoded group equals fieldGroup, decodes their names
        /// and passes them to ApprovalFieldsByGroupMetadata_Partial. ViewBag carries the group
        /// name, display name, index, count and, when a group row exists, its RowKey.
        /// </summary>
        public ActionResult ApprovalFieldsinGroupMetadata(string fieldGroup, string index, string count, string approvalSheetID)
        {
            LookupValuesManager lkpmgr = new LookupValuesManager();
            // This runs before the session check; with no AccountID, Convert.ToString of the null
            // session value gives an empty string as the account key.
            string fieldGroupName = lkpmgr.getFieldGroupName(Convert.ToString(Session["AccountID"]), fieldGroup, approvalSheetID);
            if (Session["AccountID"] != null)
            {
                // The metadata is read with the "approvalsheetid" query-string value, whereas the
                // group name above and the group row below use the approvalSheetID parameter.
                IEnumerable<ApprovalSheetField> sheetFields = lkpmgr.GetIEnumContractApprovalSheetMetadata(Convert.ToString(Session["AccountID"]), Request.QueryString["approvalsheetid"]);
                // Collects the filtered, decoded fields; it stays empty when the lookup returns
                // null, and the partial view then receives an empty list.
                List<ApprovalSheetField> sheetfieldList = new List<ApprovalSheetField>();
                if (sheetFields != null)
                {
                    // Stored group names may hold "&amp;" where the caller sends "&". Each one is
                    // decoded before the exact, case-sensitive comparison.
                    sheetFields = sheetFields.Where(u => u.FieldGroup.Replace("&amp;", "&") == fieldGroup);
                    // Where is lazy, so the group filter and its Replace calls run only as this
                    // loop enumerates.
                    foreach (var value in sheetFields)
                    {
                        // Replace makes a single pass, so text encoded more than once needs the
                        // loop. For example, "R&amp;amp;D" becomes "R&amp;D" after the first pass
                        // and "R&D" after the second. The body always runs once, and a null name
                        // throws here.
                        do
                        {
                            value.FieldDisplayName = value.FieldDisplayName.Replace("&amp;", "&");
                        } while (value.FieldDisplayName.IndexOf("&amp;") > -1);

                        do
                        {
                            value.FieldName = value.FieldName.Replace("&amp;", "&");
                        } while (value.FieldName.IndexOf("&amp;") > -1);

                        sheetfieldList.Add(value);
                    }
                }


                try
                {

                    // An empty stored name falls back to the requested group name, re-encoded to
                    // "&amp;" form for the view.
                    if (fieldGroupName == "")
                    {
                        ViewBag.GroupName = fieldGroup.Replace("&", "&amp;");
                    }
                    else
                    {
                        // A non-empty stored name is used as it is, without re-encoding.
                        ViewBag.GroupName = fieldGroupName;
                    }


                    // DisplayName is always the requested group re-encoded, so "R&D" becomes
                    // "R&amp;D", even when GroupName came from storage.
                    ViewBag.DisplayName = fieldGroup.Replace("&", "&amp;");
                    ViewBag.Index = index;
                    ViewBag.Count = count;

                    if (sheetfieldList != null)
                    {
                        // The group row is looked up by the requested group and the
                        // approvalSheetID parameter; GroupID stays unset in ViewBag when no row
                        // matches.
                        ApprovalFieldGroupsEntity fieldGroupRow = lkpmgr.GetApprovalFieldGroupDetailsByGroup(Convert.ToString(Session["AccountID"]), fieldGroup, approvalSheetID);
                        if (fieldGroupRow != null)
                        {
                            ViewBag.GroupID = fieldGroupRow.RowKey;
                        }
                    }

                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog logger = new eContracts365ErrorLog();
                    logger.LogError(ex, "SettingsController : ApprovalFieldsinGroupMetadata", Session["AccountID"].ToString(), LogPriority.High.ToString(), eContracts365.ErrorLogManager.ModuleType.Settings.ToString(), LogType.Exception.ToString(), fieldGroup, index);
                    // Exceptions inside this try send the browser to the error page; the decoding
                    // loop above sits outside the try and is not caught here.
                    return RedirectToAction("Index", "Error/Index", new { ErrorString = "Error code: 1001, this is an error!" });
                }

                return PartialView("ApprovalFieldsByGroupMetadata_Partial", sheetfieldList);
            }
            else
            {
                // Without an AccountID in session, the action's default view is returned instead
                // of the partial.
                return View();
            }
        }


        /// <summary>
        /// Builds the selectable field list from the account's primary contract fields rather than
        /// from sheet metadata, maps each one to an ApprovalSheetField and renders
        /// ApprovalFieldsByGroup_Partial. fieldGroup and approvalSheetID only set GroupName and
        /// select the group row for ViewBag.
        /// </summary>
        public ActionResult ApprovalFieldsinGroup(string fieldGroup, string index, string approvalSheetID)
        {
            LookupValuesManager lkpmgr = new LookupValuesManager();

            if (Session["AccountID"] != null)
            {
                #region Fetching Approval FieldBank

                // Unlike ApprovalFieldsinGroupMetadata, the whole body, the decoding loop
                // included, is inside this try, so any exception leads to the error page.
                try
                {
                    IEnumerable<ApprovalSheetField> sheetFields = null;
                    IEnumerable<ContractFieldsEntity> pgroup = lkpmgr.GetContractFieldsPrimaryGroup(Convert.ToString(Session["AccountID"]));

                    List<ApprovalSheetField> sheetfieldList = new List<ApprovalSheetField>();

                    // With no primary fields, sheetFields stays null, the list stays empty and the
                    // partial is rendered without group details.
                    if (pgroup.Count() > 0)
                    {
                        // Each contract field becomes a sheet field related to "Contract" in the
                        // "Contract Information" group, with Description, FieldHelp and HelpText
                        // all copied from FieldName. ToList materialises these new objects, so the
                        // decoding loop below edits them.
                        sheetFields = pgroup.Select(r => new ApprovalSheetField
                        {
                            FieldName = r.FieldName,
                            FieldType = r.FieldType,
                            FieldDisplayName = r.FieldDisplayName,
                            FieldRelatedTo = "Contract",
                            ChoiceValues = r.ChoiceValues,
                            Description = r.FieldName,
                            FieldGroup = "Contract Information",
                            FieldHelp = r.FieldName,
                            HelpText = r.FieldName
                        }).ToList();

                    }

                    if (sheetFields != null)
                    {
                        foreach (var value in sheetFields)
                        {
                            // Repeated decoding, as above, strips every level of "&amp;" encoding.
                            do
                            {
                                value.FieldDisplayName = value.FieldDisplayName.Replace("&amp;", "&");
                            } while (value.FieldDisplayName.IndexOf("&amp;") > -1);

                            do
                            {
                                value.FieldName = value.FieldName.Replace("&amp;", "&");
                            } while (value.FieldName.IndexOf("&amp;") > -1);

                            sheetfieldList.Add(value);
                        }
                    }

                    // Unlike the metadata action, GroupName here is always the re-encoded request
                    // value, with no stored fallback.
                    ViewBag.GroupName = fieldGroup.Replace("&", "&amp;");

                    if (sheetfieldList != null && sheetfieldList.Count() > 0)
                    {
                        // The group row is only looked up when at least one field was found;
                        // GroupID, GroupOrder and Index are set only when that row exists.
                        ApprovalFieldGroupsEntity fieldGroupRow = lkpmgr.GetApprovalFieldGroupDetailsByGroup(Convert.ToString(Session["AccountID"]), fieldGroup, approvalSheetID);
                        if (fieldGroupRow != null)
                        {
                            ViewBag.GroupID = fieldGroupRow.RowKey;
                            ViewBag.GroupOrder = fieldGroupRow.Order;
                            ViewBag.Index = index;
                        }
                    }

                    return PartialView("ApprovalFieldsByGroup_Partial", sheetfieldList);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog logger = new eContracts365ErrorLog();
                    logger.LogError(ex, "SettingsController : ContractsFieldsinGroup", Session["AccountID"].ToString(), LogPriority.High.ToString(), eContracts365.ErrorLogManager.ModuleType.Settings.ToString(), LogType.Exception.ToString(), fieldGroup, index);
                    return RedirectToAction("Index", "Error/Index", new { ErrorString = "Error code: 1001, this is an error!" });
                }

                #endregion
            }
            else
            {
                return View();
            }
        }



        /// <summary>
        /// Stores a new field order for an approval sheet. The sheet keyed by the form's
        /// ContractTypeID is loaded, its Metadata is replaced with the HTML-decoded form value and
        /// merged into table storage, and the change is recorded as a user activity. Success,
        /// failure and a missing session all return plain JSON strings, told apart only by their
        /// text.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveApprovalFieldsOrder(FormCollection collection)
        {
            eContracts365ErrorLog logger = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lkpmgr = new LookupValuesManager();
                    ContractApprovalSheetsEntity sheet = new ContractApprovalSheetsEntity();
                    // ContractTypeID is used as the sheet key; the entity created on the line
                    // above is replaced by whatever this lookup returns.
                    sheet = lkpmgr.GetContractApprovalSheetDetails(Convert.ToString(Session["AccountID"]), Convert.ToString(collection["ContractTypeID"]));

                    // A single decode: a posted "R&amp;amp;D" becomes "R&amp;D", unlike the
                    // looping decode used when reading.
                    sheet.Metadata = HttpUtility.HtmlDecode(collection["Metadata"]);
                    TableStorageHandler stgmgr = new TableStorageHandler();
                    // The metadata is stored only as UTF-8 bytes, with null stored as zero bytes;
                    // the string property is emptied before the merge, so only MetadataInBytes
                    // carries the content.
                    sheet.MetadataInBytes = Encoding.UTF8.GetBytes(sheet.Metadata == null ? "" : sheet.Metadata);
                    sheet.Metadata = "";
                    stgmgr.Merge("ContractApprovalSheets", sheet, true);

                    #region "Creating User Activity for Approval Sheets Field Order"
                    // The activity is recorded under the sheet's RowKey, with the sheet name in
                    // the activity text.
                    UserActivityEntity useractivityRow = new UserActivityEntity();
                    useractivityRow.ActionType = "Create";
                    useractivityRow.Activity = "Create Field Order " + sheet.ContractApprovalSheet;
                    useractivityRow.Object = "Contract Approval Sheets Field Order";
                    useractivityRow.ObjectID = sheet.RowKey;
                    useractivityRow.ParentObject = "Settings";
                    useractivityRow.ParentObjectID = "";
                    // The user name is unescaped twice: Uri.UnescapeDataString turns "a%2540b"
                    // into "a%40b", and HttpUtility.UrlDecode then gives "a@b". UrlDecode also
                    // turns "+" into a space.
                    useractivityRow.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    UserActivityManager useractivitymgr = new UserActivityManager();
                    useractivitymgr.CreateUserActivity(Convert.ToString(Session["AccountID"]), useractivityRow);
                    #endregion
                }
                catch (Exception ex)
                {
                    // The form collection is passed as a single element, so the log receives that
                    // object's string form rather than a list of fields.
                    string col = String.Join(",", new object[] { collection });
                    if (logger == null)
                    {
                        logger = new eContracts365ErrorLog();
                    }
                    logger.LogError(ex, "SettingsController : SaveApprovalFieldsOrder", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), eContracts365.ErrorLogManager.ModuleType.Settings.ToString(), LogType.Exception.ToString(), col);

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                return Json("Field Order Saved");
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Moves an approval field group one place up or down by swapping Order values with the
        /// group at the neighbouring position in the same contract type. The form supplies GroupID,
        /// ContractTypeID, the group's current Order and a Type of "UP", with any other value
        /// meaning down.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveApprovalFieldGroupOrder(FormCollection collection)
        {
            eContracts365ErrorLog logger = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lkpmgr = new LookupValuesManager();
                    TableStorageHandler stgmgr = new TableStorageHandler();

                    string groupId = Convert.ToString(collection["GroupID"]);
                    string contractTypeId = Convert.ToString(collection["ContractTypeID"]);
                    // A missing Order converts to 0, and non-numeric text throws FormatException,
                    // which the catch returns as the message.
                    int Order = Convert.ToInt32(collection["Order"]);
                    string Type = Convert.ToString(collection["Type"]);

                    // For example, Order 3 with "UP" targets position 2, and any other Type
                    // targets position 4.
                    if (Type == "UP")
                    {
                        Order = Order - 1;
                    }
                    else
                    {
                        Order = Order + 1;
                    }

                    ApprovalFieldGroupsEntity FieldGroupRow = null;
                    FieldGroupRow = lkpmgr.GetApprovalFieldGroupDetails(Convert.ToString(Session["AccountID"]), groupId);

                    ApprovalFieldGroupsEntity FieldGroupRowToUpdate = null;
                    // The neighbour is found by target order within the contract type, while the
                    // moving group is read by its ID alone; the posted Order, not the stored one,
                    // decides the target.
                    FieldGroupRowToUpdate = lkpmgr.GetApprovalFieldGroupDetailsByOrder(Convert.ToString(Session["AccountID"]), Order.ToString(), contractTypeId);

                    // At either end no group holds the target order, so nothing is written and the
                    // response still reports "Group Order Saved".
                    if (FieldGroupRowToUpdate != null)
                    {
                        // Continuing the example, the moving group is saved with order 2 first.
                        FieldGroupRow.Order = Order.ToString();
                        stgmgr.Merge("ApprovalFieldGroups", FieldGroupRow, true);

                        // This reverses the earlier step and restores the original value, 3, for
                        // the neighbour.
                        if (Type == "UP")
                        {
                            Order = Order + 1;
                        }
                        else
                        {
                            Order = Order - 1;
                        }

                        // The neighbour takes the moving group's old position, which completes the
                        // swap in a second, separate merge.
                        FieldGroupRowToUpdate.Order = Order.ToString();
                        stgmgr.Merge("ApprovalFieldGroups", FieldGroupRowToUpdate, true);
                    }
                }
                catch (Exception ex)
                {
                    string col = String.Join(",", new object[] { collection });
                    if (logger == null)
                    {
                        logger = new eContracts365ErrorLog();
                    }
                    logger.LogError(ex, "SettingsController : SaveApprovalFieldGroupOrder", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), eContracts365.ErrorLogManager.ModuleType.Settings.ToString(), LogType.Exception.ToString(), col);

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                return Json("Group Order Saved");
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }


        /// <summary>
        /// Returns one field definition as JSON. The lookup is chosen by fieldTypeGroup ("Contract
        /// Information", "Counterparty Information" or "Amendment Information"), and the field's
        /// names are decoded first.
        /// </summary>
        [HttpGetAttribute]
        public ActionResult GetApprovalFieldDetails(string approvalFieldName, string fieldTypeGroup)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lkpmgr = new LookupValuesManager();
                    ApprovalSheetField fieldBankRow = null;
                    // For any other group value, fieldBankRow stays null, the decoding below
                    // throws, and the catch returns the exception message as JSON.
                    if (fieldTypeGroup == "Contract Information")
                    {
                        fieldBankRow = lkpmgr.GetApprovalFieldDetailsByNameforContracts(Convert.ToString(Session["AccountID"]), approvalFieldName);
                    }
                    else if (fieldTypeGroup == "Counterparty Information")
                    {
                        fieldBankRow = lkpmgr.GetApprovalFieldDetailsByNameforConterparty(Convert.ToString(Session["AccountID"]), approvalFieldName);
                    }
                    else if (fieldTypeGroup == "Amendment Information")
                    {
                        fieldBankRow = lkpmgr.GetApprovalFieldDetailsByNameforAmendment(Convert.ToString(Session["AccountID"]), approvalFieldName);
                    }

                    // This strips nested "&amp;" encoding from the names before they are
                    // serialised.
                    do
                    {
                        fieldBankRow.FieldDisplayName = fieldBankRow.FieldDisplayName.Replace("&amp;", "&");
                    } while (fieldBankRow.FieldDisplayName.IndexOf("&amp;") > -1);

                    do
                    {
                        fieldBankRow.FieldName = fieldBankRow.FieldName.Replace("&amp;", "&");
                    } while (fieldBankRow.FieldName.IndexOf("&amp;") > -1);


                    // AllowGet is needed because MVC refuses JSON results on GET requests by
                    // default.
                    return Json(fieldBankRow, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog logger = new eContracts365ErrorLog();
                    // The module is logged as Fieldbank, while the order actions above log
                    // Settings.
                    logger.LogError(ex, "SettingsController : GetApprovalFieldDetails", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), eContracts365.ErrorLogManager.ModuleType.Fieldbank.ToString(), LogType.Exception.ToString());

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // A missing session yields the JSON string "Not Found" rather than a view.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Returns the stored group row for groupId as JSON, without the name decoding that
        /// GetApprovalFieldDetails applies.
        /// </summary>
        [HttpGetAttribute]
        public ActionResult GetApprovalFieldGroupDetails(string groupId)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lkpmgr = new LookupValuesManager();
                    ApprovalFieldGroupsEntity fieldGroupRow = null;

                    // Only the account and the group ID select the row; no sheet or contract type
                    // is involved.
                    fieldGroupRow = lkpmgr.GetApprovalFieldGroupDetails(Convert.ToString(Session["AccountID"]), groupId);

                    return Json(fieldGroupRow, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog logger = new eContracts365ErrorLog();
                    logger.LogError(ex, "SettingsController : GetApprovalFieldGroupDetails", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), eContracts365.ErrorLogManager.ModuleType.Fieldbank.ToString(), LogType.Exception.ToString());

                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
        #endregion


    }
}
