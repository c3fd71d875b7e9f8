/*
 * Settings actions that list and save the request fields of one request type, reading the account
 * from Session["AccountID"] and delegating storage to RequestManager. RequestFieldsinGroupMetadata
 * loads a request type's fields, keeps those in one field group, unescapes "&amp;" in their names
 * and renders them in a partial view. SaveRequestFieldAndMetadata builds a RequestFieldsEntity
 * from the posted form and either creates a new field, when no FieldName is posted, or updates an
 * existing one. In both branches it links the field to the request type, optionally spreads it to
 * other request types, rewrites the matching entry in the type's Metadata XML and records user
 * activity. Both actions catch all exceptions and log them through eContracts365ErrorLog.
 */
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.File;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web;
using System.Xml.Linq;
using System.Collections;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.DocumentManager;
using System.Data;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]

    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Renders the fields of one group for the request type named by the "requesttypeid" query
        /// value; index and count are only passed through to the view. When the session has no
        /// account it skips all lookups and returns the default view.
        /// </summary>
        public ActionResult RequestFieldsinGroupMetadata(string fieldGroup, string index, string count)
        {
            // One manager instance serves both the field list and the group lookup below.
            RequestManager.RequestManager rmManager = new RequestManager.RequestManager();
            if (Session["AccountID"] != null)
            {

                // The group name is escaped here because stored FieldGroup values may hold "&amp;"
                // where the request carries a plain "&".
                string TempGroup = fieldGroup.Replace("&", "&amp;");
                // The request type id comes from the query string, not from a parameter, so
                // callers must append "requesttypeid" to the URL.
                IEnumerable<RequestFieldsEntity> metadatalist = rmManager.GetIEnumRequestTypeMetadata(Convert.ToString(Session["AccountID"]), Request.QueryString["requesttypeid"]);
                // Filled only inside the try block, so on an exception the partial view still
                // renders with the entries added so far, possibly none.
                List<RequestFieldsEntity> finallist = new List<RequestFieldsEntity>();
                try
                {
                    // A stored group name that contains "&amp;" is compared with the escaped form
                    // of the requested group, and other names with the raw form, so "A & B"
                    // matches whether it was saved escaped or not.
                    metadatalist = metadatalist.Where(u => u.FieldGroup.Contains("&amp;") ? u.FieldGroup == TempGroup : u.FieldGroup == fieldGroup);
                    // The entities are changed in place and the same objects are added to
                    // finallist, so the view gets the unescaped names.
                    foreach (RequestFieldsEntity requestFieldsEntity in metadatalist)
                    {
                        // Repeats until no "&amp;" is left, collapsing nested escaping; for
                        // example "R&amp;amp;D" becomes "R&amp;D" on the first pass and "R&D" on
                        // the second.
                        do
                        {
                            requestFieldsEntity.FieldDisplayName = requestFieldsEntity.FieldDisplayName.Replace("&amp;", "&");
                        } while (requestFieldsEntity.FieldDisplayName.IndexOf("&amp;") > -1);
                        // Same collapsing as above, applied to the internal field name.
                        do
                        {
                            requestFieldsEntity.FieldName = requestFieldsEntity.FieldName.Replace("&amp;", "&");
                        } while (requestFieldsEntity.FieldName.IndexOf("&amp;") > -1);
                        finallist.Add(requestFieldsEntity);
                    }
                    // The view receives the escaped group name, which matches the escaped form the
                    // filter above compares against stored names that contain "&amp;".
                    ViewBag.GroupName = fieldGroup.Replace("&", "&amp;");
                    ViewBag.Index = index;
                    ViewBag.Count = count;
                    if (metadatalist != null)
                    {
                        RequestFieldGroupsEntity fieldGroups = null;
                        // "Primary Fields" is looked up by account and group name only, while
                        // every other group is looked up within the current request type as well.
                        if (fieldGroup == "Primary Fields")
                        {
                            fieldGroups = rmManager.GetRequestFieldGroupDetailsByGroup(Convert.ToString(Session["AccountID"]), fieldGroup);
                        }
                        else
                        {
                            fieldGroups = rmManager.GetRequestFieldGroupDetailsByGroup(Convert.ToString(Session["AccountID"]), fieldGroup, Request.QueryString["requesttypeid"]);
                        }
                        // ViewBag.GroupID stays unset when no group record is found, so the view
                        // must cope with its absence.
                        if (fieldGroups != null)
                            ViewBag.GroupID = fieldGroups.RowKey;
                    }
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog eCerr = new eContracts365ErrorLog();
                    // Session["AccountID"] was checked at the top, so ToString here runs on a
                    // non-null value; the group and index are attached to the log entry as
                    // context.
                    eCerr.LogError(ex, "SettingsController : RequestFieldsinGroupMetadata", Session["AccountID"].ToString(), LogPriority.CriticalWithAlert.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), new string[] { fieldGroup, index });
                }

                // Reached after success and after a logged exception alike.
                return PartialView("RequestFieldsByGroupMetadata_Partial", finallist);
            }
            return View();
        }
        /// <summary>
        /// Creates or updates one request field from a form post and returns the built entity as
        /// JSON, or the exception message as JSON on failure. An empty "FieldName" means create,
        /// because the name is then derived from the display name; a posted "FieldName" means
        /// update of that existing field.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveRequestFieldAndMetadata(FormCollection collection)
        {
            // Created before the try block so the catch handler can log with it.
            eContracts365ErrorLog eCerr = new eContracts365ErrorLog();
            RequestFieldsEntity requestField = new RequestFieldsEntity();
            if (Session["AccountID"] != null)
            {
                try
                {
                    string accountId = Convert.ToString(Session["AccountID"]);
                    RequestManager.RequestManager rmManager = new RequestManager.RequestManager();
                    requestField.FieldDisplayName = collection["FieldDisplayName"];
                    // A new field gets its internal name from the display name: each run of
                    // characters other than letters, digits and underscore becomes a space and all
                    // spaces are removed, so "Start Date (UTC)" gives "Start Date UTC " and then
                    // "StartDateUTC".
                    if (String.IsNullOrEmpty(collection["FieldName"]))
                    {
                        string restr = requestField.FieldDisplayName;
                        // A missing FieldDisplayName makes Regex.Replace throw
                        // ArgumentNullException, which the catch below turns into a JSON error
                        // message.
                        restr = Regex.Replace(restr, @"[^a-zA-Z0-9_]+", " ");
                        requestField.FieldName = restr.Replace(" ", String.Empty);
                    }
                    else
                    {
                        requestField.FieldName = collection["FieldName"];
                    }
                    requestField.FieldType = collection["FieldType"];
                    requestField.DefaultField = collection["DefaultField"];
                    requestField.ChoiceValues = collection["ChoiceValues"];
                    requestField.FieldGroup = collection["FieldGroup"];
                    // Order is taken from the form only for groups other than "Primary Fields";
                    // for primary fields it keeps whatever default the entity has.
                    if (requestField.FieldGroup != "Primary Fields")
                    {
                        requestField.Order = collection["Order"];
                    }
                    requestField.Required = collection["Required"];
                    requestField.Description = collection["Description"];
                    requestField.FieldHelp = collection["FieldHelp"];
                    requestField.HelpText = collection["HelpText"];
                    requestField.Country = collection["Country"];
                    requestField.CommentYes = collection["CommentYes"];
                    requestField.CommentNo = collection["CommentNo"];
                    requestField.CommentRequired = collection["CommentRequired"];
                    requestField.ShowInCreateForm = collection["ShowInCreateForm"];
                    requestField.ShowInEditForm = collection["ShowInEditForm"];
                    requestField.DefaultURL = collection["DefaultURL"];

                    # region Create Actions

                    // Create New Field
                    if (String.IsNullOrEmpty(collection["FieldName"]))
                    {
                        // A display name made only of punctuation, such as "!!!", yields an empty
                        // name, and then nothing is created or logged and the unsaved entity is
                        // returned.
                        if (requestField.FieldName != "" && requestField.FieldName != null)
                        {
                            string currentgroup = requestField.FieldGroup;
                            // The account-level field record is added with an empty group; the
                            // posted group is restored only afterwards, for the link between the
                            // field and this request type.
                            requestField.FieldGroup = "";
                            // Everything down to the request-type metadata update depends on this
                            // add succeeding, while the "Create New Field" activity below is
                            // written whether it returned true or false.
                            if (rmManager.AddRequestField(accountId, requestField))
                            {
                                requestField.FieldGroup = currentgroup;
                                // This must run before GetRequestTypeDetails so the reloaded
                                // request type includes the link just added.
                                rmManager.AddFieldToRequestType(accountId, collection["RequestTypeID"], requestField);
                                RequestTypesEntity conEntity = rmManager.GetRequestTypeDetails(accountId, collection["RequestTypeID"]);
                                #region Multiple Request Type
                                //Update Metadata of Other Request Types also
                                if (!String.IsNullOrEmpty(collection["RequestTypes"]))
                                {

                                    // The stored record is read back by name to get its RowKey;
                                    // when no record is found an empty key is passed on.
                                    RequestFieldsEntity fieldEntity = rmManager.GetRequestFieldDetailsByName(accountId, requestField.FieldName);
                                    string rowKey = fieldEntity != null ? fieldEntity.RowKey : "";
                                    // "RequestTypes" is a semicolon-separated list of type names,
                                    // and the current type is removed from it because it was
                                    // handled above; for example "NDA;MSA;Lease" with current type
                                    // "MSA" gives "NDA;Lease", and a list holding only "MSA" gives
                                    // "" and is skipped.
                                    string[] requestTypeArr = collection["RequestTypes"].Split(';').Where(c => c != conEntity.RequestType).Select(c => c).ToArray();
                                    string requestTypes = string.Join(";", requestTypeArr);
                                    if (requestTypes != "")
                                    {
                                        rmManager.UpdateRequestTypeForNewFields(accountId, requestTypes, requestField, rowKey);
                                    }
                                }
                                #endregion
                                // The metadata rewrite needs a loaded request type with non-empty
                                // Metadata XML.
                                if (conEntity != null)
                                {
                                    if (conEntity.Metadata != "")
                                    {
                                        // The loop unescapes every layer of "&amp;" (for example
                                        // "&amp;amp;" becomes "&"), and line 169 then escapes each
                                        // bare "&" once, so the stored XML always parses with
                                        // single-level escaping, however many times it was escaped
                                        // before.
                                        do
                                        {
                                            conEntity.Metadata = conEntity.Metadata.Replace("&amp;", "&");
                                        }
                                        while (conEntity.Metadata.Contains("&amp;"));
                                        conEntity.Metadata = conEntity.Metadata.Replace("&", "&amp;");
                                        // Parsing throws if the Metadata is not well-formed XML
                                        // after the ampersand normalising above, and the catch
                                        // reports it to the caller.
                                        XDocument xDoc = new XDocument();
                                        xDoc = XDocument.Parse(conEntity.Metadata);
                                        // Selects every Metadata element whose FieldName child
                                        // equals the field's name. The query is lazy, so it runs
                                        // again at the Count check below, and it finds the same
                                        // elements because the loop never changes FieldName.
                                        var elements = (from x in xDoc.Descendants("Metadata")
                                                        where x.Element("FieldName").Value == requestField.FieldName
                                                        select x);
                                        foreach (XElement element in elements)
                                        {
                                            // These seven child elements are expected in every
                                            // matching entry; if one is missing, Element returns
                                            // null and SetValue throws, ending the save through
                                            // the catch block.
                                            element.Element("FieldType").SetValue(requestField.FieldType);
                                            element.Element("ChoiceValues").SetValue(requestField.ChoiceValues);
                                            element.Element("Description").SetValue(requestField.Description);
                                            element.Element("FieldHelp").SetValue(requestField.FieldHelp);
                                            element.Element("HelpText").SetValue(requestField.HelpText);
                                            element.Element("Required").SetValue(requestField.Required);
                                            element.Element("FieldDisplayName").SetValue(requestField.FieldDisplayName);
                                            // The remaining settings are updated when present and
                                            // appended when absent, so entries written before
                                            // these settings existed gain them on their first
                                            // save.
                                            if (element.Descendants("ShowInCreateForm").Any())
                                            {
                                                element.Element("ShowInCreateForm").SetValue(requestField.ShowInCreateForm);
                                            }
                                            else
                                            {
                                                element.Add(new XElement("ShowInCreateForm", requestField.ShowInCreateForm));
                                            }
                                            if (element.Descendants("ShowInEditForm").Any())
                                            {
                                                element.Element("ShowInEditForm").SetValue(requestField.ShowInEditForm);
                                            }
                                            else
                                            {
                                                element.Add(new XElement("ShowInEditForm", requestField.ShowInEditForm));
                                            }
                                            if (element.Descendants("DefaultURL").Any())
                                            {
                                                element.Element("DefaultURL").SetValue(requestField.DefaultURL);
                                            }
                                            else
                                            {
                                                element.Add(new XElement("DefaultURL", requestField.DefaultURL));
                                            }
                                            if (element.Descendants("Country").Any())
                                            {
                                                element.Element("Country").SetValue(requestField.Country);
                                            }
                                            else
                                            {
                                                element.Add(new XElement("Country", requestField.Country));
                                            }
                                            if (element.Descendants("CommentYes").Any())
                                            {
                                                element.Element("CommentYes").SetValue(requestField.CommentYes);
                                            }
                                            else
                                            {
                                                element.Add(new XElement("CommentYes", requestField.CommentYes));
                                            }
                                            if (element.Descendants("CommentNo").Any())
                                            {
                                                element.Element("CommentNo").SetValue(requestField.CommentNo);
                                            }
                                            else
                                            {
                                                element.Add(new XElement("CommentNo", requestField.CommentNo));
                                            }
                                            if (element.Descendants("CommentRequired").Any())
                                            {
                                                element.Element("CommentRequired").SetValue(requestField.CommentRequired);
                                            }
                                            else
                                            {
                                                element.Add(new XElement("CommentRequired", requestField.CommentRequired));
                                            }
                                        }
                                        // The request type is saved and the edit is logged only if
                                        // at least one entry matched; otherwise the XML changes
                                        // are discarded.
                                        if (elements.Count() > 0)
                                        {
                                            // XDocument.ToString writes the tree without an XML
                                            // declaration and escapes each "&" in text as "&amp;",
                                            // which is the single-level form the next save
                                            // normalises again.
                                            conEntity.Metadata = Convert.ToString(xDoc);
                                            rmManager.UpdateRequestType(accountId, conEntity.RowKey, conEntity);
                                            UserActivityEntity uaEntity3 = new UserActivityEntity();
                                            uaEntity3.ActionType = ActionType.Update.ToString();
                                            uaEntity3.Activity = "Edit Request Type: " + conEntity.RequestType;
                                            uaEntity3.Object = "Request Field";
                                            uaEntity3.ObjectID = conEntity.RowKey;
                                            uaEntity3.ParentObject = ModuleType.Settings.ToString();
                                            uaEntity3.ParentObjectID = "";
                                            // The session user name may arrive URL-encoded, so it
                                            // is unescaped and then URL-decoded before it is
                                            // stored as the user id.
                                            uaEntity3.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                            UserActivityManager uaManager3 = new UserActivityManager();
                                            uaManager3.CreateUserActivity(Convert.ToString(Session["AccountID"]), uaEntity3);
                                        }
                                    }
                                }
                            }
                            // The creation is logged with the entity's RowKey, which holds
                            // whatever value the add call left on it.
                            UserActivityEntity uaEntity = new UserActivityEntity();
                            uaEntity.ActionType = ActionType.Create.ToString();
                            uaEntity.Activity = "Create New Field: " + requestField.FieldDisplayName;
                            uaEntity.Object = "Request Field";
                            uaEntity.ObjectID = requestField.RowKey;
                            uaEntity.ParentObject = ModuleType.Settings.ToString();
                            uaEntity.ParentObjectID = "";
                            uaEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            UserActivityManager uaManager = new UserActivityManager();
                            uaManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), uaEntity);
                        }
                    }
                    //Update Field
                    else
                    {
                        // For an existing field the link to the current request type is refreshed
                        // first; no account-level field record is added in this branch.
                        rmManager.AddFieldToRequestType(accountId, collection["RequestTypeID"], requestField);
                        RequestTypesEntity conEntity = rmManager.GetRequestTypeDetails(accountId, collection["RequestTypeID"]);

                        // Both form values must be present: the "RequesUpdateAllTypestTypes" key
                        // must be non-empty and "UpdateAllTypes" must be the exact string "true".
                        if (!String.IsNullOrEmpty(collection["RequesUpdateAllTypestTypes"]) && collection["UpdateAllTypes"] == "true")
                        {
                            IEnumerable<RequestTypesEntity> requestTypesEntityList = null;
                            // Every request type that already uses this field name is updated
                            // except the current one, which is filtered out by type name because
                            // it is handled separately.
                            requestTypesEntityList = rmManager.GetRequestTypesAllByFieldName(accountId, requestField.FieldName);
                            requestTypesEntityList = requestTypesEntityList.Where(c => c.RequestType != conEntity.RequestType).Select(c => c);
                            rmManager.UpdateRequestTypeForEditFields(accountId, requestField, requestTypesEntityList);
                        }

                        #region Multiple Request Type
                        //Update Metadata of Other Request Types also
                        if (!String.IsNullOrEmpty(collection["RequestTypes"]))
                        {
                            // Uses the same filtering as the create branch, removing the current
                            // type name from the semicolon list before the other types are
                            // updated.
                            string[] requestTypeArr = collection["RequestTypes"].Split(';').Where(c => c != conEntity.RequestType).Select(c => c).ToArray();
                            string requestTypes = string.Join(";", requestTypeArr);
                            if (requestTypes != "")
                            {
                                // Unlike the create branch, no stored field RowKey is looked up
                                // here and an empty key is passed.
                                rmManager.UpdateRequestTypeForNewFields(accountId, requestTypes, requestField, "");
                            }
                        }
                        #endregion
                        // The update branch checks for a loaded request type and a non-empty field
                        // name before it touches the XML.
                        if (conEntity != null && requestField.FieldName != "" && requestField.FieldName != null)
                        {
                            if (conEntity.Metadata != "")
                            {
                                // Collapses any depth of "&amp;" nesting to a plain "&" and then
                                // re-escapes it once, so XDocument.Parse gets well-formed XML even
                                // after repeated saves have escaped the ampersands again.
                                do
                                {
                                    conEntity.Metadata = conEntity.Metadata.Replace("&amp;", "&");
                                }
                                while (conEntity.Metadata.Contains("&amp;"));
                                conEntity.Metadata = conEntity.Metadata.Replace("&", "&amp;");
                                // Throws on malformed Metadata, and the caller then receives the
                                // exception message.
                                XDocument xDoc = new XDocument();
                                xDoc = XDocument.Parse(conEntity.Metadata);
                                // Lazy query: it is evaluated once by the loop and once more by
                                // the Count check.
                                var elements = (from x in xDoc.Descendants("Metadata")
                                                where x.Element("FieldName").Value == requestField.FieldName
                                                select x);
                                foreach (XElement element in elements)
                                {
                                    // These seven children must exist in each matching entry; a
                                    // missing one makes SetValue throw on null, and the save ends
                                    // in the catch block.
                                    element.Element("FieldType").SetValue(requestField.FieldType);
                                    element.Element("ChoiceValues").SetValue(requestField.ChoiceValues);
                                    element.Element("Description").SetValue(requestField.Description);
                                    element.Element("FieldHelp").SetValue(requestField.FieldHelp);
                                    element.Element("HelpText").SetValue(requestField.HelpText);
                                    element.Element("Required").SetValue(requestField.Required);
                                    element.Element("FieldDisplayName").SetValue(requestField.FieldDisplayName);
                                    // Optional settings are overwritten when present and appended
                                    // when absent, so older metadata entries are filled in.
                                    if (element.Descendants("ShowInCreateForm").Any())
                                    {
                                        element.Element("ShowInCreateForm").SetValue(requestField.ShowInCreateForm);
                                    }
                                    else
                                    {
                                        element.Add(new XElement("ShowInCreateForm", requestField.ShowInCreateForm));
                                    }
                                    if (element.Descendants("ShowInEditForm").Any())
                                    {
                                        element.Element("ShowInEditForm").SetValue(requestField.ShowInEditForm);
                                    }
                                    else
                                    {
                                        element.Add(new XElement("ShowInEditForm", requestField.ShowInEditForm));
                                    }
                                    if (element.Descendants("DefaultURL").Any())
                                    {
                                        element.Element("DefaultURL").SetValue(requestField.DefaultURL);
                                    }
                                    else
                                    {
                                        element.Add(new XElement("DefaultURL", requestField.DefaultURL));
                                    }
                                    if (element.Descendants("Country").Any())
                                    {
                                        element.Element("Country").SetValue(requestField.Country);
                                    }
                                    else
                                    {
                                        element.Add(new XElement("Country", requestField.Country));
                                    }
                                    if (element.Descendants("CommentYes").Any())
                                    {
                                        element.Element("CommentYes").SetValue(requestField.CommentYes);
                                    }
                                    else
                                    {
                                        element.Add(new XElement("CommentYes", requestField.CommentYes));
                                    }
                                    if (element.Descendants("CommentNo").Any())
                                    {
                                        element.Element("CommentNo").SetValue(requestField.CommentNo);
                                    }
                                    else
                                    {
                                        element.Add(new XElement("CommentNo", requestField.CommentNo));
                                    }
                                    if (element.Descendants("CommentRequired").Any())
                                    {
                                        element.Element("CommentRequired").SetValue(requestField.CommentRequired);
                                    }
                                    else
                                    {
                                        element.Add(new XElement("CommentRequired", requestField.CommentRequired));
                                    }
                                }
                                // Nothing is saved or logged for the request type unless the field
                                // appeared in its metadata.
                                if (elements.Count() > 0)
                                {
                                    // Serialisation re-escapes ampersands once, so the stored text
                                    // again holds "&amp;".
                                    conEntity.Metadata = Convert.ToString(xDoc);
                                    rmManager.UpdateRequestType(accountId, conEntity.RowKey, conEntity);
                                    UserActivityEntity uaEntity3 = new UserActivityEntity();
                                    uaEntity3.ActionType = ActionType.Update.ToString();
                                    uaEntity3.Activity = "Edit Request Type: " + conEntity.RequestType;
                                    uaEntity3.Object = "Request Field";
                                    uaEntity3.ObjectID = conEntity.RowKey;
                                    uaEntity3.ParentObject = ModuleType.Settings.ToString();
                                    uaEntity3.ParentObjectID = "";
                                    uaEntity3.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    UserActivityManager uaManager3 = new UserActivityManager();
                                    uaManager3.CreateUserActivity(Convert.ToString(Session["AccountID"]), uaEntity3);
                                }
                            }
                        }
                        // Written for every update that reaches this point, whether or not any
                        // metadata entry matched.
                        UserActivityEntity uaEntity2 = new UserActivityEntity();
                        uaEntity2.ActionType = ActionType.Update.ToString();
                        uaEntity2.Activity = "Edit Field: " + requestField.FieldDisplayName;
                        uaEntity2.Object = "Request Field";
                        uaEntity2.ObjectID = requestField.RowKey;
                        uaEntity2.ParentObject = ModuleType.Settings.ToString();
                        uaEntity2.ParentObjectID = "";
                        uaEntity2.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager uaManager2 = new UserActivityManager();
                        uaManager2.CreateUserActivity(Convert.ToString(Session["AccountID"]), uaEntity2);
                    }

                    #endregion
                }
                catch (Exception e)
                {
                    // The posted form is flattened into one string so it can be attached to the
                    // log entry.
                    string collObj = string.Join(",", collection);
                    if (eCerr == null)
                        eCerr = new eContracts365ErrorLog();
                    eCerr.LogError(e, "SettingsController : SaveRequestFieldAndMetadata", Session["AccountID"].ToString(), LogPriority.Critical.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), new string[] { collObj });
                    // On failure the response body is only the exception message string, not a
                    // field object, so the client has to tell the two response shapes apart.
                    return Json(e.Message, JsonRequestBehavior.AllowGet);
                }
            }
            // Also reached when the session has no account; the entity is then empty apart from
            // its defaults, since none of the form values were copied into it.
            return Json(requestField);
        }
    }
}
