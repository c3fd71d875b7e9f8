/*
 * Handles the settings requests for contract field groups and contract fields of the account in
 * Session["AccountID"]. It saves groups and fields, returns their details as JSON, and renders the
 * field-list partial and the contract types view. Each action builds a new LookupValuesManager for
 * the storage work. The save actions then record a UserActivityEntity through UserActivityManager,
 * and field saves may also queue XML messages through General.AddMessage so that contract types
 * are updated elsewhere. Exceptions in the save actions are logged through eContracts365ErrorLog,
 * and the exception message is returned as JSON instead of the normal reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Microsoft.SharePoint.Client;

using Cyvivik.eContracts365.TableEntities;

using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CounterpartyManager;

using System.Web.UI;
using Microsoft.WindowsAzure.Storage.Table;

using Microsoft.IdentityModel.Claims;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ReportManager;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.WorkflowManager;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        #region Save Contract Field Group
        /// <summary>
        /// Creates a group when the posted RowKey is empty and otherwise edits the group with that
        /// RowKey. The reply is JSON "Saved", or the exception message if any step throws.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractFieldGroup(FormCollection collection)
        {
            eContracts365ErrorLog error_log = new eContracts365ErrorLog();

            // Without an AccountID in session none of the work below runs, and the method still
            // falls through to the same "Saved" reply.
            if (Session["AccountID"] != null)
            {
                try
                {
                    string accountId = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager _LookupValuesManager = new LookupValuesManager();

                    ContractFieldGroupsEntity newContractFieldGroups = new ContractFieldGroupsEntity();

                    // The new group's Order comes from the account's existing groups, so they must
                    // be loaded before the entity is filled in.
                    IEnumerable<ContractFieldGroupsEntity> contractFieldGroups = _LookupValuesManager.GetContractFieldGroups(accountId);
                    if (contractFieldGroups != null)
                    {
                        // Only groups of the posted contract type are counted, so groups belonging
                        // to other types do not change the order.
                        contractFieldGroups = contractFieldGroups.Where(u => u.ContractTypeID == collection["ContractTypeID"]);
                        if (contractFieldGroups.Count() == 0)
                        {
                            // A type with no groups yet starts at "2", which matches Count()+2 for
                            // a count of zero. A null list from the lookup also gets "2" below.
                            newContractFieldGroups.Order = "2";
                        }
                        else
                        {
                            // For example, three existing groups for this type give Order "5". The
                            // order is stored as a string, not a number.
                            newContractFieldGroups.Order = Convert.ToString(contractFieldGroups.Count() + 2);
                        }
                    }
                    else
                    {
                        newContractFieldGroups.Order = "2";
                    }

                    newContractFieldGroups.FieldGroup = collection["FieldGroup"];
                    newContractFieldGroups.Description = collection["Description"];
                    newContractFieldGroups.ContractTypeID = collection["ContractTypeID"];

                    // Only the exact text "false" turns the flag off. A missing field (null) or
                    // any other value gives "on".
                    if (collection["ShowInContractForm"] == "false")
                    { 
                        newContractFieldGroups.ShowInContractForm = "off";
                    }
                    else
                    {
                        newContractFieldGroups.ShowInContractForm = "on";
                    }

                    // An empty or missing RowKey selects the create path, and any other value is
                    // treated as the key of an existing group.
                    if (String.IsNullOrEmpty(collection["RowKey"]))
                    {


                        _LookupValuesManager.AddContractFieldGroup(Session["AccountID"].ToString(), newContractFieldGroups);

UserActivityEntity userActivity = new UserActivityEntity();

userActivity.ActionType = "Create";
userActivity.Activity = "Create New Group: " + newContractFieldGroups.FieldGroup;
userActivity.Object = "Contract Field Groups";
userActivity.ObjectID = newContractFieldGroups.RowKey;
userActivity.ParentObject = "Settings";
userActivity.ParentObjectID = "";
// The session user name goes through two decoding passes, Uri.UnescapeDataString and then
// HttpUtility.UrlDecode. A missing name becomes an empty string through Convert.ToString.
userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);

                    }
                    else
                    {
                        // The stored group is read before it is overwritten so that its old name
                        // can still be found in the contract type metadata below.
                        ContractFieldGroupsEntity oldContractFieldGroups = _LookupValuesManager.GetContractFieldGroupDetails(Session["AccountID"].ToString(), collection["RowKey"]);

                        ContractTypesEntity currentContractTypes = _LookupValuesManager.GetContractTypeDetails(Session["AccountID"].ToString(), newContractFieldGroups.ContractTypeID);

                        if (currentContractTypes != null)
                        {
                            string currentContractMetadata = currentContractTypes.Metadata;
                            // String.Replace changes every occurrence of the old tag. For example,
                            // "<FieldGroup>Dates</FieldGroup>" becomes "<FieldGroup>Key
                            // Dates</FieldGroup>", which keeps the type's fields attached to the
                            // renamed group.
                            currentContractMetadata = currentContractMetadata.Replace("<FieldGroup>" + oldContractFieldGroups.FieldGroup + "</FieldGroup>", "<FieldGroup>" + newContractFieldGroups.FieldGroup + "</FieldGroup>");

                            // The rewritten metadata is saved on the contract type named by the
                            // posted ContractTypeID. If that type is not found, the metadata step
                            // and its activity record are skipped.
                            _LookupValuesManager.UpdateContractTypeMetadata(Session["AccountID"].ToString(), newContractFieldGroups.ContractTypeID, currentContractMetadata, currentContractTypes);


                            var user_activity = new UserActivityEntity();

                            user_activity.ActionType = "Update";
                            user_activity.Activity = "Edit Matadata: " + currentContractTypes.ContractType;
                            user_activity.Object = "Contract Type Matadata";
                            user_activity.ObjectID = currentContractTypes.RowKey;
                            user_activity.ParentObject = "Settings";
                            user_activity.ParentObjectID = "";
                            user_activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), user_activity);
   }

                        // An edit keeps the group's stored position, so the Order computed above
                        // only takes effect for new groups.
                        newContractFieldGroups.Order = oldContractFieldGroups.Order;

                        // The group itself is updated only after the metadata rename, under the
                        // posted RowKey.
                        _LookupValuesManager.UpdateContractFieldGroup(Session["AccountID"].ToString(), collection["RowKey"], newContractFieldGroups);

                        var user_Activity = new UserActivityEntity();

                        user_Activity.ActionType = "Update";
                        // The activity text uses the old group name, so the log shows which group
                        // was renamed.
                        user_Activity.Activity = "Edit Group: " + oldContractFieldGroups.FieldGroup;
                        user_Activity.Object = "Contract Field Groups";
                        user_Activity.ObjectID = oldContractFieldGroups.RowKey;
                        user_Activity.ParentObject = "Settings";
                        user_Activity.ParentObjectID = "";
                        user_Activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), user_Activity);
                    }
                }catch(Exception ex)
                {
                    
                    // With a single element, string.Join returns that element's string form and
                    // adds no separator.
                    string parm = string.Join(",", new object[] { collection });

                    if (error_log == null)
                    {
                        error_log = new eContracts365ErrorLog();
                    }

                    error_log.LogError(ex, "SettingsController : SaveContractFieldGroup", Session["AccountID"].ToString(), Convert.ToString(LogPriority.High), Convert.ToString(ModuleType.Settings), Convert.ToString(LogType.Error), parm);
                    
                    // The exception message is returned as the JSON payload, so the client must
                    // tell it apart from the "Saved" text.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                
                }

            }

            return Json("Saved");
        }
        #endregion
        #region Save Contract Field
        /// <summary>
        /// Creates a contract field when RowKey is empty and otherwise updates the field with that
        /// RowKey. On the create path it may attach the field to contract types; on the edit path
        /// it may update types or queue messages. The response is the entity built from the form,
        /// or the exception message.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractField(FormCollection collection)
        {
            ContractFieldsEntity newContractFields = new ContractFieldsEntity();
            eContracts365ErrorLog error_log = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                string activity_action = "";
                string activity = "";

                try
                {

                    LookupValuesManager _LookupValuesManager = new LookupValuesManager();

                    newContractFields.FieldDisplayName = collection["FieldDisplayName"];
                    string cleanedInput = newContractFields.FieldDisplayName;
                    // Each run of characters outside letters, digits and underscore becomes one
                    // space. For example, "Net Value (USD)" becomes "Net Value USD ".
                    cleanedInput = Regex.Replace(cleanedInput, @"[^a-zA-Z0-9_]+", " "); ;
                    // Removing the spaces gives the internal name, so "Net Value (USD)" is stored
                    // as "NetValueUSD". A display name made only of symbols gives an empty
                    // FieldName.
                    newContractFields.FieldName = cleanedInput.Replace(" ", string.Empty);
                    newContractFields.FieldType = collection["FieldType"];
                    newContractFields.DefaultField = collection["DefaultField"];
                    newContractFields.ChoiceValues = collection["ChoiceValues"];
                    newContractFields.FieldGroup = collection["FieldGroup"];
                    newContractFields.Description = collection["Description"];
                    newContractFields.FeaturedMetadata = collection["FeaturedMetadata"];
                    newContractFields.FinancialField = collection["FinancialField"];
                    newContractFields.FieldHelp = collection["FieldHelp"];
                    newContractFields.Country = collection["Country"];
                    newContractFields.CommentYes = collection["CommentYes"];
                    newContractFields.CommentNo = collection["CommentNo"];
                    newContractFields.CommentRequired = collection["CommentRequired"];
                    newContractFields.HelpText = collection["HelpText"];
                    // A missing or empty value for this and the next two form-visibility settings
                    // defaults to "Show".
                    newContractFields.Newform = (collection["Newform"] != null && collection["Newform"] != "") ? collection["Newform"] : "Show";
                    newContractFields.Finalizingfrom = (collection["Finalizingfrom"] != null && collection["Finalizingfrom"] != "") ? collection["Finalizingfrom"] : "Show";
                    newContractFields.Closeoutform = (collection["Closeoutform"] != null && collection["Closeoutform"] != "") ? collection["Closeoutform"] : "Show";
                    // Only a missing DefaultURL is replaced with an empty string; an empty posted
                    // value is kept as it is.
                    newContractFields.DefaultURL = (collection["DefaultURL"] != null) ? collection["DefaultURL"] : "";

                    newContractFields.Created = DateTime.UtcNow;
                    newContractFields.Modified = DateTime.UtcNow;

                    newContractFields.CreatedBy = "";
                    newContractFields.ModifiedBy = "";

                    // Unlike groups, the field's Order is taken from the form as posted and is not
                    // computed here.
                    newContractFields.Order = collection["Order"];
                    newContractFields.CustomFieldsGroupName = (collection["CustomFieldsGroupName"] != null && collection["CustomFieldsGroupName"] != "") ? collection["CustomFieldsGroupName"] : "";

                    string newTenantID = Convert.ToString(Session["AccountID"]);

                    if (String.IsNullOrEmpty(collection["RowKey"]))
                    {
                        activity_action = "Create";
                        activity = "Create";

                        // Fields already stored under the derived name are looked up so that a new
                        // field does not reuse the name.
                        IEnumerable<ContractFieldsEntity> currentContractFields = _LookupValuesManager.GetContractFieldsbyFieldName(newTenantID, newContractFields.FieldName);
                        if (currentContractFields.Count() > 0)
                        {
                            // The number of entries found is appended as a suffix. For example,
                            // two entries for "NetValueUSD" make the new name "NetValueUSD2".
                            newContractFields.FieldName = newContractFields.FieldName + currentContractFields.Count().ToString();
                        }

                       // Contract types are attached only if the add reports success and
                       // ContractTypes was posted.
                       bool success = _LookupValuesManager.AddContractField(newTenantID, newContractFields);

                       if (success && !String.IsNullOrEmpty(collection["ContractTypes"]))
                       {
                           // The field is read back by its final name to get its RowKey. If it is
                           // not found, an empty id is passed on to the contract-type update.
                           ContractFieldsEntity contractFieldsDetails = _LookupValuesManager.GetContractFieldDetailsByName(newTenantID, newContractFields.FieldName);
                           string fieldId = contractFieldsDetails != null ? contractFieldsDetails.RowKey : "";
                           string types = collection["ContractTypes"];
                           if (types != "")
                           {
                               _LookupValuesManager.UpdateContractTypeForNewFields(newTenantID, types, newContractFields, fieldId);
                           }
                       }
                       // The check uses the final name, so only a field named exactly
                       // "BusinessArea" queues the SwitchBusinessArea message; a suffixed name
                       // such as "BusinessArea1" does not.
                       if (newContractFields.FieldName == "BusinessArea") {
                           string messageBody = "";
                           messageBody += "<Message>";
                           messageBody += "<TenantID>" + newTenantID + "</TenantID>";
                           messageBody += "<RelationalData>SwitchBusinessArea</RelationalData>";
                           messageBody += "<Operation>Add</Operation>";
                           messageBody += "</Message>";
                           new General.General().AddMessage(messageBody);
                       }
                    }
                    else
                    {
                        // The field record is updated before any contract-type work, so the steps
                        // below run against the new values.
                        _LookupValuesManager.UpdateContractField(newTenantID, collection["RowKey"], newContractFields);
                        // When UpdateAllTypes is exactly "true", every contract type returned for
                        // this field name is updated with the edited field.
                        if(!String.IsNullOrEmpty(collection["UpdateAllTypes"]) && collection["UpdateAllTypes"] =="true")
                        {
                            IEnumerable<ContractTypesEntity> newContractTypesList = null;
                            newContractTypesList = _LookupValuesManager.GetContractTypesAllByFieldName(newTenantID, newContractFields.FieldName);
                            _LookupValuesManager.UpdateContractTypeForEditFields(newTenantID, newContractFields, newContractTypesList);
                        }
                        if (!String.IsNullOrEmpty(collection["ContractTypes"]) )
                        {
                            string types = collection["ContractTypes"];
                            if (types != "")
                            {
                                string messageBody = "";
                                messageBody += "<Message>";
                                messageBody += "<TenantID>" + newTenantID + "</TenantID>";
                                // SecurityElement.Escape turns characters such as <, >, &, quotes
                                // and apostrophes into entities, so the posted type list cannot
                                // break the message's XML.
                                messageBody += "<ContractTypeList>" + System.Security.SecurityElement.Escape(types) + "</ContractTypeList>";
                                messageBody += "<ContractFieldName>" + newContractFields.FieldName + "</ContractFieldName>";
                                messageBody += "<RelationalData>UpdateContractTypeFieldAdd</RelationalData>";
                                messageBody += "<Operation>Add</Operation>";
                                messageBody += "</Message>";
                                new General.General().AddMessage(messageBody);
                            } else if (newContractFields.FieldGroup == "Primary Fields")
                            {
                                string messageBody = "";
                                messageBody += "<Message>";
                                messageBody += "<TenantID>" + newTenantID + "</TenantID>";
                                messageBody += "<Operation>UpdateCustomMetadata</Operation>";
                                messageBody += "<RelationalData>ContractType</RelationalData>";
                                messageBody += "</Message>";
                                new General.General().AddMessage(messageBody);
                            }
                        }
                        else if (newContractFields.FieldGroup == "Primary Fields" && collection["UpdateAllTypes"] != "true")
                        {
                            // This message is queued only when no contract types were posted, the
                            // field belongs to "Primary Fields", and UpdateAllTypes is not "true".
                            string messageBody = "";
                            messageBody += "<Message>";
                            messageBody += "<TenantID>" + newTenantID + "</TenantID>";
                            messageBody += "<Operation>UpdateCustomMetadata</Operation>";
                            messageBody += "<RelationalData>ContractType</RelationalData>";
                            messageBody += "</Message>";
                            new General.General().AddMessage(messageBody);
                        }
                        activity_action = "Update";
                        activity = "Edit";
                    }

                    // Both the create and the edit paths set activity_action, so a save that
                    // reaches this point always writes an activity record.
                    if(!String.IsNullOrEmpty(activity_action))
                    {
                        var userActivity = new UserActivityEntity();

                        userActivity.ActionType = activity_action;
                        // The activity reads, for example, "Create Fields: Net Value (USD)" or
                        // "Edit Fields: Net Value (USD)", using the display name and not the
                        // derived FieldName.
                        userActivity.Activity = activity + " Fields: " + newContractFields.FieldDisplayName;
                        userActivity.Object = "Contract Fields";
                        userActivity.ObjectID = newContractFields.RowKey;
                        userActivity.ParentObject = "Settings";
                        userActivity.ParentObjectID = "";
                        userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                    }



                }
                catch (Exception ex)
                {
                    
                    string parm = string.Join(",", new object[] { collection });

                    if (error_log == null)
                    {
                        error_log = new eContracts365ErrorLog();
                    }

                    error_log.LogError(ex, "SettingsController : SaveContractField", Session["AccountID"].ToString(), Convert.ToString(LogPriority.High), Convert.ToString(ModuleType.Settings), Convert.ToString(LogType.Error), parm);
                    
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                
                }
                
            }

            // On success the client gets the entity as built, including any numeric suffix added
            // to FieldName. Without a session account it gets an empty entity.
            return Json(newContractFields);
        }
        #endregion
        #region Get Contract Field Details
        [HttpGet]
        public ActionResult GetContractFieldDetails(string contractFieldId)
        {
            if (Session["AccountID"] != null)
            {
                
                LookupValuesManager _LookupValuesManager = new LookupValuesManager();
                // The field is looked up by its id for the session account.
                ContractFieldsEntity contractFieldDetails = _LookupValuesManager.GetContractFieldDetails(Convert.ToString(Session["AccountID"]), contractFieldId);


                // Decoding is repeated until no "&amp;" is left, so a name stored as "&amp;amp;"
                // first becomes "&amp;" and then "&". A detail that comes back null throws here,
                // because nothing is checked before the value is used.
                do { contractFieldDetails.FieldDisplayName = contractFieldDetails.FieldDisplayName.Replace("&amp;", "&"); } while (contractFieldDetails.FieldDisplayName.IndexOf("&amp;") > -1);
                do { contractFieldDetails.FieldName = contractFieldDetails.FieldName.Replace("&amp;", "&"); } while (contractFieldDetails.FieldName.IndexOf("&amp;") > -1);

                // AllowGet is needed because this is a GET action and MVC refuses JSON replies to
                // GET requests without it.
                return Json(contractFieldDetails, JsonRequestBehavior.AllowGet);
            }
            return Json("Not Found", JsonRequestBehavior.AllowGet);
            
        }

        [HttpGet]
        public ActionResult GetContractFieldDetailsFromContractType(string fieldName,string contracttypeid)
        {
            if (Session["AccountID"] != null)
            {

                LookupValuesManager _LookupValuesManager = new LookupValuesManager();
                // The field is taken from the contract type's own metadata, not from the field
                // table. First() throws InvalidOperationException when no entry has this
                // FieldName, and nothing here catches it.
                ContractFieldsEntity contractFieldDetails = _LookupValuesManager.GetIEnumContractTypeMetadata(Convert.ToString(Session["AccountID"]),contracttypeid).Where(u=>u.FieldName==fieldName).First();

                return Json(contractFieldDetails , JsonRequestBehavior.AllowGet);
            }
            return Json("Not Found", JsonRequestBehavior.AllowGet);

        }
        #endregion
        #region Get Contract Field Group Details
        [HttpGet]
        public ActionResult GetContractFieldGroupDetails(string groupId)
        {
            if (Session["AccountID"] != null)
            {

                LookupValuesManager _LookupValuesManager = new LookupValuesManager();
                // Whatever the lookup returns for this group id is serialized as it is, with no
                // decoding step.
                ContractFieldGroupsEntity contractFieldDetails = _LookupValuesManager.GetContractFieldGroupDetails(Convert.ToString(Session["AccountID"]), groupId);

                return Json(contractFieldDetails, JsonRequestBehavior.AllowGet);
            }
            return Json("Not Found", JsonRequestBehavior.AllowGet);
            
        }
        #endregion
        #region Load List of Contract Fields In Group

        /// <summary>
        /// Renders the field-list partial for one group and sets the view values that the partial
        /// uses for its group header and checkbox.
        /// </summary>
        public ActionResult ContractsFieldsinGroup(string fieldGroup, string index)
        {

            LookupValuesManager _LookupValuesManager = new LookupValuesManager();
            if (Session["AccountID"] != null)
            {
                try
                {

                    // The list shown is the account's primary-group fields; the fieldGroup
                    // argument is used only for the group header lookup below.
                    IEnumerable<ContractFieldsEntity> primaryGroupFields = _LookupValuesManager.GetContractFieldsPrimaryGroup(Convert.ToString(Session["AccountID"]));

                    List<ContractFieldsEntity> fields = new List<ContractFieldsEntity>();

                    foreach (var item in primaryGroupFields)
                    {
                        // Each stored name is decoded in the same repeated way as in
                        // GetContractFieldDetails before the list is passed to the partial view.
                        do { item.FieldDisplayName = item.FieldDisplayName.Replace("&amp;", "&"); } while (item.FieldDisplayName.IndexOf("&amp;") > -1);
                        do { item.FieldName = item.FieldName.Replace("&amp;", "&"); } while (item.FieldName.IndexOf("&amp;") > -1);

                        fields.Add(item);

                    }



                    // The group name is re-encoded for the view, so "R&D" becomes "R&amp;D". A
                    // null fieldGroup throws here and ends in the error redirect.
                    ViewBag.GroupName = fieldGroup.Replace("&", "&amp;");



                    // fields is never null here, so the group lookup always runs.
                    if (fields != null)
                    {
                        var GroupList = _LookupValuesManager.GetContractFieldGroupDetailsByGroup(Convert.ToString(Session["AccountID"]), fieldGroup);

                        if (GroupList != null)
                        {
                            // Only the stored value "on" yields the "checked" attribute text for
                            // the view's checkbox.
                            if (GroupList.ShowInContractForm == "on")
                            {
                                ViewBag.ShowInContractForm = "checked";
                            }
                            else
                            {
                                ViewBag.ShowInContractForm = "";
                            }

                            
                            ViewBag.GroupID = GroupList.RowKey;
                            ViewBag.GroupOrder = GroupList.Order;
                            // GroupID, GroupOrder and Index are set only when the group is found,
                            // so the partial must handle them being absent.
                            ViewBag.Index = index;
                        }

                    }



                    return PartialView("ContractFieldsByGroup_Partial", fields);
                }
                catch (Exception ex)
                {
                   
                    // Write error log
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : ContractsFieldsinGroup",Session["AccountID"].ToString(),
                                            Convert.ToString(LogPriority.Critical), Convert.ToString(ModuleType.Settings), 
                                            Convert.ToString(LogType.Error), fieldGroup, index);

                    // The error details are kept in the log, and the user is redirected to the
                    // error page with a fixed message.
                    return RedirectToAction("Index", "Error/Index", new { message = "Error code: 1001, this is an error!" });
                }
            }
            else
            {
                // Without a session account the default view is rendered with no model.
                return View();
            }
        }

        #endregion
        #region Load List of Contract Types
        public ActionResult ContractTypes()
        {
            // HttpContext.Session is the same store as Session, so this checks that the current
            // user id is in session before the account check below.
            if (HttpContext.Session["CurrentUserId"] == null)
                GetCurrentUser();

            if (Session["AccountID"] != null)
            {
                
                LookupValuesManager _LookupValuesManager = new LookupValuesManager();
                // All contract types of the account become the view's model. Without an AccountID
                // the view is rendered with no model.
                IEnumerable<ContractTypesEntity> _ContractTypesEntity = _LookupValuesManager.GetContractTypesAll(Convert.ToString(Session["AccountID"]));

                return View(_ContractTypesEntity);
            }
            return View();
        }
        #endregion
            
    }
}
