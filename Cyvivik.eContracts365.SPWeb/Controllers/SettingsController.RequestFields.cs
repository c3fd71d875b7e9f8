/*
 * Settings-page actions that list, read and save request fields and request field groups for the
 * account whose ID is held in Session["AccountID"]. Every action first checks that session value
 * and passes it as the account key to each RequestManager call. Read actions fetch entities,
 * repeatedly turn "&amp;" into "&" in field names and display names, and return a view, a partial
 * view or JSON. Save actions build an entity from a posted FormCollection, add it when RowKey is
 * empty and update it otherwise. They may also rewrite request type metadata, record user activity
 * or queue an XML message through General.AddMessage. Caught exceptions are logged with
 * eContracts365ErrorLog and turned into an error redirect or a JSON message.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        #region [Get Views]


        /// <summary>
        /// Builds the request fields settings page, with the fields that have no group as the model
        /// and the "Primary Fields" group data in ViewBag. With no AccountID in session it returns
        /// the view with no model and no ViewBag data.
        /// </summary>
        public ActionResult RequestFields()
        {
            // Starts as a view with no model and is replaced only when the whole try block
            // succeeds.
            var result = View();
            RequestManager.RequestManager _requestManager = new RequestManager.RequestManager();


            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<RequestFieldGroupsEntity> groups = null;
                    groups = _requestManager.GetRequestFieldGroups(Convert.ToString(Session["AccountID"]));
                    // Only groups named exactly "Primary Fields" are kept, so GroupNames ends up
                    // with at most that one name.
                    groups = groups.Where(u => u.FieldGroup == "Primary Fields");
                    List<RequestFieldsEntity> requestFields;

                    if (groups != null)
                    {
                        // Counts every matching row, duplicates included, while GroupNames below
                        // is de-duplicated: two rows named "Primary Fields" give a count of 2 but
                        // a single name.
                        ViewBag.GroupOrderCount = groups.Count();
                        var names = new List<string>();
                        var dict = new Dictionary<string, int>();
                        var index = -1;
                        foreach (var group in groups)
                        {
                            // Empty names are skipped, and for a repeated name only the first
                            // row's Order is used.
                            if (!string.IsNullOrEmpty(group.FieldGroup) && !dict.ContainsKey(group.FieldGroup))
                            {
                                // Convert.ToInt32 returns 0 for a null Order and throws
                                // FormatException for non-numeric text, which sends the request to
                                // the catch block.
                                dict.Add(group.FieldGroup, Convert.ToInt32(group.Order));
                                index++;
                            }
                        }

                        // Names are listed by ascending numeric Order, not in the order the store
                        // returned them.
                        foreach (var pair in dict.OrderBy(pair => pair.Value))
                        {
                            names.Add(pair.Key);
                        }

                        ViewBag.GroupNames = names;
                    }
                    else {
                        ViewBag.GroupOrderCount = 0;
                    }


                    // Fields that belong to no group; each one has its names decoded before it
                    // goes into the model.
                    IEnumerable<RequestFieldsEntity> source = _requestManager.GetRequestFieldsWithoutGroup(Convert.ToString(Session["AccountID"]));
                    requestFields = new List<RequestFieldsEntity>();

                    foreach (RequestFieldsEntity fieldEntity in source)
                    {
                        // Each pass decodes one level of "&amp;". Repeating handles text encoded
                        // more than once, so "&amp;amp;" becomes "&amp;" and then "&".
                        do
                        {
                            // A null FieldDisplayName or FieldName throws NullReferenceException
                            // in these loops, and the whole page then goes to the error redirect.
                            fieldEntity.FieldDisplayName = fieldEntity.FieldDisplayName.Replace("&amp;", "&");
                        } while (fieldEntity.FieldDisplayName.IndexOf("&amp;") > -1);

                        do
                        {
                            fieldEntity.FieldName = fieldEntity.FieldName.Replace("&amp;", "&");
                        } while (fieldEntity.FieldName.IndexOf("&amp;") > -1);

                        // The same entity objects are changed in place and then added to the model
                        // list.
                        requestFields.Add(fieldEntity);
                    }
                    result = View(requestFields); ;
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog _logEntity = new eContracts365ErrorLog();
                    // Logged with High priority under the Settings module; AccountID is known to
                    // be non-null inside this branch.
                    _logEntity.LogError(ex, "SettingsController : RequestFields", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Portal.ToString());

                    // The caller is redirected, with a fixed error text passed as a route value,
                    // rather than shown a partial page.
                    return RedirectToAction("Index", "Error/Index", new { Message = "Error code: 1001, this is an error!" });
                }
            }
            else
            {
                result = View();
            }

            return result;
        }

        /// <summary>
        /// Returns the partial that lists the primary-group fields, plus ViewBag data for the group
        /// named by fieldGroup. The request type comes from the "requesttypeid" query string value.
        /// Without a session it returns a full view with no model.
        /// </summary>
        public ActionResult RequestFieldsinGroup(string fieldGroup, string index)
        {
            RequestManager.RequestManager _requestManager = new RequestManager.RequestManager();

            if (Session["AccountID"] != null)
            {

                // Fetching and decoding happen outside the try block, so an exception here is not
                // logged by this action.
                IEnumerable<RequestFieldsEntity> source = _requestManager.GetRequestFieldsPrimaryGroup(Convert.ToString(Session["AccountID"]));
                List<RequestFieldsEntity> requestFields = new List<RequestFieldsEntity>();

                foreach (RequestFieldsEntity fieldEntity in source)
                {
                    do
                    {
                        fieldEntity.FieldDisplayName = fieldEntity.FieldDisplayName.Replace("&amp;", "&");
                    } while (fieldEntity.FieldDisplayName.IndexOf("&amp;") > -1);

                    do
                    {
                        fieldEntity.FieldName = fieldEntity.FieldName.Replace("&amp;", "&");
                    } while (fieldEntity.FieldName.IndexOf("&amp;") > -1);

                    requestFields.Add(fieldEntity);
                }

                // Set before the lookup, so the partial always has the group name even when
                // GroupID, GroupOrder and Index stay unset.
                ViewBag.GroupName = fieldGroup;

                try
                {
                    if (source != null)
                    {
                        // Looks the group up by account, group name and request type together; the
                        // same group name may resolve to different rows for different request
                        // types.
                        var groupDetails = _requestManager.GetRequestFieldGroupDetailsByGroup(Convert.ToString(Session["AccountID"]), fieldGroup, Request.QueryString["requesttypeid"]);
                        if (groupDetails != null)
                        {
                            ViewBag.GroupID = groupDetails.RowKey;
                            ViewBag.GroupOrder = groupDetails.Order;
                            // Index is passed back unchanged from the caller's argument, only when
                            // group details are found.
                            ViewBag.Index = index;
                        }
                    }
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog _logEntity = new eContracts365ErrorLog();
                    // Logs the group name and index with the error, and then carries on, so the
                    // partial is still returned with whatever ViewBag values were set.
                    _logEntity.LogError(ex, "SettingsController : RequestFieldsinGroup", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Portal.ToString(),  fieldGroup,  index );

                }
                return PartialView("RequestFieldsByGroup_Partial", requestFields);
            }

            return View();

        }
        #endregion

        #region [Save Data]

        /// <summary>
        /// Creates a request field group when the form has no RowKey, or updates the group with
        /// that RowKey. It returns "Saved" as JSON on success or the exception message on failure.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveRequestFieldGroup(FormCollection collection)
        {
            var logEntity = new eContracts365ErrorLog();

            if (Session["AccountID"] != null)
            {
                try
                {
                    string accountId = Convert.ToString(Session["AccountID"]);
                    RequestManager.RequestManager _requestManager = new RequestManager.RequestManager();

                    RequestFieldGroupsEntity requestFieldGroups = new RequestFieldGroupsEntity();

                    // The new group's Order is the number of existing groups for the posted
                    // RequestTypeID plus 2. Three existing groups give "5", and none give "2", so
                    // both branches agree when the count is 0.
                    IEnumerable<RequestFieldGroupsEntity> fieldGroups = _requestManager.GetRequestFieldGroups(accountId);
                    if (fieldGroups != null)
                    {
                        // Exact string match on RequestTypeID; groups of other request types do
                        // not affect the Order.
                        fieldGroups = fieldGroups.Where(u => u.RequestTypeID == collection["RequestTypeID"]);
                        if (fieldGroups.Count() == 0)
                        {
                            requestFieldGroups.Order = "2";
                        }
                        else
                        {
                            requestFieldGroups.Order = Convert.ToString(fieldGroups.Count() + 2);
                        }
                    }
                    else
                    {
                        requestFieldGroups.Order = "2";
                    }
                    requestFieldGroups.FieldGroup = collection["FieldGroup"];
                    requestFieldGroups.Description = collection["Description"];
                    requestFieldGroups.RequestTypeID = collection["RequestTypeID"];

                    // Only the exact posted value "false" turns the flag off; a missing field or
                    // any other text gives "on".
                    if (collection["ShowInRequestForm"] == "false")
                    {
                        requestFieldGroups.ShowInRequestForm = "off";
                    }
                    else
                    {
                        requestFieldGroups.ShowInRequestForm = "on";
                    }


                    if (collection["ShowInRequestForm"] == "false")
                    {
                        requestFieldGroups.ShowInRequestForm = "off";
                    }
                    else
                    {
                        requestFieldGroups.ShowInRequestForm = "on";
                    }



                    //add new item-start
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        // New group path: the computed Order is kept and a "Create" activity is
                        // recorded for the current user.
                        _requestManager.AddRequestFieldGroup(accountId, requestFieldGroups);

                        //Create User Activity
                        UserActivityEntity userActivityEntity = new UserActivityEntity
                        {
                            ActionType = "Create",
                            Activity = "Create New Group: " + requestFieldGroups.FieldGroup,
                            Object = "Request Field Groups",
                            ObjectID = requestFieldGroups.RowKey,
                            ParentObject = "Settings",
                            ParentObjectID = "",
                            UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])))
                        };
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);
                    }
                    //add new item-end
                    //update item-start
                    else
                    {
                        // The stored group is read first because its old name and Order are needed
                        // below; a RowKey with no stored group makes the later property reads
                        // throw, which lands in the catch block.
                        RequestFieldGroupsEntity groupDetails = _requestManager.GetRequestFieldGroupDetails(accountId, collection["RowKey"]);
                        //update metadata
                        var requestTypeInput = _requestManager.GetRequestTypeDetails(accountId, requestFieldGroups.RequestTypeID);
                        if (requestTypeInput != null)
                        {
                            // Renames the group inside the request type's metadata by plain text
                            // replacement of the whole element. For example, old "Legal" and new
                            // "Legal Terms" turn "<FieldGroup>Legal</FieldGroup>" into
                            // "<FieldGroup>Legal Terms</FieldGroup>". Every occurrence is
                            // replaced, and the metadata is written back even when the name did
                            // not change.
                            string requestType = requestTypeInput.Metadata.Replace("<FieldGroup>" + groupDetails.FieldGroup + "</FieldGroup>", "<FieldGroup>" + requestFieldGroups.FieldGroup + "</FieldGroup>");
                            _requestManager.UpdateRequestTypeMetadata(accountId, requestFieldGroups.RequestTypeID, requestType, requestTypeInput);

                            //Create User Activity
                            UserActivityEntity requestTypeMedataLog = new UserActivityEntity
                            {
                                ActionType = "Update",
                                Activity = "Edit Matadata: " + requestTypeInput.RequestType,
                                Object = "Request Type Matadata",
                                ObjectID = requestTypeInput.RowKey,
                                ParentObject = "Settings",
                                ParentObjectID = "",
                                UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])))
                            };
                            // The metadata edit gets its own activity entry, separate from the
                            // group edit below.
                            new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), requestTypeMedataLog);
                        }

                        // An edited group keeps its stored Order; the count-based Order computed
                        // above only applies to new groups.
                        requestFieldGroups.Order = groupDetails.Order;
                        //update field group
                        _requestManager.UpdateRequestFieldGroup(accountId, collection["RowKey"], requestFieldGroups);

                        // The activity text uses the group's name from before the edit.
                        UserActivityEntity userActivityEntity = new UserActivityEntity
                        {
                            ActionType = "Update",
                            Activity = "Edit Group: " + groupDetails.FieldGroup,
                            Object = "Request Field Groups",
                            ObjectID = groupDetails.RowKey,
                            ParentObject = "Settings",
                            ParentObjectID = "",
                            UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])))
                        };
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);
                    }
                    //update item-end
                }
                catch (Exception ex)
                {
                    string data = string.Join(",", collection);
                    if (logEntity == null)
                    {
                        logEntity = new eContracts365ErrorLog();
                    }
                    // This action logs under the Workflow module type with Medium priority.
                    logEntity.LogError(ex, "SettingsController : SaveRequestFieldGroup", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Portal.ToString(), data);
                    // The client tells failure from success by the JSON content: an exception
                    // message here, "Saved" otherwise.
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            // Also reached when there is no session, in which case "Saved" is returned although
            // nothing was written.
            return Json("Saved");

        }

        /// <summary>
        /// Adds or updates a request field from the posted form and returns the resulting entity as
        /// JSON. On a new field it may link the field to request types and queue a message. On an
        /// edit it may update request types and queue a message, and it records user activity.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveRequestField(FormCollection collection)
        {
            RequestFieldsEntity requestFieldsEntity = new RequestFieldsEntity();
            var logEntity = new eContracts365ErrorLog();

            if (Session["AccountID"] != null)
            {
                try
                {
                    RequestManager.RequestManager _requestManager = new RequestManager.RequestManager();
                    requestFieldsEntity.FieldDisplayName = collection["FieldDisplayName"];
                    string fieldName = requestFieldsEntity.FieldDisplayName;
                    // FieldName comes from the display name: each run of characters outside
                    // letters, digits and underscore becomes a space, then all spaces are removed.
                    // "Business Area (EU)" becomes "Business Area EU " and then "BusinessAreaEU".
                    // A missing display name makes Regex.Replace throw, which is returned as a
                    // JSON error.
                    fieldName = Regex.Replace(fieldName, @"[^a-zA-Z0-9_]+", " ");
                    requestFieldsEntity.FieldName = fieldName.Replace(" ", string.Empty);
                    requestFieldsEntity.FieldType = collection["FieldType"];
                    requestFieldsEntity.DefaultField = collection["DefaultField"];
                    requestFieldsEntity.ChoiceValues = collection["ChoiceValues"];
                    requestFieldsEntity.FieldGroup = collection["FieldGroup"];
                    requestFieldsEntity.Required = collection["Required"];
                    requestFieldsEntity.Description = collection["Description"];
                    requestFieldsEntity.FieldHelp = collection["FieldHelp"];
                    requestFieldsEntity.HelpText = collection["HelpText"];
                    requestFieldsEntity.ShowInCreateForm = collection["ShowInCreateForm"];
                    requestFieldsEntity.ShowInEditForm = collection["ShowInEditForm"];
                    requestFieldsEntity.Country = collection["Country"];
                    requestFieldsEntity.CommentYes = collection["CommentYes"];
                    requestFieldsEntity.CommentNo = collection["CommentNo"];
                    requestFieldsEntity.CommentRequired = collection["CommentRequired"];
                    requestFieldsEntity.DefaultURL = collection["DefaultURL"];
                    // Both timestamps are set to the current UTC time on every save, edits
                    // included.
                    requestFieldsEntity.Created = DateTime.UtcNow;
                    requestFieldsEntity.Modified = DateTime.UtcNow;
                    requestFieldsEntity.CreatedBy = "";
                    requestFieldsEntity.ModifiedBy = "";
                    requestFieldsEntity.Order = collection["Order"];

                    string accountId = Convert.ToString(Session["AccountID"]);

                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        // After adding, the field is read back by its derived FieldName to get its
                        // RowKey; an empty string is used when nothing is found.
                        _requestManager.AddRequestField(accountId, requestFieldsEntity);

                        var reqField = _requestManager.GetRequestFieldDetailsByName(accountId, requestFieldsEntity.FieldName);
                        string requestFieldId = reqField != null ? reqField.RowKey : "";
                        string requestTypes = collection["RequestTypes"];

                        // Only an empty string skips this; a missing RequestTypes field gives
                        // null, which is not equal to "" and is passed on.
                        if (requestTypes != "")
                        {
                            _requestManager.UpdateRequestTypeForNewFields(accountId, requestTypes, requestFieldsEntity, requestFieldId);
                        }

                        // Adding a field whose derived name is exactly "BusinessArea" (for example
                        // from display name "Business Area") queues a SwitchBusinessArea message
                        // for the tenant.
                        if (requestFieldsEntity.FieldName == "BusinessArea")
                        {
                            string message = "";
                            message = message + "<Message>";
                            message = message + "<TenantID>" + accountId + "</TenantID>";
                            message = message + "<RelationalData>SwitchBusinessArea</RelationalData>";
                            message = message + "<Operation>Add</Operation>";
                            message = message + "</Message>";
                            General.General objMQAdd = new General.General();
                            objMQAdd.AddMessage(message);
                        }

                    }
                    else
                    {
                        _requestManager.UpdateRequestField(accountId, collection["RowKey"], requestFieldsEntity);

                        // Only the exact value "true" pushes the edited field into every request
                        // type that uses this FieldName.
                        if (collection["UpdateAllTypes"] == "true")
                        {
                            IEnumerable<RequestTypesEntity> requestTypes = null;
                            requestTypes = _requestManager.GetRequestTypesAllByFieldName(accountId, requestFieldsEntity.FieldName);
                            _requestManager.UpdateRequestTypeForEditFields(accountId, requestFieldsEntity, requestTypes);
                        }
                        // As above, a missing RequestTypes value is null, not "", so the message
                        // is still queued.
                        string requestTypeListAdd = collection["RequestTypes"];
                        if (requestTypeListAdd != "")
                        {
                            string message = "";
                            message = message + "<Message>";
                            message = message + "<TenantID>" + accountId + "</TenantID>";
                            // SecurityElement.Escape replaces <, >, &, " and ' with XML entities
                            // so the posted list and field name cannot break the message markup.
                            message = message + "<RequestTypeList>" + SecurityElement.Escape(requestTypeListAdd) + "</RequestTypeList>";
                            message = message + "<RequestFieldName>" + SecurityElement.Escape(requestFieldsEntity.FieldName) + "</RequestFieldName>";
                            message = message + "<RelationalData>UpdateRequestTypeFieldAdd</RelationalData>";
                            message = message + "<Operation>Add</Operation>";
                            message = message + "</Message>";
                            General.General objMQAdd = new General.General();
                            objMQAdd.AddMessage(message);
                        }
                        //Create User Activity
                        UserActivityEntity userActivityEntity = new UserActivityEntity
                        {
                            ActionType = "Update",
                            Activity = "Edit Request Field: " + requestFieldsEntity.FieldName,
                            Object = "Request Field",
                            ObjectID = requestFieldsEntity.RowKey,
                            ParentObject = "Settings",
                            ParentObjectID = "",
                            UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])))
                        };
                        // Activity is recorded only on the update path; new fields get no activity
                        // entry here.
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityEntity);

                    }
                }
                catch (Exception ex)
                {
                    string data = string.Join(",", collection);
                    if (logEntity == null)
                    {
                        logEntity = new eContracts365ErrorLog();
                    }
                    logEntity.LogError(ex, "SettingsController : SaveRequestField", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Portal.ToString(), data);

                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            // Returns the entity with the derived FieldName filled in; without a session it is a
            // new entity with none of the form values set.
            return Json(requestFieldsEntity);

        }



        #endregion

        #region [View Data]

        /// <summary>
        /// Returns one request field as JSON, looked up by its ID within the session's account.
        /// </summary>
        [HttpGet]
        public ActionResult GetRequestFieldDetails(string requestFieldId)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    RequestManager.RequestManager _requestManager = new RequestManager.RequestManager();

                    // A null result makes the decode loops below throw, so an unknown ID comes
                    // back as an exception message rather than as null.
                    var requestFields = _requestManager.GetRequestFieldDetails(Convert.ToString(Session["AccountID"]), requestFieldId);

                    do
                    {
                        requestFields.FieldDisplayName = requestFields.FieldDisplayName.Replace("&amp;", "&");
                    } while (requestFields.FieldDisplayName.IndexOf("&amp;") > -1);
                    do
                    {
                        requestFields.FieldName = requestFields.FieldName.Replace("&amp;", "&");
                    } while (requestFields.FieldName.IndexOf("&amp;") > -1);

                    // JSON is returned with the "&amp;" sequences already decoded. AllowGet is
                    // needed because this is a GET action.
                    return Json(requestFields, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog _logEntity = new eContracts365ErrorLog();
                    _logEntity.LogError(ex, "SettingsController : GetRequestFieldDetails", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Request.ToString(), LogType.Portal.ToString());

                    // Errors return the exception message.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }

            }
            else
            {
                // Without a session the caller gets "Not Found", not a redirect.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }


        /// <summary>
        /// Returns one request field group as JSON, looked up by its ID within the session's
        /// account.
        /// </summary>
        [HttpGet]
        public ActionResult GetRequestFieldGroupDetails(string groupId)
        {

            if (Session["AccountID"] != null)
            {
                RequestManager.RequestManager _requestManager = new RequestManager.RequestManager();

                try
                {
                    // Unlike RequestFieldsinGroup, this lookup is by row ID alone, with no group
                    // name or request type involved.
                    var groupDetails = _requestManager.GetRequestFieldGroupDetails(Convert.ToString(Session["AccountID"]), groupId);

                    // The group entity is returned as stored, with no "&amp;" decoding.
                    return Json(groupDetails, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog _logEntity = new eContracts365ErrorLog();
                    _logEntity.LogError(ex, "SettingsController : GetRequestFieldGroupDetails", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Request.ToString(), LogType.Portal.ToString());

                    // Errors return the exception message as JSON, logged under the Request module
                    // with High priority.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // Without a session the caller gets "Not Found", the same as
                // GetRequestFieldDetails.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }

        }
        #endregion

    }
}
