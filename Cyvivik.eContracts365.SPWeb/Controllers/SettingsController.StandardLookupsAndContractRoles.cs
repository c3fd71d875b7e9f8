/*
 * Serves the tenant's settings screens: standard lookup values, contract term types, general
 * settings, contract fields for contract roles, contract roles, and searches over roles and
 * relationships. Each action first reads the tenant id from Session["AccountID"]. It then hands
 * reads and writes to LookupValuesManager or General and answers with JSON, logging any exception
 * through eContracts365ErrorLog. Renaming a standard lookup value or changing a role's contract
 * types or permission also builds an XML message that carries the old and new values. That message
 * goes to General.AddMessage or to the "relationaldata" storage queue. Creating or editing a
 * lookup value also writes a user activity record.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.SharePoint.Client;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Runtime.Caching;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using static Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog;
namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {  

        #region Standard Lookup Values
        //Method is used to Save new/edited Standard Lookup values
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveStandardLookupValue(FormCollection collection)
        {
            // Every action here begins with this session test, because the tenant id scopes every
            // lookup and write. Without it the action returns a JSON failure object instead of
            // touching storage.
            if (Session["AccountID"] != null)
            {
                try
                {
                    var TenantID = Convert.ToString(Session["AccountID"]);
                    Cyvivik.eContracts365.General.LookupValuesManager objStdLkop = new Cyvivik.eContracts365.General.LookupValuesManager();
                    // Trim is called directly on the form values, so a missing field gives null
                    // and throws NullReferenceException. The catch below then returns the
                    // exception text.
                    var NewStandardLookupValue = collection["NewStandardLookupValue"].Trim();
                    var OldStandardLookupValue = collection["OldStandardLookupValue"].Trim();
                    var oLookupType = string.Empty;
                    oLookupType = collection["oLookupType"].Trim();
                    var LookupType = string.Empty;
                    // Maps the label shown on screen to the key used in storage; for example
                    // "Procurement Category" becomes "ProcurementCategory". An unlisted label
                    // leaves LookupType as an empty string, and that is passed on to the manager
                    // unchanged.
                    switch (oLookupType)
                    {
                        case "Area of Modification / Deviation":
                            oLookupType = "Area of Modification / Deviation";
                            LookupType = "AreasofModification";
                            break;
                        case "Send Notices for":
                            oLookupType = "Send Notices for";
                            LookupType = "SendNoticesfor";
                            break;
                        case "Procurement Category":
                            oLookupType = "Procurement Category";
                            LookupType = "ProcurementCategory";
                            break;
                        case "Remedies / Damages":
                            oLookupType = "Remedies / Damages";
                            LookupType = "RemediesorDamages";
                            break;
                        case "Clause Category":
                            oLookupType = "Clause Category";
                            LookupType = "ClauseCategory";
                            break;
                    }
                    // Both old and new values go to the existence check, and saving goes ahead
                    // only when it returns false. Otherwise the else branch reports the clash, for
                    // example "'Goods' Procurement Category Exist".
                    if (!objStdLkop.CheckStandardLookupValueExist(TenantID, OldStandardLookupValue, NewStandardLookupValue, LookupType))
                    {
                        // An empty old value marks a create; a non-empty one marks a rename of
                        // that existing value.
                        if (string.IsNullOrEmpty(OldStandardLookupValue))
                        {
                            // The session user name is unescaped twice, first by
                            // Uri.UnescapeDataString and then by HttpUtility.UrlDecode, so "a%20b"
                            // is stored as "a b". The same decoding is repeated for the activity
                            // UserID.
                            objStdLkop.AddStandardLookupValue(TenantID, NewStandardLookupValue, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))), LookupType);
                            // Records the create in the user activity log under the tenant. The
                            // new value serves as both the object id and part of the activity
                            // text.
                            UserActivityEntity userActivity = new UserActivityEntity();
                            userActivity.ActionType = "Create";
                            userActivity.Activity = "Create " + oLookupType + ": " + NewStandardLookupValue;
                            userActivity.Object = "settings " + oLookupType;
                            userActivity.ObjectID = NewStandardLookupValue;
                            userActivity.ParentObject = "Settings";
                            userActivity.ParentObjectID = "";
                            userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        }
                        else if (OldStandardLookupValue != NewStandardLookupValue)
                        {
                            objStdLkop.UpdateStandardLookupValue(TenantID, OldStandardLookupValue, NewStandardLookupValue, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))), LookupType);
                            // Describes the rename as XML so the old and new values travel
                            // together. Only the user-typed values pass through
                            // SecurityElement.Escape, which turns characters such as & and < into
                            // entities. The tenant id and the mapped lookup key are inserted as
                            // they are.
                            string xmlData = "";
                            xmlData += "<Message>";
                            xmlData += "<TenantID>" + TenantID + "</TenantID>";
                            xmlData += "<NewStandardLookupValue>" + System.Security.SecurityElement.Escape(NewStandardLookupValue) + "</NewStandardLookupValue>";
                            xmlData += "<OldStandardLookupValue>" + System.Security.SecurityElement.Escape(OldStandardLookupValue) + "</OldStandardLookupValue>";
                            xmlData += "<LookupType>" + LookupType + "</LookupType>";
                            xmlData += "<RelationalData>StandardLookupvalue</RelationalData>";
                            xmlData += "<Operation>Update</Operation>";
                            xmlData += "</Message>";
                            Cyvivik.eContracts365.General.General objGeneral = new Cyvivik.eContracts365.General.General();
                            // The message is handed over only after UpdateStandardLookupValue has
                            // returned, so an exception in the update means no message is sent.
                            objGeneral.AddMessage(xmlData);
                            UserActivityEntity userActivity = new UserActivityEntity();
                            userActivity.ActionType = "Update";
                            userActivity.Activity = "Edit " + oLookupType + ": " + NewStandardLookupValue;
                            userActivity.Object = "settings " + oLookupType;
                            userActivity.ObjectID = NewStandardLookupValue;
                            userActivity.ParentObject = "Settings";
                            userActivity.ParentObjectID = "";
                            userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        }
                        // The same success object covers a create, a rename and an unchanged
                        // value.
                        return Json(new { success = true, Message = "Saved" });
                    }
                    else
                    {
                        return Json(new { success = false, Message = "'" + NewStandardLookupValue + "' " + oLookupType + " Exist" });
                    }
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objLog = new eContracts365ErrorLog();
                    // Session["AccountID"] was checked as non-null before the try block, so
                    // ToString here does not dereference null.
                    objLog.LogError(ex, "SettingsController : SaveStandardLookupValue", Session["AccountID"].ToString(), LogPriority.Immediate.ToString(), ModuleType.RequestIntake.ToString(), LogType.Error.ToString());
                    // On failure the client gets the bare exception message string rather than the
                    // { success, Message } object, so callers must handle both shapes.
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                // Without a tenant in session nothing is read or written.
                return Json(new { success = false, Message = "Account ID Not Available" });
            }
        }

        //Gets custom lookup type values.
        public ActionResult GetStandardLookupValuesFieldName(string lookupname)
        {
            // Returns the values for one lookup list, chosen by the lookupname query value.
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager objLookupValuesHelper = new LookupValuesManager();
                    List<LookupType> LookupType = null;
                    // The first four keys go through the shared GetStandardLookupValues with the
                    // same key. The rest each have their own getter. Any other name,
                    // "ClauseCategory" included, leaves LookupType null, and the reply then
                    // carries a null list.
                    switch (lookupname)
                    {
                        case "AreasofModification":
                            LookupType = objLookupValuesHelper.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "AreasofModification");
                            break;
                        case "SendNoticesfor":
                            LookupType = objLookupValuesHelper.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "SendNoticesfor");
                            break;
                        case "ProcurementCategory":
                            LookupType = objLookupValuesHelper.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "ProcurementCategory");
                            break;
                        case "RemediesorDamages":
                            LookupType = objLookupValuesHelper.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "RemediesorDamages");
                            break;
                        case "MilestoneTypes":
                            LookupType = objLookupValuesHelper.GetMilestoneTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "ObligationTypes":
                            LookupType = objLookupValuesHelper.GetObligationTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "AmendmentTypes":
                            LookupType = objLookupValuesHelper.GetAmendmentTypes(Convert.ToString(Session["AccountID"]));
                            break;

                        case "CounterpartyType":
                            LookupType = objLookupValuesHelper.GetCounterpartyTypes(Convert.ToString(Session["AccountID"]));
                            break;

                        case "ContractPricingType":
                            LookupType = objLookupValuesHelper.GetContractPricingTypes(Convert.ToString(Session["AccountID"]));
                            break;

                        case "BillingFrequency":
                            LookupType = objLookupValuesHelper.GetBillingFrequency(Convert.ToString(Session["AccountID"]));
                            break;
                        case "PaymentType":
                            LookupType = objLookupValuesHelper.GetPaymentTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "UnitTypes":
                            LookupType = objLookupValuesHelper.GetUnitTypes(Convert.ToString(Session["AccountID"]));
                            break;
                        case "LicenceTypes":
                            LookupType = objLookupValuesHelper.GetLicenceTypes(Convert.ToString(Session["AccountID"]));
                            break;
                    }
                    // The requested name is echoed beside the list in the reply.
                    var objLookup = new
                    {
                        LookupTypeName = lookupname,
                        LookUpType = LookupType
                    };
                    // The object is serialized to a string by Json.NET and then wrapped again by
                    // Json. The client therefore receives a JSON string whose content must be
                    // parsed a second time.
                    return Json(JsonConvert.SerializeObject(objLookup), JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objLog = new eContracts365ErrorLog();
                    objLog.LogError(ex, "SettingsController : GetStandardLookupValuesFieldName", Session["AccountID"].ToString(), LogPriority.Immediate.ToString(), ModuleType.RequestIntake.ToString(), LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Clause categories have their own endpoint. It returns the serialized list, or the string
        /// "Not Found" when the manager returns null.
        /// </summary>
        public ActionResult ClauseCategory()
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager objLookupValuesHelper = new LookupValuesManager();
                    List<LookupType> LookupType = objLookupValuesHelper.GetStandardLookupValues(Convert.ToString(Session["AccountID"]), "ClauseCategory");
                    // A null list and a missing session both give the same "Not Found" reply. An
                    // empty list is still serialized, as "[]".
                    if (LookupType == null)
                    {
                        return Json("Not Found", JsonRequestBehavior.AllowGet);
                    }
                    else
                    {
                        // As in the lookup endpoint above, the list is serialized twice, once by
                        // Json.NET and then wrapped by Json.
                        return Json(JsonConvert.SerializeObject(LookupType), JsonRequestBehavior.AllowGet);
                    }                    
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objLog = new eContracts365ErrorLog();
                    objLog.LogError(ex, "SettingsController : ClauseCategory", Session["AccountID"].ToString(), LogPriority.Immediate.ToString(), ModuleType.ClauseLibrary.ToString(), LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
        #endregion

        #region ContractTermTypes

        /// <summary>
        /// Renders the contract term types page. The data is loaded and saved through the AJAX
        /// actions below.
        /// </summary>
        public ActionResult ContractTermTypes()
        {
            return View();
        }

        /// <summary>
        /// Switches one contract term type on or off. It loads the record by tenant and RowKey,
        /// stamps the modified time in UTC and the user name taken from the form, and sets the
        /// flag. Convert.ToBoolean accepts "true" or "True", turns a missing value into false, and
        /// throws FormatException for any other text.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractTermTypeActiveStatus(FormCollection collection)
        {
            
            eContracts365ErrorLog objLog = new eContracts365ErrorLog();
            LookupValuesManager objLookup = new LookupValuesManager();

            if (Session["AccountID"] != null)
            {

                try
                {

                    var RowKey = collection["RowKey"];
                    var AccountID = Convert.ToString(Session["AccountID"]);
                    var Username = collection["Username"];
                    var isEnabled = Convert.ToBoolean(collection["isEnabled"]);
                    ContractTermTypeEntity objContractTermtype = new ContractTermTypeEntity();
                    // The record is fetched first so that fields not sent in the form keep their
                    // stored values when the entity is written back.
                    objContractTermtype = objLookup.GetContractTermTypeDetails(AccountID, RowKey);
                    if (objContractTermtype != null)
                    {
                        objContractTermtype.Modified = DateTime.UtcNow;
                        objContractTermtype.ModifiedBy = Username;
                        objContractTermtype.isEnabled = isEnabled;
                    }
                    objLookup.UpdateContractTermType(AccountID, RowKey, objContractTermtype);
                }
                catch (Exception ex)
                {
                    // The form collection is passed to LogError as extra data next to the
                    // exception.
                    var ErrorData = string.Join(",", collection);
                    if (objLog == null)
                    {
                        objLog = new eContracts365ErrorLog();
                    }
                    objLog.LogError(ex, "SettingsController : SaveContractTermTypeActiveStatus", Session["AccountID"].ToString(), LogPriority.Immediate.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), ErrorData);
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }

                // Reached only when the update above did not throw.
                return Json("Setting Saved");
            }
                return Json("Account ID Not Available");
        }

        #endregion

        #region GeneralSettings


        #region View Action Methods

        /// <summary>
        /// Renders the general settings page; SaveGeneralSettings receives its form.
        /// </summary>
        public ActionResult GeneralSettings()
        {
            return View();
        }

        /// <summary>
        /// Renders the integration settings page.
        /// </summary>
        public ActionResult IntegrationSettings()
        {
            return View();
        }

        #endregion // View Action Methods

        #region Form Action Methods
        /// <summary>
        /// Saves the tenant's general settings through HTTP PUT. It loads the stored settings row,
        /// overwrites the listed fields from the form, stamps modified time and user, and writes
        /// the row back.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveGeneralSettings(FormCollection collection)
        {

            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager objLookup = new LookupValuesManager();
                    SettingsEntity objSettingEntity = null;

                    // When no settings exist yet, a new entity is started so the first save
                    // creates the row.
                    objSettingEntity = objLookup.GetSettings(Convert.ToString(Session["AccountID"]));
                    if (objSettingEntity == null)
                    {
                        objSettingEntity = new SettingsEntity();
                    }
                    // PartitionKey and RowKey are both the tenant id, so each tenant has a single
                    // settings row.
                    objSettingEntity.PartitionKey = Convert.ToString(Session["AccountID"]);
                    objSettingEntity.RowKey = Convert.ToString(Session["AccountID"]);
                    // Form values are copied as raw strings. A field missing from the form becomes
                    // null and replaces whatever was stored before.
                    objSettingEntity.DefaultAmendment = collection["DefaultAmendment"];
                    objSettingEntity.ContractRelationshipScope = collection["ContractRelationshipScope"];
                    objSettingEntity.CounterpartyRelationshipScope = collection["CounterpartyRelationshipScope"];
                    objSettingEntity.EnableMilestonesPipeline = collection["EnableMilestonesPipeline"];
                    objSettingEntity.EnableObligationsPipeline = collection["EnableObligationsPipeline"];
                    objSettingEntity.DisplayMissingInformation = collection["DisplayMissingInformation"];
                    objSettingEntity.RestrictHighSecurityTagging = collection["RestrictHighSecurityTagging"];
                    objSettingEntity.Modified = DateTime.UtcNow;
                    objSettingEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    objSettingEntity.AuthorizedSignatory = collection["AuthorizedSignatory"];
                    objSettingEntity.AuthSignatoryRestriction = collection["AuthSignatoryRestriction"];

                    // UpdateSettings reports success as a bool, and the reply text is chosen from
                    // it.
                    bool IsUpdated = objLookup.UpdateSettings(Convert.ToString(Session["AccountID"]), objSettingEntity);
                    if (IsUpdated)
                    {
                        return Json("General Settings is Saved");
                    }
                    else
                    {
                        return Json("Unable to Save");
                    }
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objLog = new eContracts365ErrorLog();
                    objLog.LogError(ex, "SettingsController : SaveGeneralSettings", Convert.ToString(Session["AccountID"]), LogPriority.Immediate.ToString(), ModuleType.RequestIntake.ToString(), LogType.Error.ToString());
                    // Unlike most actions here, this one hides the exception text and returns a
                    // fixed message.
                    return Json("Internal Server Error.");
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Save Field of Contract Role
        /// </summary>
        /// <param name="collection">data object</param>
        /// <returns>Saved field</returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractFieldOfContractRole(FormCollection collection)
        {
            // The entity is built up from the form and returned as the reply, so the client sees
            // the FieldName that was generated for it.
            ContractFieldsEntity oContractFieldsEntity = new ContractFieldsEntity();
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager objLookup = new LookupValuesManager();
                    oContractFieldsEntity.FieldDisplayName = collection["FieldDisplayName"];
                    string vFieldDisplayName = oContractFieldsEntity.FieldDisplayName;
                    // Runs of characters other than letters, digits and underscore become one
                    // space, and all spaces are then removed. "Legal Owner (Primary)" becomes
                    // "Legal Owner Primary " and then "LegalOwnerPrimary". A null display name
                    // makes Regex.Replace throw, which the catch handles.
                    vFieldDisplayName = Regex.Replace(vFieldDisplayName, @"[^a-zA-Z0-9_]+", " ");
                    oContractFieldsEntity.FieldName = vFieldDisplayName.Replace(" ", string.Empty);
                    oContractFieldsEntity.FieldType = collection["FieldType"];
                    oContractFieldsEntity.DefaultField = collection["DefaultField"];
                    oContractFieldsEntity.ChoiceValues = collection["ChoiceValues"];
                    oContractFieldsEntity.FieldGroup = collection["FieldGroup"];
                    oContractFieldsEntity.Description = collection["Description"];
                    oContractFieldsEntity.FieldHelp = collection["FieldHelp"];
                    oContractFieldsEntity.HelpText = collection["HelpText"];
                    // The three form visibility values fall back to "Show" when missing or empty.
                    // DefaultURL and FeaturedMetadata fall back to "" only when missing.
                    oContractFieldsEntity.Newform = collection["Newform"] != null && collection["Newform"] != "" ? collection["Newform"] : "Show";
                    oContractFieldsEntity.Finalizingfrom = collection["Finalizingfrom"] != null && collection["Finalizingfrom"] != "" ? collection["Finalizingfrom"] : "Show";
                    oContractFieldsEntity.Closeoutform = collection["Closeoutform"] != null && collection["Closeoutform"] != "" ? collection["Closeoutform"] : "Show";
                    oContractFieldsEntity.DefaultURL = collection["DefaultURL"] != null ? collection["DefaultURL"] : "";
                    oContractFieldsEntity.FeaturedMetadata = collection["FeaturedMetadata"] != null ? collection["FeaturedMetadata"] : "";
                    oContractFieldsEntity.Created = DateTime.UtcNow;
                    oContractFieldsEntity.Modified = DateTime.UtcNow;
                    oContractFieldsEntity.CreatedBy = "";
                    oContractFieldsEntity.ModifiedBy = "";
                    oContractFieldsEntity.Order = collection["Order"];
                    string TenantID = Convert.ToString(Session["AccountID"]);

                    // An empty RowKey means a new field is added; otherwise the branch below may
                    // update an existing one.
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {


                        // Fields with the generated name are looked up for this tenant, and their
                        // count is appended to the name. If two are found, "LegalOwnerPrimary" is
                        // saved as "LegalOwnerPrimary2".
                        IEnumerable<Cyvivik.eContracts365.TableEntities.ContractFieldsEntity> objFields = objLookup.GetContractFieldsbyFieldName(TenantID, oContractFieldsEntity.FieldName);
                        if (objFields.Count() > 0)
                        {
                            oContractFieldsEntity.FieldName = oContractFieldsEntity.FieldName + objFields.Count();
                        }
                        objLookup.AddContractField(TenantID, oContractFieldsEntity);

                    }

                    else
                    {
                        // Only the literal value "RowKey" selects the update path. Any other
                        // non-empty RowKey leaves storage untouched, but the built entity is still
                        // returned.
                        if (collection["RowKey"] == "RowKey")
                        {
                            // The field is found by the role name with its spaces removed, and its
                            // stored RowKey then targets the update.
                            string roleName = collection["RoleName"].Replace(" ", string.Empty);
                            ContractFieldsEntity objContractFieldType = objLookup.GetContractFieldDetailsForContractRole(TenantID, roleName);
                            objLookup.UpdateContractField(TenantID, objContractFieldType.RowKey, oContractFieldsEntity);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The form collection is logged as extra data next to the exception.
                    var ErrorData = string.Join(",", collection);
                    eContracts365ErrorLog objLog = new eContracts365ErrorLog();
                    objLog.LogError(ex, "SettingsController : SaveContractFieldOfContractRole", Session["AccountID"].ToString(), LogPriority.Immediate.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), ErrorData);
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            return Json(oContractFieldsEntity);
        }

        /// <summary>
        /// Save Contract Term Type
        /// </summary>
        /// <param name="collection">data object</param>
        /// <returns>Saved</returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractTermType(FormCollection collection)
        {
            // Saves a full edit of one contract term type: its name, display name, help text and
            // enabled flag.
            if (Session["AccountID"] != null)
            {

                try
                {
                    LookupValuesManager objLookup = new LookupValuesManager();
                    ContractTermTypeEntity ctEntity = new ContractTermTypeEntity();
                    string RowKey = collection["RowKey"];
                    // The stored record is fetched by RowKey, so its other properties survive the
                    // write-back below.
                    ctEntity = objLookup.GetContractTermTypesById(Convert.ToString(Session["AccountID"]), RowKey);
                    ctEntity.ContractTermName = collection["ContractTermType"];
                    ctEntity.ContractTermDisplayName = collection["ContractTermTypeDisplay"];
                    ctEntity.HelpText = collection["HelpText"];
                    // The flag and ModifiedBy come from the form rather than from the session,
                    // with the same Convert.ToBoolean rules as the active-status action.
                    ctEntity.isEnabled = Convert.ToBoolean(collection["Enabled"]);
                    ctEntity.ModifiedBy = collection["Username"];
                    ctEntity.Modified = DateTime.UtcNow;
                    // The same RowKey used for the fetch addresses the update.
                    objLookup.UpdateContractTermType(Convert.ToString(Session["AccountID"]), RowKey, ctEntity);
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    var ErrorData = string.Join(",", collection);
                    eContracts365ErrorLog objLog = new eContracts365ErrorLog();
                    objLog.LogError(ex, "SettingsController : SaveContractTermType", Session["AccountID"].ToString(), LogPriority.Immediate.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), ErrorData);
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }
        #endregion // Form Action Methods

        #region AJAX Action Methods
        /// <summary>
        /// Creates or edits a contract role. The display name, contract types, description,
        /// permission label and all-types flag come from the form, and isEdit picks whether the
        /// role is updated or created.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractRole(FormCollection ContractRoleCollection)
        {
            eContracts365ErrorLog objLog = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                try
                {
                    // A missing flag converts to false, so a form that omits isEdit takes the
                    // create path.
                    bool isEdit = Convert.ToBoolean(ContractRoleCollection["isEdit"]);
                    bool isContractFieldEdit = Convert.ToBoolean(ContractRoleCollection["isContractFieldEdit"]);
                    ContractRoleEntity objContractRoleEntity = new ContractRoleEntity();

                    objContractRoleEntity.ContractRoleDisplayName = ContractRoleCollection["ContractRoleNameDisplay"];
                    objContractRoleEntity.ContractTypes = ContractRoleCollection["ContractTypes"];
                    objContractRoleEntity.ContractRoleDescription = ContractRoleCollection["ContractRoleDesc"];
                    objContractRoleEntity.PermissionLabel = ContractRoleCollection["PermissionLabel"];
                    objContractRoleEntity.isAllTypes = Convert.ToBoolean(ContractRoleCollection["isAllTypes"]);
                    AccountManager.AccountManager objr = new AccountManager.AccountManager();
                    Cyvivik.eContracts365.General.General objGeneral = new Cyvivik.eContracts365.General.General();
                    string xmlData = "";
                    if (isEdit)
                    {
                        // On edit the submitted role name is kept as it is and used to find the
                        // stored role. That role's RowKey makes the write replace it rather than
                        // add a new one.
                        objContractRoleEntity.ContractRoleName = ContractRoleCollection["ContractRoleName"];
                        var objContractRoleType = objGeneral.GetContractRoleByRoleName(Convert.ToString(Session["AccountID"]), ContractRoleCollection["ContractRoleName"]);
                        objContractRoleEntity.RowKey = objContractRoleType.RowKey;
                        objGeneral.UpdateSettingContractRole(Convert.ToString(Session["AccountID"]), objContractRoleEntity, isEdit);

                        // The XML message is built only for an edit that is not a
                        // contract-field-only edit. It carries previous and new contract types and
                        // old and new permission so both sides can be compared downstream.
                        if (!isContractFieldEdit)
                        {
                            xmlData += "<Message>";
                            xmlData += "<TenantID>" + Session["AccountID"] + "</TenantID>";
                            // Each form value is escaped with SecurityElement.Escape before it
                            // goes into the XML. The tenant id from session is inserted as it is.
                            xmlData += "<ContractRole>" + System.Security.SecurityElement.Escape(ContractRoleCollection["ContractRoleName"]) + "</ContractRole>";
                            xmlData += "<ContractTypes>" + System.Security.SecurityElement.Escape(ContractRoleCollection["ContractTypes"]) + "</ContractTypes>";
                            xmlData += "<PrevContractTypes>" + System.Security.SecurityElement.Escape(ContractRoleCollection["PrevContractTypes"]) + "</PrevContractTypes>";
                            xmlData += "<OldPermission>" + System.Security.SecurityElement.Escape(ContractRoleCollection["OldPermission"]) + "</OldPermission>";
                            xmlData += "<PermissionLabel>" + System.Security.SecurityElement.Escape(ContractRoleCollection["PermissionLabel"]) + "</PermissionLabel>";
                            xmlData += "<RelationalData>ContractRoles</RelationalData>";
                            xmlData += "<Operation>Update</Operation>";
                            xmlData += "</Message>";
                        }
                    }
                    else
                    {

                        // A new role name is reduced in the same way as contract field names, so
                        // "Vendor Manager" becomes "VendorManager". This is the name a later edit
                        // must send back as ContractRoleName.
                        string vContractRoleName = Regex.Replace(ContractRoleCollection["ContractRoleName"], @"[^a-zA-Z0-9_]+", " ");
                        vContractRoleName = vContractRoleName.Replace(" ", string.Empty);
                        objContractRoleEntity.ContractRoleName = vContractRoleName;
                        objGeneral.UpdateSettingContractRole(Convert.ToString(Session["AccountID"]), objContractRoleEntity, isEdit);
                    }

                    // Only the edit path fills xmlData, so creates and contract-field-only edits
                    // send nothing to the queue.
                    if (!string.IsNullOrEmpty(xmlData))
                    {
                        // Sends the message to the storage queue named "relationaldata", after the
                        // role update has already succeeded.
                        QueueStorageHandler objQueueStorageHandler = new QueueStorageHandler("relationaldata");
                        objQueueStorageHandler.InsertMessage(xmlData);
                    }

                    return Json("Saved");

                }
                catch (Exception ex)
                {
                    var ErrorData = string.Join(",", ContractRoleCollection);
                    if (objLog == null)
                    {
                        objLog = new eContracts365ErrorLog();
                    }
                    // The log entry names SaveContractType as the source, so searches of the error
                    // log must use that name for this action.
                    objLog.LogError(ex, "SettingsController : SaveContractType", Session["AccountID"].ToString(), LogPriority.Immediate.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), ErrorData);
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Loads every contract role for the tenant and filters them in memory. The match is a
        /// case-insensitive substring test on the display name.
        /// </summary>
        [HttpGet]
        public ActionResult SearchContractRole(string searchKeyword)
        {
            IEnumerable<Cyvivik.eContracts365.TableEntities.ContractRoleEntity> results = null;
            if (Session["AccountID"] != null)
            {
                try
                {
                    var objr = new Cyvivik.eContracts365.General.General();
                    results = objr.GetContractsByRoleAll(Convert.ToString(Session["AccountID"]));
                    // "man" matches "Vendor Manager", and an empty keyword matches every role. A
                    // null keyword or a role with a null display name throws, and the catch
                    // returns the exception message.
                    results = results.Where(u => u.ContractRoleDisplayName.ToLower().Contains(searchKeyword.ToLower())).ToList();
                    return Json(results, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objLog = new eContracts365ErrorLog();
                    objLog.LogError(ex, "SettingsController : SearchContractRole", Session["AccountID"].ToString(), LogPriority.Immediate.ToString(), ModuleType.RequestIntake.ToString(), LogType.Error.ToString());
                    // Errors come back as a plain string, while success returns an array of roles,
                    // so the client has to tell the two apart.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
        #endregion // AJAX Action Methods

        #endregion

        #region ContractRelationships

        #region View Action Methods

        /// <summary>
        /// Renders the contract relationships page; its search is served by the action below.
        /// </summary>
        public ActionResult ContractRelationships()
        {
            return View();
        }

        /// <summary>
        /// Works the same way as SearchContractRole, but over the tenant's contract relationships,
        /// matching the keyword case-insensitively inside RelationshipType.
        /// </summary>
        [HttpGet]
        public ActionResult SearchContractRelationship(string searchKeyword)
        {
            IEnumerable<Cyvivik.eContracts365.TableEntities.ContractRelationshipEntity> results = null;
            if (Session["AccountID"] != null)
            {
                try
                {
                    var objr = new Cyvivik.eContracts365.General.General();
                    results = objr.GetContractRelationships(Convert.ToString(Session["AccountID"]));
                    // An empty keyword returns every relationship. A null keyword or a null
                    // RelationshipType throws, and the catch returns the exception text instead of
                    // a list.
                    results = results.Where(u => u.RelationshipType.ToLower().Contains(searchKeyword.ToLower())).ToList();
                    return Json(results, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objLog = new eContracts365ErrorLog();
                    objLog.LogError(ex, "SettingsController : SearchContractRelationship", Session["AccountID"].ToString(), LogPriority.Immediate.ToString(), ModuleType.RequestIntake.ToString(), LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        #endregion // View Action Methods
        #endregion
    }
}
