/*
 * Backs the tenant settings pages: feature switches, contract fields, contract statuses and
 * contract type activation. Each action takes the tenant from Session["AccountID"], builds a fresh
 * LookupValuesManager and reads or writes that tenant's records through it, so the session is the
 * only state the actions share. Page actions hand entities to views or put them in ViewBag. The
 * PUT and POST actions carry [AntiForgeryToken] and answer with JSON, either a
 * success/errorMessage object or a bare string. Most failures are written to eContracts365ErrorLog
 * with the action name and tenant before a fallback view, redirect or error reply is returned.
 */
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.ProjectManager;
using Cyvivik.eContracts365.ReportManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.WorkflowManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Lists the tenant's features; if the lookup or view rendering throws, the error is logged
        /// as Critical and the view still renders, with an empty list when no features were loaded.
        /// </summary>
        public ActionResult ManageFeatures()
        {
            IEnumerable<FeaturesEntity> features = null;
            try
            {
                string accountID = Convert.ToString(Session["AccountID"]);
                LookupValuesManager lookupValuesManager = new LookupValuesManager();

                features = lookupValuesManager.GetAllFeatures(accountID);
                return View(features);
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog errorLog = new eContracts365ErrorLog();
                errorLog.LogError(ex, "SettingsController : ManageFeatures",
                    Convert.ToString(Session["AccountID"]), LogPriority.Critical.ToString(), ModuleType.SettingsManageFeatures.ToString(), LogType.Exception.ToString());

                // features is still null here when GetAllFeatures itself threw, so the view gets
                // an empty list instead of a null model.
                if (features == null)
                {
                    features = new List<FeaturesEntity>();
                }

                return View(features);
            }

        }

        [System.Web.Mvc.HttpPut]
        [AntiForgeryToken]
        public ActionResult UpdateFeature(FormCollection collection)
        {
            try
            {
                if (Session["AccountID"] != null)
                {
                    string AccountID = Convert.ToString(Session["AccountID"]);
                    // A session value of the literal text "undefined" counts as no account and
                    // gets the same "Unable to Update" reply as a failed save.
                    if (AccountID != "undefined")
                    {


                        string RowKey = collection["RowKey"];
                        string Status = collection["Status"];
                        string Username = collection["username"];

                        LookupValuesManager lookupValuesManager = new LookupValuesManager();
                        // If this lookup returns null, the assignments below throw and the catch
                        // answers "Internal Server Error." without saving anything.
                        FeaturesEntity ss = lookupValuesManager.GetFeaturesByRowKey(AccountID, RowKey);
                        ss.PartitionKey = AccountID;
                        ss.RowKey = RowKey;
                        ss.Status = Status;
                        // The posted configuration arrives HTML-encoded and is stored decoded, so
                        // "&lt;b&gt;" is saved as "<b>".
                        ss.Configuration = HttpUtility.HtmlDecode(collection["Configuration"]);

                        // Only "ON" and "OFF" stamp a time and user; any other status is still
                        // saved, but neither the activation nor the deactivation fields change.
                        if (Status == "ON")
                        {
                            ss.Activated = DateTime.UtcNow;
                            ss.ActivatedBy = Username;
                        }
                        else if (Status == "OFF")
                        {
                            ss.DeActivated = DateTime.UtcNow;
                            ss.DeActivatedBy = Username;
                        }

                        // The follow-up steps below run only after the feature record is saved. If
                        // one of them throws, the new status stays saved but the caller still
                        // receives "Internal Server Error.".
                        if (lookupValuesManager.UpdateFeatureEntity(AccountID, RowKey, ss))
                        {

                            // Turning off the feature with RowKey 24 builds an XML message naming
                            // the tenant, the UpdateCustomMetadata operation and ContractType, and
                            // passes it to AddMessage.
                            if (RowKey == "24" && Status == "OFF")
                            {
                                string strMsg = "";

                                strMsg = strMsg + "<Message>";
                                strMsg = strMsg + "<TenantID>" + AccountID + "</TenantID>";
                                strMsg = strMsg + "<Operation>UpdateCustomMetadata</Operation>";
                                strMsg = strMsg + "<RelationalData>ContractType</RelationalData>";
                                strMsg = strMsg + "</Message>";

                                General.General genAdd = new General.General();
                                genAdd.AddMessage(strMsg);
                            }



                            // Turning off the feature with RowKey 39 deletes each of the tenant's
                            // integration settings except those with IntegrationType
                            // "ADUserProfile"; a null result from the lookup skips the deletion.
                            if (RowKey == "39" && Status == "OFF")
                            {
                                General.General general = new General.General();
                                IEnumerable<IntegrationSettingsEntity> integrationSettings = general.GetIntegrationSettings(Session["AccountID"].ToString());
                                if (integrationSettings != null)
                                {
                                    foreach (IntegrationSettingsEntity setting in integrationSettings)
                                    {
                                        if (setting.IntegrationType != "ADUserProfile")
                                        {
                                            general.DeleteIntegrationSettings(Session["AccountID"].ToString(), setting.RowKey);
                                        }
                                    }
                                }
                            }
                            return Json(new { success = true, errorMessage = "Updated" });


                        }
                        else
                        {
                            return Json(new { success = false, errorMessage = "Unable to Update" });
                        }
                    }
                    else
                    {
                        return Json(new { success = false, errorMessage = "Unable to Update" });
                    }
                }
                else
                {
                    return Json(new { success = false, errorMessage = "Account ID not available" });
                }
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog errorLog = new eContracts365ErrorLog();
                errorLog.LogError(ex, "SettingsController : UpdateFeature",
                    Convert.ToString(Session["AccountID"]), LogPriority.Critical.ToString(), ModuleType.SettingsManageFeatures.ToString(), LogType.Exception.ToString());

                return Json(new { success = false, errorMessage = "Internal Server Error." });
            }
        }

        /// <summary>
        /// Resolves the current user only while the session has no CurrentUserId, so the lookup
        /// runs at most once per session; the view is returned either way.
        /// </summary>
        public ActionResult Index(String UserName)
        {
            if (System.Web.HttpContext.Current.Session["CurrentUserId"] == null)
            {
                GetCurrentUser();
            }

            return View();
        }

        /// <summary>
        /// Uses the same once-per-session user lookup as Index before showing the business areas
        /// view.
        /// </summary>
        public ActionResult BusinessAreas()
        {
            if (System.Web.HttpContext.Current.Session["CurrentUserId"] == null)
            {
                GetCurrentUser();
            }

            return View();
        }

        /// <summary>
        /// Builds the contract fields page: ViewBag gets the order-sorted group names and a group
        /// count, and the model is the tenant's fields outside the basic group, with "&amp;amp;"
        /// decoded. Without an AccountID the plain view is returned; any exception is logged as
        /// High and redirects to the error page.
        /// </summary>
        public ActionResult ContractFields()
        {
            ViewResult vResult = View();

            LookupValuesManager lookupValuesManager = new LookupValuesManager();
            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<ContractFieldGroupsEntity> allContractGroup = null;
                    allContractGroup = lookupValuesManager.GetContractFieldGroups(Convert.ToString(Session["AccountID"]));
                    // After this filter every remaining group is named "Primary Fields", so the
                    // dictionary below keeps at most one entry. For three matching groups with
                    // orders 2, 1 and 3, GroupOrderCount is 3 and GroupNames is ["Primary
                    // Fields"], with the order taken from the first one, 2.
                    allContractGroup = allContractGroup.Where(u => u.FieldGroup == "Primary Fields");
                    if (allContractGroup != null)
                    {
                        @ViewBag.GroupOrderCount = allContractGroup.Count();
                        List<string> list = new List<string>();
                        Dictionary<string, int> dictionary = new Dictionary<string, int>();
                        int i = -1;
                        foreach (var item in allContractGroup)
                        {
                            if (!string.IsNullOrEmpty(item.FieldGroup) && dictionary.ContainsKey(item.FieldGroup) == false)
                            {
                                // Convert.ToInt32 throws on an Order value it cannot convert,
                                // which ends in the error redirect; for duplicate group names only
                                // the first Order is kept.
                                dictionary.Add(item.FieldGroup, Convert.ToInt32(item.Order));
                                i++;
                            }
                        }
                        // Sorting by the stored Order value gives the sequence in which the view
                        // lists the group names.
                        foreach (var item in dictionary.OrderBy(pair => pair.Value))
                        {
                            list.Add(item.Key);
                        }
                        @ViewBag.GroupNames = list;
                    }
                    else
                    {
                        @ViewBag.GroupOrderCount = 0;
                    }

                    IEnumerable<ContractFieldsEntity> customContractGroup = lookupValuesManager.GetContractFieldsWithoutBasicGroup(Convert.ToString(Session["AccountID"]));
                    List<ContractFieldsEntity> allCustomContractGroup = new List<ContractFieldsEntity>();
                    foreach (ContractFieldsEntity cid in customContractGroup)
                    {
                        cid.FieldDisplayName = Regex.Replace(cid.FieldDisplayName, "/&amp;/g", "&");
                        cid.FieldName = Regex.Replace(cid.FieldName, "/&amp;/g", "&");
                        // The do-while repeats until no "&amp;" remains, so text encoded more than
                        // once is fully decoded: "R&amp;amp;D" becomes "R&amp;D" after the first
                        // pass and "R&D" after the second.
                        do
                        {
                            cid.FieldDisplayName = cid.FieldDisplayName.Replace("&amp;", "&");
                        } while (cid.FieldDisplayName.IndexOf("&amp;") > -1);

                        do
                        {
                            cid.FieldName = cid.FieldName.Replace("&amp;", "&");
                        } while (cid.FieldName.IndexOf("&amp;") > -1);

                        allCustomContractGroup.Add(cid);
                    }

                    IEnumerable<FeaturesEntity> features;
                    features = lookupValuesManager.GetAllFeatures(Convert.ToString(Session["AccountID"]));

                    // Group names are blanked only when the tenant has features and none of them
                    // is RowKey "19" with Status "ON"; a tenant with no features at all keeps its
                    // group names.
                    if (features.Count() > 0)
                    {
                        features = features.Where(Fet => Fet.RowKey == "19" && Fet.Status == "ON");
                        if (features.Count() == 0)
                        {
                            allCustomContractGroup.ForEach(F =>
                            {
                                F.CustomFieldsGroupName = "";
                            });
                        }
                    }


                    vResult = View(allCustomContractGroup);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog errorLog = new eContracts365ErrorLog();
                    // AccountID was checked for null before the try block, so ToString is safe in
                    // this handler.
                    errorLog.LogError(ex, "SettingsController : ContractFields",
                        Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.ContractFields.ToString(), LogType.Exception.ToString());

                    return RedirectToAction("Index", "Error/Index", new { errorCode = "Error code: 1001, this is an error!" });
                }
            }
            else
            {
                vResult = View();
            }



            return vResult;
        }

        public ActionResult ContractNumber()
        {
            return View();
        }

        /// <summary>
        /// Loads the tenant's contract statuses for the four stages Pipeline, Current, Inactive and
        /// Past, each sorted by CLMOrder, into ViewBag. Without an AccountID the view renders with
        /// no stage lists. Any exception redirects to the error page without being logged.
        /// </summary>
        public ActionResult ContractStatus()
        {
            try
            {
                LookupValuesManager lookupValuesManager = new LookupValuesManager();
                if (Session["AccountID"] != null)
                {
                    LegalEntity userCollection = lookupValuesManager.GetCompanyProfile(Convert.ToString(Session["AccountID"]));
                    IEnumerable<ContractStatusEntity> projects = lookupValuesManager.GetContractStatusByStageAll(Convert.ToString(Session["AccountID"]), "Pipeline");
                    @ViewBag.Pipeline = projects.OrderBy(a => a.CLMOrder);
                    IEnumerable<ContractStatusEntity> draftings = lookupValuesManager.GetContractStatusByStageAll(Convert.ToString(Session["AccountID"]), "Current");
                    @ViewBag.Current = draftings.OrderBy(a => a.CLMOrder);
                    IEnumerable<ContractStatusEntity> Approval = lookupValuesManager.GetContractStatusByStageAll(Convert.ToString(Session["AccountID"]), "Inactive");
                    @ViewBag.Inactive = Approval.OrderBy(a => a.CLMOrder);
                    IEnumerable<ContractStatusEntity> OtherStage = lookupValuesManager.GetContractStatusByStageAll(Convert.ToString(Session["AccountID"]), "Past");
                    @ViewBag.Past = OtherStage.OrderBy(a => a.CLMOrder);

                    return View();
                }
                else
                {
                    return View();
                }

            }
            catch (Exception)
            {
                return RedirectToAction("Index", "Error");
            }

        }

        /// <summary>
        /// Sets the Active flag of one contract type and stamps the modification time and posted
        /// user name; "Saved" is returned only when the lookup and update complete without
        /// throwing.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractTypeActiveStatus(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    String strRowKey = collection["RowKey"];
                    String straccountId = Convert.ToString(Session["AccountID"]);
                    String strUsername = collection["Username"];
                    // Convert.ToBoolean accepts "true" or "false" in any letter case, maps a
                    // missing field to false, and throws FormatException on any other text, which
                    // the catch below reports.
                    bool active = Convert.ToBoolean(collection["Active"]);
             
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    ContractTypesEntity cs = new ContractTypesEntity();
                    cs = lookupValuesManager.GetContractTypeDetails(straccountId, strRowKey);
                    cs.Modified = DateTime.UtcNow;
                    cs.ModifiedBy = strUsername;
                    cs.Active = active;
                    lookupValuesManager.UpdateContractType(straccountId, strRowKey, cs);
                }
                catch (Exception ex)
                {
                    string param = string.Join(",", collection);
                    eContracts365ErrorLog errorLog = new eContracts365ErrorLog();
                    errorLog.LogError(ex, "SettingsController : SaveContractTypeActiveStatus", Session["AccountID"].ToString(), LogPriority.Critical.ToString(), ModuleType.ContractFields.ToString(), LogType.Exception.ToString(), param);

                    // On failure the exception's own message is sent back as errorMessage after
                    // logging with the posted form.
                    return Json(new { success = false, errorMessage = ex.Message });
                }

                return Json(new { success = true, errorMessage = "Saved" });
            }
            else
            {
                return Json(new { success = false, errorMessage = "Account ID not available" });
            }
        }

        /// <summary>
        /// Edits one contract status from the posted form and records an "Update" user activity for
        /// it. The reply is a bare JSON string rather than a success object.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        [AntiForgeryToken]
        public ActionResult UpdateStatus(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    ContractStatusEntity cs = new ContractStatusEntity();
                    cs = null;
                    cs = lookupValuesManager.GetContractStatusDetails(Convert.ToString(Session["AccountID"]), collection["RowKey"], "");
                    // When no status matches the posted RowKey nothing is written and no activity
                    // is logged, yet the reply below is still "Saved".
                    if (cs != null)
                    {
                        cs.ContractStatus = collection["Status"];
                        cs.ContractStage = collection["Stage"];
                        cs.Description = collection["Description"];
                        cs.Transition = collection["Transition"];
                        cs.Modified = DateTime.UtcNow;
                        // The session user name is unescaped and then URL-decoded, so a value that
                        // was encoded twice comes back plain: "a%2520b" becomes "a%20b" and then
                        // "a b".
                        cs.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        // Status, stage, description and transition are replaced wholesale from
                        // the form, so a field missing from the post is stored as null.
                        lookupValuesManager.UpdateContractStatus(Convert.ToString(Session["AccountID"]), cs.RowKey, cs);

                        // The activity entry is written only after UpdateContractStatus returns;
                        // if the update throws, the catch replies "Internal Server Error." and no
                        // activity is recorded.
                        UserActivityEntity ud = new UserActivityEntity();

                        ud.ActionType = "Update";
                        ud.Activity = "Edit Contract Status: " + cs.ContractStatus;
                        ud.Object = "Contract Status";
                        ud.ObjectID = cs.RowKey;
                        ud.ParentObject = "Settings";
                        ud.ParentObjectID = "";
                        ud.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        UserActivityManager userActivityManager = new UserActivityManager();
                        userActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), ud);
                    }

                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog errorLog = new eContracts365ErrorLog();
                    errorLog.LogError(ex, "SettingsController : UpdateStatus",
                        Convert.ToString(Session["AccountID"]), LogPriority.Critical.ToString(), ModuleType.SettingsManageFeatures.ToString(), LogType.Exception.ToString());

                    return Json("Internal Server Error.");
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Applies a batch of posted contract statuses: for each one that exists in storage, Active
        /// and ContractStatus are copied onto the stored record, which is merged back into the
        /// ContractStatus table and logged as a user activity.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        [AntiForgeryToken]
        public ActionResult UpdateStatusSubscription(IEnumerable<ContractStatusEntity> legalEntities)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    TableStorageHandler tableStorageHandler = new TableStorageHandler();
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();

                    // A single activity object is shared by the whole loop; its fields are
                    // overwritten for each status before CreateUserActivity is called.
                    UserActivityEntity ud = new UserActivityEntity();
                    UserActivityManager userActivityManager = new UserActivityManager();

                    // A null list makes this loop throw, which the catch answers with "Internal
                    // Server Error."; posted statuses with no stored match are skipped without
                    // notice.
                    foreach (ContractStatusEntity cs in legalEntities)
                    {
                        ContractStatusEntity cs1 = null;
                        // The stored record is loaded first so that only Active, ContractStatus
                        // and the modification stamp change; every other column keeps its stored
                        // value.
                        cs1 = lookupValuesManager.GetContractStatusDetails(Convert.ToString(Session["AccountID"]), cs.RowKey, "");

                        if (cs1 != null)
                        {
                            cs1.Active = cs.Active;
                            cs1.Modified = DateTime.UtcNow;
                            cs1.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            cs1.ContractStatus = cs.ContractStatus;
                            tableStorageHandler.Merge(EntityTableNames.ContractStatus.ToString(), cs1, true);

                            ud.ActionType = "Update";
                            ud.Activity = "Edit Profile: " + cs1.ContractStatus;
                            ud.Object = "Contract Status";
                            ud.ObjectID = cs1.RowKey;
                            ud.ParentObject = "Settings";
                            ud.ParentObjectID = "";
                            ud.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                            userActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), ud);
                        }
                    }

                    // Records merged before an exception stay saved even though the caller then
                    // receives "Internal Server Error.".
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog errorLog = new eContracts365ErrorLog();
                    errorLog.LogError(ex, "SettingsController : UpdateStatusSubscription",
                        Convert.ToString(Session["AccountID"]), LogPriority.Critical.ToString(), ModuleType.SettingsManageFeatures.ToString(), LogType.Exception.ToString());

                    return Json("Internal Server Error.");
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }
    }
}
