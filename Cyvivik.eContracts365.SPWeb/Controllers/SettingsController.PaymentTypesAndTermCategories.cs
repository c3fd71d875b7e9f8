/*
 * Serves the settings pages that manage each tenant's lookup lists. LookupValues loads nine lists
 * for the view. The payment type and term category actions add, rename or delete one entry through
 * LookupValuesManager. Every action takes the tenant from Session["AccountID"] and the acting user
 * from a decoded Session["UserName"]. A rename or delete also queues an XML change message through
 * General.AddMessage, and payment type changes are also written as user activity records.
 * Exceptions inside an action's try block are logged, and the exception message is returned as a
 * bare JSON string instead of the usual result.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]

    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Renders the lookup settings view with the tenant's lists in ViewBag. Without an
        /// AccountID in the session, the view is returned with no lists set. All nine fetches run
        /// before any ViewBag assignment, so if one of them throws, none of the lists is set and
        /// the view still renders after the error is logged.
        /// </summary>
        public ActionResult LookupValues()
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    // Each fetch converts the session AccountID again, so all nine lists come from
                    // the same tenant for this request.
                    List<LookupType> milestoneTypes = lookupValuesManager.GetMilestoneTypes(Convert.ToString(Session["AccountID"]));
                    List<LookupType> obligationTypes = lookupValuesManager.GetObligationTypes(Convert.ToString(Session["AccountID"]));
                    List<LookupType> amendTypes = lookupValuesManager.GetAmendmentTypes(Convert.ToString(Session["AccountID"]));
                    List<LookupType> counterpartyTypes = lookupValuesManager.GetCounterpartyTypes(Convert.ToString(Session["AccountID"]));
                    List<LookupType> PricingTypes = lookupValuesManager.GetContractPricingTypes(Convert.ToString(Session["AccountID"]));
                    List<LookupType> BillingFrequency = lookupValuesManager.GetBillingFrequency(Convert.ToString(Session["AccountID"]));
                    List<LookupType> PaymentType = lookupValuesManager.GetPaymentTypes(Convert.ToString(Session["AccountID"]));
                    List<LookupType> unitTypes = lookupValuesManager.GetUnitTypes(Convert.ToString(Session["AccountID"]));
                    List<LookupType> licenceTypes = lookupValuesManager.GetLicenceTypes(Convert.ToString(Session["AccountID"]));

                    ViewBag.MilestoneTypes = milestoneTypes;
                    ViewBag.ObligationTypes = obligationTypes;
                    ViewBag.AmendmentTypes = amendTypes;
                    ViewBag.CounterpartyTypes = counterpartyTypes;
                    ViewBag.PricingTypes = PricingTypes;
                    ViewBag.BillingFrequency = BillingFrequency;
                    ViewBag.PaymentTypes = PaymentType;
                    ViewBag.UnitTypes = unitTypes;
                    ViewBag.LicenceTypes = licenceTypes;
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog eContractserrorLog = new eContracts365ErrorLog();
                    // This catch sits inside the AccountID null check, so calling ToString on the
                    // session value here cannot meet a null.
                    eContractserrorLog.LogError(ex, "SettingsController : LookupValues", Session["AccountID"].ToString(), LogPriority.atLow.ToString(), ModuleType.eContractsWebsite.ToString(), LogType.bException.ToString());
                }
            }
            return View();
        }
        /// <summary>
        /// Deletes a payment type, then queues a change message, then records user activity, in
        /// that order. If queueing or the activity write throws, the delete has already been made,
        /// and the caller gets the exception text instead of "Deleted".
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeletePaymentType(string paymentType)
        {
            try
            {
                if (Session["AccountID"] != null)
                {
                    string tenantID = Convert.ToString(Session["AccountID"]);
                    // The stored user name is unescaped twice, first by Uri.UnescapeDataString and
                    // then by UrlDecode. For example, "a%2520b" becomes "a%20b" after the first
                    // step and "a b" after the second.
                    new LookupValuesManager().DeletePaymentType(tenantID, paymentType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                    string message = "";
                    message = message + "<Message>";
                    // The message has a Message root that holds the tenant, the affected name, a
                    // RelationalData tag naming the list and an Operation tag. The other message
                    // builders in this controller use the same layout, so a reader can route on
                    // those last two tags.
                    message = message + "<TenantID>" + tenantID + "</TenantID>";
                    // SecurityElement.Escape replaces XML special characters, so a name such as "A
                    // & B" arrives as "A &amp; B" and the message stays well-formed XML.
                    message = message + "<PaymentType>" + SecurityElement.Escape(paymentType) + "</PaymentType>";
                    message = message + "<RelationalData>PaymentType</RelationalData>";
                    message = message + "<Operation>Delete</Operation>";
                    message = message + "</Message>";
                    General.General objGeneral = new General.General();
                    objGeneral.AddMessage(message);

                    UserActivityEntity userActivityEntity = new UserActivityEntity();
                    userActivityEntity.ActionType = "Delete";
                    userActivityEntity.Activity = "Delete Payment Type: " + paymentType;
                    userActivityEntity.Object = "settings Payment Type";
                    userActivityEntity.ObjectID = paymentType;
                    userActivityEntity.ParentObject = "Settings";
                    userActivityEntity.ParentObjectID = "";
                    userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);

                    // Clients tell the outcome apart by the string alone: "Deleted" on success,
                    // "Not Found" without a session, or an exception message.
                    return Json("Deleted", JsonRequestBehavior.AllowGet);
                }
                else
                {
                    return Json("Not Found", JsonRequestBehavior.DenyGet);
                }
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog eContractserrorLog = new eContracts365ErrorLog();
                eContractserrorLog.LogError(ex, "SettingsController : DeletePaymentType", Session["AccountID"].ToString(), LogPriority.atLow.ToString(), ModuleType.eContractsWebsite.ToString(), LogType.bException.ToString());
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }
        }
        /// <summary>
        /// Creates a payment type when OldPaymentType is empty, and renames OldPaymentType to
        /// NewPaymentType otherwise. Both names are trimmed first, so " Cash " is stored and
        /// compared as "Cash". A save must pass two checks: CheckPaymentTypeExist in the manager,
        /// and then a case-insensitive comparison against the tenant's current list.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SavePaymentType(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string tenantID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    string newPaymentType = collection["NewPaymentType"].Trim();
                    string oldPaymentType = collection["OldPaymentType"].Trim();
                    // A true result from the manager rejects the save at once with the "Exist"
                    // message, and the list comparison below is skipped.
                    if (!lookupValuesManager.CheckPaymentTypeExist(tenantID, oldPaymentType, newPaymentType))
                    {
                        IEnumerable<LookupType> paymentTypes = lookupValuesManager.GetPaymentTypes(tenantID);
                        if (paymentTypes != null)
                        {
                            // Keeps only the entries whose name equals the new name, ignoring
                            // case. With "Wire" stored, a new name of "wire" leaves one entry
                            // here. The query is deferred, so it runs again at Count and at
                            // FirstOrDefault.
                            paymentTypes = paymentTypes.Where(s => s.TypeName.ToLower().Equals(newPaymentType.ToLower()));
                            if (string.IsNullOrEmpty(oldPaymentType))
                            {
                                // On a create, any case-insensitive match counts as a duplicate,
                                // so "WIRE" is refused when "Wire" exists.
                                if (paymentTypes.Count() == 0)
                                {
                                    lookupValuesManager.AddPaymentType(tenantID, newPaymentType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                                    UserActivityEntity userActivityEntity = new UserActivityEntity();
                                    userActivityEntity.ActionType = "Create";
                                    userActivityEntity.Activity = "Create Payment Type: " + newPaymentType;
                                    userActivityEntity.Object = "settings Payment Type";
                                    userActivityEntity.ObjectID = newPaymentType;
                                    userActivityEntity.ParentObject = "Settings";
                                    userActivityEntity.ParentObjectID = "";
                                    userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);
                                }
                                else
                                {
                                    return Json(new { success = false, message = "'" + newPaymentType + "' Payment Type Exist" });
                                }
                            }
                            else
                            {
                                // On a rename, a match counts as a conflict only if it is not the
                                // entry being renamed. Renaming "wire" to "Wire" finds "wire",
                                // whose lowercase form equals the old name, so nothing is found
                                // and the case-only change goes ahead. Renaming "Cash" to "wire"
                                // while "Wire" exists finds "Wire", which differs from "cash", so
                                // the rename is refused.
                                var objPaymentType = paymentTypes.FirstOrDefault(a => a.TypeName.ToLower() == newPaymentType.ToLower()
                                                                                && a.TypeName.ToLower() != oldPaymentType.ToLower());
                                if (objPaymentType == null)
                                {
                                    // The update is written before the message is queued. The
                                    // message carries both escaped names so that anything holding
                                    // the old name can be matched to the new one.
                                    lookupValuesManager.UpdatePaymentType(tenantID, oldPaymentType, newPaymentType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                                    string message = "";

                                    message = message + "<Message>";
                                    message = message + "<TenantID>" + tenantID + "</TenantID>";
                                    message = message + "<NewPaymentType>" + SecurityElement.Escape(newPaymentType) + "</NewPaymentType>";
                                    message = message + "<OldPaymentType>" + SecurityElement.Escape(oldPaymentType) + "</OldPaymentType>";
                                    message = message + "<RelationalData>PaymentType</RelationalData>";
                                    message = message + "<Operation>Update</Operation>";
                                    message = message + "</Message>";
                                    General.General objGeneral = new General.General();
                                    objGeneral.AddMessage(message);

                                    UserActivityEntity userActivityEntity = new UserActivityEntity();
                                    userActivityEntity.ActionType = "Update";
                                    // The activity text and ObjectID use the new name. The old
                                    // name appears only in the queued message.
                                    userActivityEntity.Activity = "Edit Payment Type: " + newPaymentType;
                                    userActivityEntity.Object = "settings Payment Type";
                                    userActivityEntity.ObjectID = newPaymentType;
                                    userActivityEntity.ParentObject = "Settings";
                                    userActivityEntity.ParentObjectID = "";
                                    userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);
                                }
                                else
                                {
                                    return Json(new { success = false, message = "'" + newPaymentType + "' Payment Type Exist" });
                                }
                            }
                        }
                        else
                        {
                            // When the manager returns no list, the new name is passed to
                            // AddPaymentType without the list comparison, even if an old name was
                            // supplied. No change message is queued on this path, the same as on
                            // the create path above.
                            lookupValuesManager.AddPaymentType(tenantID, newPaymentType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                            UserActivityEntity userActivityEntity = new UserActivityEntity();
                            userActivityEntity.ActionType = "Create";
                            userActivityEntity.Activity = "Create Payment Type: " + newPaymentType;
                            userActivityEntity.Object = "settings Payment Type";
                            userActivityEntity.ObjectID = newPaymentType;
                            userActivityEntity.ParentObject = "Settings";
                            userActivityEntity.ParentObjectID = "";
                            userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);
                        }

                        // Success and rejection results share the shape { success, message }. Only
                        // the exception path differs, because it returns a bare string.
                        return Json(new { success = true, message = "Saved" });
                    }
                    return Json(new { success = false, message = "'" + newPaymentType + "' Payment Type Exist" });
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog eContractserrorLog = new eContracts365ErrorLog();
                    eContractserrorLog.LogError(ex, "SettingsController : SavePaymentType", Session["AccountID"].ToString(), LogPriority.atLow.ToString(), ModuleType.eContractsWebsite.ToString(), LogType.bException.ToString());
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json(new { success = false, message = "Account ID Not Available" });
            }
        }
        /// <summary>
        /// Creates or renames a term category, using an empty OldTermCat to mean create. Unlike
        /// payment types, the names are not trimmed, and the only duplicate check is
        /// CheckTermsCategoryExist. No user activity is recorded.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveTermCategory(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string tenantID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    string newTermCat = collection["NewTermCat"];
                    string oldTermCat = collection["OldTermCat"];
                    if (!lookupValuesManager.CheckTermsCategoryExist(tenantID, oldTermCat, newTermCat))
                    {
                        // A create queues no message. Only a rename notifies other readers,
                        // through the message built below.
                        if (string.IsNullOrEmpty(oldTermCat))
                        {
                            lookupValuesManager.AddTermsCategory(tenantID, newTermCat, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                        }
                        else
                        {
                            // The update runs before the message is queued. If queueing throws,
                            // the rename is kept, and the caller gets the exception text.
                            lookupValuesManager.UpdateTermsCategory(tenantID, oldTermCat, newTermCat, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                            string message = "";

                            message = message + "<Message>";
                            message = message + "<TenantID>" + tenantID + "</TenantID>";
                            message = message + "<NewTermCategory>" + SecurityElement.Escape(newTermCat) + "</NewTermCategory>";
                            message = message + "<OldTermCategory>" + SecurityElement.Escape(oldTermCat) + "</OldTermCategory>";
                            message = message + "<RelationalData>TermCategory</RelationalData>";
                            message = message + "<Operation>Update</Operation>";
                            message = message + "</Message>";
                            General.General objGeneral = new General.General();
                            objGeneral.AddMessage(message);
                        }
                        return Json(new { success = true, message = "Saved" });
                    }
                    return Json(new { success = false, message = "Term Category Exist" });
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog eContractserrorLog = new eContracts365ErrorLog();
                    // Term category errors are logged under the eContractsSettings module, while
                    // the payment type actions log under eContractsWebsite.
                    eContractserrorLog.LogError(ex, "SettingsController : SaveTermCategory", Session["AccountID"].ToString(), LogPriority.atLow.ToString(), ModuleType.eContractsSettings.ToString(), LogType.bException.ToString());
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json(new { success = false, message = "Account ID Not Available" });
            }
        }
        /// <summary>
        /// Follows the same sequence as DeletePaymentType: delete, build an escaped XML message,
        /// then queue it. No user activity record is written here.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteTermCategory(string termCat)
        {
            try
            {
                if (Session["AccountID"] != null)
                {
                    string tenantID = Convert.ToString(Session["AccountID"]);
                    new LookupValuesManager().DeleteTermsCategory(tenantID, termCat, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                    string message = "";
                    message = message + "<Message>";
                    message = message + "<TenantID>" + tenantID + "</TenantID>";
                    // The category name is escaped, so a name like "Terms & Conditions" becomes
                    // "Terms &amp; Conditions" inside the XML.
                    message = message + "<TermCategory>" + SecurityElement.Escape(termCat) + "</TermCategory>";
                    message = message + "<RelationalData>TermCategory</RelationalData>";
                    message = message + "<Operation>Delete</Operation>";
                    message = message + "</Message>";
                    General.General objGeneral = new General.General();
                    objGeneral.AddMessage(message);
                    // Returns the same strings as DeletePaymentType, so a client can handle both
                    // delete actions the same way.
                    return Json("Deleted", JsonRequestBehavior.AllowGet);
                }
                else
                {
                    return Json("Not Found", JsonRequestBehavior.DenyGet);
                }
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog eContractserrorLog = new eContracts365ErrorLog();
                eContractserrorLog.LogError(ex, "SettingsController : DeleteTermCategory", Session["AccountID"].ToString(), LogPriority.atLow.ToString(), ModuleType.eContractsSettings.ToString(), LogType.bException.ToString());
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }
        }

    }
}
