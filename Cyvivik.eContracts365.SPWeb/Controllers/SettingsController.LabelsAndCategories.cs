/*
 * Handles the tenant-scoped settings actions for term sheet fields, labels and label categories,
 * plus a few pages that only render views. The data actions first read AccountID from the session
 * and pass it as the tenant key to LookupValuesManager, ContractManager or UserActivityManager.
 * When the session has no account they return a JSON status string instead. The save actions
 * choose add or update by whether the posted RowKey is empty, and the label and category saves
 * first look for an existing title ignoring case. Each successful label or category write is
 * followed by a user activity entry. Deletes take two calls: IsDelete false only returns a
 * confirmation message, worded by whether any contract's semicolon-separated Labels value names
 * the affected labels, and IsDelete true performs the removal.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.WorkflowManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    /// <summary>
    /// This controller is used to manage the pages showing in the Resources menu for instance Labels,
    /// Term Sheet Fields, etc.
    /// </summary>
    public partial class SettingsController : Controller
    {
        #region "Term Sheet"
        /// <summary>
        /// This function saves the field to the term sheet (User-defined field, which is available for all
        /// the Users of the application in the contract creation wizard)
        /// </summary>
        /// <param name="collection"></param>
        /// <returns>JSON Result.</returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveTermSheetDetailsField(FormCollection collection)
        {

            // The term sheet field is saved only for a session that carries an account. The posted
            // values are copied into the entity exactly as sent, with no trimming.
            if (Session["AccountID"] != null)
            {
                // An exception from building or storing the field is logged with high priority
                // under the TermSheet module. The client then gets an error string, so every
                // branch of this action answers with a JSON string.
                try
                {
                    // The session AccountID serves as the tenant ID for the add and update calls
                    // below.
                    string strTenantID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    TermSheetDetailsEntity termSheetDetailsEntity = new TermSheetDetailsEntity();
                    termSheetDetailsEntity.TermSheetID = collection["TermSheetId"];
                    termSheetDetailsEntity.TermTitle = collection["TermTitle"];
                    termSheetDetailsEntity.FieldType = collection["FieldType"];
                    termSheetDetailsEntity.Defaultselection = collection["DefaultField"];
                    termSheetDetailsEntity.Choices = collection["ChoiceValues"];
                    termSheetDetailsEntity.Order = collection["Order"];
                    termSheetDetailsEntity.Labels = collection["Labels"];
                    termSheetDetailsEntity.Required = collection["Required"];
                    // An empty or missing RowKey means a new field. Otherwise RowKey names the
                    // stored field to overwrite with the posted values.
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        //To add the Term Sheet Field.
                        lookupValuesManager.AddTermSheetDetailsField(strTenantID, termSheetDetailsEntity);
                    }
                    else
                    {
                        //To update the Term Sheet Field.
                        lookupValuesManager.UpdateTermSheetDetailsField(strTenantID, collection["RowKey"], termSheetDetailsEntity);
                    }

                }
                catch (Exception ex)
                {
                    // The log entry carries the account and module so the failure can be traced to
                    // a tenant.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SaveTermSheetDetailsField", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.TermSheet.ToString(), LogType.Error.ToString());
                    return Json("Internal Server Error.");
                }
                // This line is reached only when the add or update returned without throwing.
                return Json("Saved");
            }
            // Without an AccountID in the session nothing is stored.
            return Json("Account ID Not Available");
        }

        /// <summary>
        /// To get the Term Sheet Firlds.
        /// </summary>
        /// <param name="termShtDtlFieldId"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult GetTermSheetDetailsField(string termShtDtlFieldId)
        {
            // The entity is serialized exactly as LookupValuesManager returns it for this id and
            // tenant.
            if (Session["AccountID"] != null)
            {
                LookupValuesManager lookupValuesManager = new LookupValuesManager();
                TermSheetDetailsEntity termSheetDetailsEntity = lookupValuesManager.GetTermSheetDetailsForField(Convert.ToString(Session["AccountID"]), termShtDtlFieldId);
                // AllowGet is needed because this is a GET action, and MVC's Json result refuses
                // GET requests unless it is set.
                return Json(termSheetDetailsEntity, JsonRequestBehavior.AllowGet);
            }
            // Without a session account the reply is the plain string "Not Found" rather than an
            // entity, so callers must handle both response shapes.
            return Json("Not Found", JsonRequestBehavior.AllowGet);

        }
        #endregion

        #region "Labels"
        /// <summary>
        /// To return the  label view
        /// </summary>
        /// <returns>Enumerable list of labels</returns>
        public ActionResult Labels()
        {
            // With an account, the view gets every label of the tenant as its model. Without one,
            // the view renders with no model.
            if (Session["AccountID"] != null)
            {
                var labels = new LookupValuesManager().GetLabelAll(Convert.ToString(Session["AccountID"]));
                return View(labels);
            }
            return View();
        }
        /// <summary>
        /// This funtion saves the Label(user defined text which gets displayed in the top left yellow tag of the
        /// contract record).
        /// </summary>
        /// <param name="collection"></param>
        /// <returns>JSON Result</returns>
        [HttpPost]
        [ValidateInput(false)]
        [AntiForgeryToken]
        public ActionResult SaveLabel(FormCollection collection)
        {
            // ValidateInput(false) lets titles containing markup characters past request
            // validation. The title is escaped only where it goes into the sync XML below.
            if (Session["AccountID"] != null)
            {
                LookupValuesManager lookupValuesManager = new LookupValuesManager();
                LabelEntity labelEntity = new LabelEntity();
                // The form must post each of these four keys, with the title key spelled as shown.
                // Trim on a missing key throws, and this action has no catch block.
                labelEntity.RowKey = collection["RowKey"].Trim();
                labelEntity.LabelTitle = collection["LableTitle"].Trim();
                labelEntity.LabelColor = collection["LabelColor"].Trim();
                labelEntity.LabelCategory = collection["LabelCategory"].Trim();
                labelEntity.Modified = DateTime.UtcNow;
                // The session user name is unescaped and then URL-decoded. For example, "a%2520b"
                // becomes "a%20b" after the first step and "a b" after the second.
                labelEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                //To search the Label.
                var labels = lookupValuesManager.GetLabelAll(Convert.ToString(Session["AccountID"]));
                // Both lookups run on the full list before it is narrowed. The title match finds
                // any label with the same title, ignoring case. The row-key match finds the label
                // being edited, so its stored title can go into the sync message.
                var searchExistingLabelTitle = labels.FirstOrDefault(a => a.LabelTitle.ToLower() == labelEntity.LabelTitle.ToLower());
                var searchExistingLabelRowKey = labels.FirstOrDefault(a => a.RowKey.ToLower() == labelEntity.RowKey.ToLower());
                // From here on, labels holds only labels whose title equals the new one ignoring
                // case; for example, "Urgent" matches a stored "URGENT". The query is deferred, so
                // each later Count or FirstOrDefault enumerates it again.
                labels = labels.Where(s => s.LabelTitle.ToLower().Equals(labelEntity.LabelTitle.ToLower()));
                // This tests the raw form value, so a RowKey of only spaces takes the edit path,
                // while labelEntity.RowKey holds the trimmed value.
                if (string.IsNullOrEmpty(collection["RowKey"]))
                {
                    if (labels != null)
                    {
                        // A new label is stored only when no label in any category already uses
                        // the same title.
                        if (labels.Count() == 0)
                        {
                            // Created and CreatedBy are filled only on this add path, with the
                            // same decoded user name as ModifiedBy.
                            labelEntity.Created = DateTime.UtcNow;
                            labelEntity.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            //To add the label.
                            lookupValuesManager.AddLabel(Convert.ToString(Session["AccountID"]), labelEntity);

                            //User Activity Logging 
                            UserActivityEntity userActivityEntity = new UserActivityEntity();
                            userActivityEntity.ActionType = "Create";
                            userActivityEntity.Activity = "Create Label: " + labelEntity.LabelTitle + "";
                            userActivityEntity.Object = "Label";
                            // ObjectID is read from the entity after AddLabel has run, so it holds
                            // whatever RowKey the entity has at that point.
                            userActivityEntity.ObjectID = labelEntity.RowKey;
                            userActivityEntity.ParentObject = "Settings";
                            userActivityEntity.ParentObjectID = "";
                            userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);
                            return Json("Saved");
                        }
                        else
                        {
                            // The duplicate reply quotes the rejected title so the client can show
                            // it.
                            return Json("'" + labelEntity.LabelTitle + "' Label Exist");
                        }
                    }
                    else
                    {
                        labelEntity.Created = DateTime.UtcNow;
                        labelEntity.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        //To add the label.
                        lookupValuesManager.AddLabel(Convert.ToString(Session["AccountID"]), labelEntity);
                        //User Activity Logging 
                        UserActivityEntity userActivityEntity = new UserActivityEntity();
                        userActivityEntity.ActionType = "Create";
                        userActivityEntity.Activity = "Create Label: " + labelEntity.LabelTitle + "";
                        userActivityEntity.Object = "Label";
                        userActivityEntity.ObjectID = labelEntity.RowKey;
                        userActivityEntity.ParentObject = "Settings";
                        userActivityEntity.ParentObjectID = "";
                        userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);

                        return Json("Edited");
                    }
                }
                else
                {
                    //Search The Title if Exsting with different Key
                    var label = labels.FirstOrDefault(a => a.LabelTitle.ToLower() == labelEntity.LabelTitle.ToLower() && a.RowKey != collection["RowKey"]);
                    // A clash is ignored when it is the label being edited. So renaming "Urgent"
                    // to "urgent" on the same row is allowed, but taking another row's title is
                    // rejected.
                    if (label == null)
                    {
                        // This repeats the clash test against the first title match in the
                        // unfiltered list. Both comparisons use the untrimmed form RowKey, so it
                        // must equal the stored key exactly.
                        if (searchExistingLabelTitle != null && searchExistingLabelTitle.RowKey != collection["RowKey"])
                        {
                            // This reply carries no title, unlike the other duplicate replies in
                            // this action.
                            return Json("Label Exist");
                        }
                        //To update the Label.
                        lookupValuesManager.UpdateLabel(Convert.ToString(Session["AccountID"]), collection["RowKey"], labelEntity);
                        //Syncs the updated label.
                        string strSytncSPMessage = "";
                        // Builds an XML sync message with the tenant, the new title and the title
                        // stored before this update. SecurityElement.Escape turns characters such
                        // as '<' and '&' into entities, so "A&B" is written as "A&amp;B" and
                        // cannot break the elements.
                        strSytncSPMessage += "<Message>";
                        strSytncSPMessage += "<TenantID>" + SecurityElement.Escape(Convert.ToString(Session["AccountID"])) + "</TenantID>";
                        strSytncSPMessage += "<NewLabelTitle>" + SecurityElement.Escape(labelEntity.LabelTitle) + "</NewLabelTitle>";
                        // The old title comes from the row-key lookup made before UpdateLabel ran.
                        // This line needs a stored label whose RowKey matches the posted one,
                        // ignoring case.
                        strSytncSPMessage += "<OldLabelTitle>" + SecurityElement.Escape(searchExistingLabelRowKey.LabelTitle) + "</OldLabelTitle>";
                        strSytncSPMessage += "<RelationalData>Label</RelationalData>";
                        strSytncSPMessage += "<Operation>Update</Operation>";
                        strSytncSPMessage += "</Message>";
                        // The message is queued only after UpdateLabel returns, so an update that
                        // throws adds no sync message.
                        new General.General().AddMessage(strSytncSPMessage);
                        //User Activity Logging 
                        UserActivityEntity userActivityEntity = new UserActivityEntity();
                        // Edits are logged with ActionType "Update" and an "Edit Label:" text, so
                        // they can be told apart from creations.
                        userActivityEntity.ActionType = "Update";
                        userActivityEntity.Activity = "Edit Label: " + labelEntity.LabelTitle + "";
                        userActivityEntity.Object = "Label";
                        userActivityEntity.ObjectID = labelEntity.RowKey;
                        userActivityEntity.ParentObject = "Settings";
                        userActivityEntity.ParentObjectID = "";
                        userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);
                        return Json("Saved");
                    }
                    else
                    {
                        // Reached when another row already has this title, ignoring case.
                        return Json("'" + labelEntity.LabelTitle + "' Label Exist");
                    }
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }
        /// <summary>
        /// This function saves the new category(example . for overall contract record, purchasing and invoice type of contract)
        /// also the labels will be created under this category.
        /// </summary>
        /// <param name="collection"></param>
        /// <returns>JSON Result</returns>
        [HttpPost]
        [ValidateInput(false)]
        [AntiForgeryToken]
        public ActionResult SaveCategory(FormCollection collection)
        {
            // Like SaveLabel, this action has no catch block, so exceptions from the manager calls
            // propagate.
            if (Session["AccountID"] != null)
            {
                LookupValuesManager lookupValuesManager = new LookupValuesManager();
                LabelCategoryEntity labelCatergoryentity = new LabelCategoryEntity();
                // The category name is trimmed and then URL-decoded, so a posted "Sales%20Ops" is
                // stored as "Sales Ops". The duplicate filter below decodes the same way, so both
                // compare the same form.
                labelCatergoryentity.LabelCategory = HttpUtility.UrlDecode(collection["LabelCategory"].Trim());
                labelCatergoryentity.Modified = DateTime.UtcNow;
                labelCatergoryentity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                // Restrict must be posted; a missing key makes Trim throw.
                labelCatergoryentity.Restrict = collection["Restrict"].Trim();
                IEnumerable<LabelCategoryEntity> labelCategories = lookupValuesManager.GetAllLabelCategories(Convert.ToString(Session["AccountID"]));

                // A null list is treated as "no categories yet": the else branch adds the category
                // without any duplicate check.
                if (labelCategories != null)
                {
                    // The unfiltered list is kept because labelCategories is narrowed next, and
                    // the edit path must still find the stored row by its key.
                    IEnumerable<LabelCategoryEntity> allLabelCategories = labelCategories;
                    // From here labelCategories holds only categories whose decoded name matches
                    // the posted one, ignoring case.
                    labelCategories = labelCategories.Where(s => s.LabelCategory.ToLower().Equals(HttpUtility.UrlDecode(collection["LabelCategory"].Trim()).ToLower()));
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        labelCatergoryentity.Created = DateTime.UtcNow;
                        labelCatergoryentity.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        // A new category is added only when no stored category already has the
                        // name.
                        if (labelCategories.Count() == 0)
                        {
                            //To add the label category.
                            lookupValuesManager.AddLabelCategory(Convert.ToString(Session["AccountID"]), labelCatergoryentity);

                            //User Activity Logging 
                            UserActivityEntity userActivityEntity = new UserActivityEntity();
                            userActivityEntity.ActionType = "Create";
                            userActivityEntity.Activity = "Create Category: " + labelCatergoryentity.LabelCategory + "";
                            userActivityEntity.Object = "Label Category";
                            userActivityEntity.ObjectID = labelCatergoryentity.RowKey;
                            userActivityEntity.ParentObject = "Settings";
                            userActivityEntity.ParentObjectID = "";
                            userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);

                            return Json("Saved");
                        }
                        else
                        {
                            return Json("'" + labelCatergoryentity.LabelCategory + "' Category Exist");
                        }
                    }
                    else
                    {
                        // labelCategories already holds only rows with the same name, so this
                        // yields null when no other row has it. Renaming a category to its own
                        // name in a different case passes. The RowKey comparison here uses the
                        // trimmed form value.
                        if (labelCategories.FirstOrDefault(a => a.LabelCategory.ToLower() == labelCatergoryentity.LabelCategory.ToLower()
                        && a.RowKey != collection["RowKey"].Trim()) == null)
                        {
                            // The stored row is found by exact trimmed key in the full list. When
                            // none matches, this block is skipped and the action still replies
                            // "Edited".
                            var labelCatergory = allLabelCategories.FirstOrDefault(E => E.RowKey == collection["RowKey"].Trim());
                            if (labelCatergory != null)
                            {
                                // The original creator and creation time are carried over. If the
                                // stored row has no CreatedBy, both fall back to this edit's
                                // ModifiedBy and Modified. Both lines test CreatedBy, so the two
                                // values stay paired.
                                labelCatergoryentity.CreatedBy = !string.IsNullOrEmpty(labelCatergory.CreatedBy) ? labelCatergory.CreatedBy : labelCatergoryentity.ModifiedBy;
                                labelCatergoryentity.Created = !string.IsNullOrEmpty(labelCatergory.CreatedBy) ? labelCatergory.Created : labelCatergoryentity.Modified;
                                // The untrimmed RowKey is assigned here, while the lookup above
                                // used the trimmed value.
                                labelCatergoryentity.RowKey = collection["RowKey"];
                                //To update the label category.
                                lookupValuesManager.UpdateLabelCategory(Convert.ToString(Session["AccountID"]), labelCatergoryentity);

                                //User Activity Logging 
                                UserActivityEntity userActivityEntity = new UserActivityEntity();
                                userActivityEntity.ActionType = "Update";
                                userActivityEntity.Activity = "Edit Category: " + labelCatergoryentity.LabelCategory + "";
                                userActivityEntity.Object = "Label Category";

                                userActivityEntity.ObjectID = labelCatergoryentity.RowKey;
                                userActivityEntity.ParentObject = "Settings";
                                userActivityEntity.ParentObjectID = "";
                                userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);

                                // Labels are tied to a category by its name, not its key. So after
                                // a rename, every label found under the previous name, posted as
                                // LabelCategoryPrev, is rewritten one at a time with the new name.
                                // If a call fails partway, the category stays renamed and only
                                // some labels have moved.
                                var labels = lookupValuesManager.GetLabelByCategory(Convert.ToString(Session["AccountID"]), HttpUtility.UrlDecode(collection["LabelCategoryPrev"].Trim()));
                                foreach (var label in labels)
                                {
                                    label.LabelCategory = labelCatergoryentity.LabelCategory;
                                    lookupValuesManager.UpdateLabel(Convert.ToString(Session["AccountID"]), label.RowKey, label);
                                }
                            }
                            return Json("Edited");
                        }
                        else
                        {
                            return Json("'" + labelCatergoryentity.LabelCategory + "' Category Exist");
                        }
                    }
                }
                else
                {
                    // With no category list at all, the category is added directly.
                    labelCatergoryentity.Created = DateTime.UtcNow;
                    labelCatergoryentity.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    //To add the label category.
                    lookupValuesManager.AddLabelCategory(Convert.ToString(Session["AccountID"]), labelCatergoryentity);


                    //User Activity Logging 
                    UserActivityEntity userActivityEntity = new UserActivityEntity();
                    userActivityEntity.ActionType = "Create";
                    userActivityEntity.Activity = "Create Category: " + labelCatergoryentity.LabelCategory + "";
                    userActivityEntity.Object = "Label Category";

                    userActivityEntity.ObjectID = labelCatergoryentity.RowKey;
                    userActivityEntity.ParentObject = "Settings";
                    userActivityEntity.ParentObjectID = "";
                    userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);

                    return Json("Saved");
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }


        }
        /// <summary>
        /// To delete label.
        /// </summary>
        /// <param name="labelId">Label Row Key.</param>
        /// <param name="IsDelete">Type of boolean.</param>
        /// <returns>JSON Result.</returns>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteLabel(string labelId, bool IsDelete)
        {

            // Holds the label title for the confirmation text, with only '<' turned into "&lt;";
            // the activity log below uses the raw title.
            string labelTitle = "";
            // Without a session account nothing is read or deleted.
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    // When GetLabelDetails finds no label, the reply uses the notfound key. Any
                    // exception is logged together with the label id.
                    var label = lookupValuesManager.GetLabelDetails(Convert.ToString(Session["AccountID"]), labelId);

                    if (label != null && label.LabelTitle.Contains('<'))
                    {
                        labelTitle = label.LabelTitle.Replace("<", "&lt;");
                    }
                    else if (label != null)
                    {
                        labelTitle = label.LabelTitle;
                    }
                    if (label != null)
                    {
                        // A call with IsDelete true deletes at once and does not check contracts
                        // again; the contract check runs only for the confirmation call.
                        if (IsDelete == true)
                        {
                            lookupValuesManager.DeleteLabel(Convert.ToString(Session["AccountID"]), labelId);

                            //User Activity Logging 
                            UserActivityEntity userActivityEntity = new UserActivityEntity();
                            userActivityEntity.ActionType = "Delete";
                            // The activity text uses the raw stored title, not the escaped one.
                            userActivityEntity.Activity = "Delete Label: " + label.LabelTitle + "";
                            userActivityEntity.Object = "Label";
                            userActivityEntity.ObjectID = label.RowKey;
                            userActivityEntity.ParentObject = "Settings";
                            userActivityEntity.ParentObjectID = "";
                            userActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);


                            return Json("Label Deleted");

                        }
                        else
                        {
                            var contracts = new ContractManager.ContractManager().GetContracts(Convert.ToString(Session["AccountID"]));
                            // Loads all of the tenant's contracts and keeps those whose Labels
                            // value contains this exact title after splitting on ';', dropping
                            // empty parts and trimming each. For example, " Urgent;;Review " gives
                            // "Urgent" and "Review". This match is case-sensitive, unlike the
                            // title checks in SaveLabel.
                            contracts = contracts.Where(c => c.Labels.Split(';').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim()).Contains(label.LabelTitle));
                            if (contracts != null)
                            {
                                // Only the wording differs. Both replies use the error key, so the
                                // client asks for confirmation in either case.
                                if (contracts.Count() == 0)
                                {
                                    return Json(new
                                    {
                                        error = "Are you sure you want to delete '" + labelTitle + "'?"
                                    });
                                }
                                else
                                {
                                    return Json(new
                                    {
                                        error = "Label you are trying to delete is tagged to Contract Record(s). Are you sure you want to delete '" + labelTitle + "'?"
                                    });
                                }
                            }
                            else
                            {
                                return Json(new
                                {
                                    error = "Are you sure you want to delete '" + labelTitle + "'?"
                                });
                            }
                        }
                    }
                    else
                    {
                        // A missing label is reported under a separate notfound key rather than
                        // error.
                        return Json(new
                        {
                            notfound = "Label not exist."
                        });
                    }
                }
                catch (Exception ex)
                {
                    // The label id is passed to the error log so the failed delete can be traced.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : DeleteLabel", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), labelId);
                    return Json("Internal Server Error.");
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }
        /// <summary>
        /// To delete the label category.
        /// </summary>
        /// <param name="category"></param>
        /// <param name="IsDelete"></param>
        /// <returns></returns>
        [HttpDelete]
        [ValidateInput(false)]
        [AntiForgeryToken]
        public ActionResult DeleteCategory(string category, bool IsDelete)
        {
            // Only '<' is turned into "&lt;" for the confirmation text. The managers receive the
            // raw category name.
            string cat = "";
            // category must not be null. This runs before the session check and outside the try
            // block, so a failure here is not logged by the handler below.
            if (category.Contains('<'))
            {
                cat = category.Replace("<", "&lt;");
            }
            else
            {
                cat = category;
            }
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    // IsDelete true removes the category by name without checking contracts again.
                    if (IsDelete == true)
                    {
                        lookupValuesManager.DeleteLabelCategory(Convert.ToString(Session["AccountID"]), category);
                        return Json("Category Deleted");
                    }
                    else
                    {

                        // Labels are found by category name. Blank titles are dropped and the rest
                        // are trimmed.
                        var labels = lookupValuesManager.GetLabelByCategory(Convert.ToString(Session["AccountID"]), category);
                        string[] labelsArr = labels.Where(i => !string.IsNullOrEmpty(i.LabelTitle.Trim())).Select(i => i.LabelTitle.Trim()).ToArray();
                        ContractManager.ContractManager contractManager = new ContractManager.ContractManager();
                        IEnumerable<ContractsEntity> contracts = null;
                        // Contracts are loaded only when the category has labels. Otherwise
                        // contracts stays null, and the plain confirmation in the else branch is
                        // returned.
                        if (labelsArr.Length > 0)
                        {
                            contracts = contractManager.GetContracts(Convert.ToString(Session["AccountID"]));
                            // A contract counts when any of the category's titles appears among
                            // its trimmed, non-empty ';' parts. For example, titles "A" and "B"
                            // match a contract whose Labels is "C; B".
                            contracts = contracts.Where(d => labelsArr.Any(val => d.Labels.Split(';').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim()).Contains(val)));
                        }
                        if (contracts != null)
                        {
                            // The reply wording depends only on whether at least one contract uses
                            // a label of this category.
                            if (contracts.Count() == 0)
                            {
                                return Json(new
                                {
                                    error = "Are you sure you want to delete '" + cat + "'?"
                                });
                            }
                            else
                            {
                                return Json(new
                                {
                                    error = "Category you are trying to delete is tagged to Contract Record(s). Are you sure you want to delete '" + cat + "'?"
                                });

                            }
                        }
                        else
                        {
                            return Json(new
                            {
                                error = "Are you sure you want to delete '" + cat + "'?"
                            });
                        }

                    }

                }
                catch (Exception ex)
                {
                    // The category name is passed to the error log so the failed call can be
                    // traced.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : DeleteCategory", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), category);
                    return Json("Internal Server Error.");
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        #endregion

        #region "Product"
        /// <summary>
        /// The tenant's product list from General.GetProducts is the view model. Without a session
        /// account the view gets none.
        /// </summary>
        public ActionResult Product()
        {
            if (Session["AccountID"] != null)
            {
                var product = new General.General().GetProducts(Convert.ToString(Session["AccountID"]));
                return View(product);

            }
            return View();
        }
        #endregion
        #region "Blk upload obligation"
        /// <summary>
        /// Renders the view with no session check and no model.
        /// </summary>
        public ActionResult BlkUploadObligation()
        {
            return View();
        }
        #endregion

        #region Counterparty
        /// <summary>
        /// To get the Counterparty View.
        /// </summary>
        /// <returns></returns>
        [FeatureActionFilters]
        public ActionResult Counterparty()
        {
            // Apart from the FeatureActionFilters attribute, nothing is checked here, and the view
            // gets no model.
            return View();
        }
        #endregion

        #region Counterparty Create
        /// <summary>
        /// To get the Counterparty Create View.
        /// </summary>
        /// <returns></returns>
        [FeatureActionFilters]
        public ActionResult CounterpartyDetail()
        {
            // The view is returned with no model; the FeatureActionFilters attribute is the only
            // check on this action.
            return View();
        }
        /// <summary>
        /// To get the Counterparty Contact View.
        /// </summary>
        /// <returns></returns>
        [FeatureActionFilters]
        public ActionResult CounterpartyContacts()
        {
            // The view is returned with no model; the FeatureActionFilters attribute is the only
            // check on this action.
            return View();
        }
        /// <summary>
        /// To get the Counterparty bulk upload View.
        /// </summary>
        /// <returns></returns>
        [FeatureActionFilters]
        public ActionResult BulkCounterpartyCreate()
        {
            // The view is returned with no model; the FeatureActionFilters attribute is the only
            // check on this action.
            return View();
        }
        #endregion
    }
}
