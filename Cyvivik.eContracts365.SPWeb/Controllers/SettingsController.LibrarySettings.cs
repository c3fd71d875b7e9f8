/*
 * Manages an account's document library settings: it shows the draft library field mapping and
 * saves field mappings, cloud-save and replace flags, the date format, and the list of document
 * types. Each action finds the account through Session["AccountID"]. The settings actions load
 * that account's single DocumentLibrarySettingEntity through LookupValuesManager, then either
 * create one with AddDocumentSetting or change the loaded one and save it with
 * UpdateDocumentSetting. The two mapping saves store the chosen fields as an XML string. They
 * compare the old XML with the new XML to find fields that were dropped, and send those field
 * names in a message through General.AddMessage. GetDatatableFromXML and GetView turn stored
 * mapping XML back into ContractFieldsEntity items for the page.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        #region Document Library Views Fields Mapping

        /// <summary>
        /// GET action for the draft mapping page. The view model is the account's contract fields.
        /// ViewBag.HostUrl comes from the query string, and ViewBag.DraftLibraryFieldMapping holds
        /// the fields already mapped. With no account in session it returns the bare view with no
        /// model.
        /// </summary>
        public ActionResult DraftLibrarySettings()
        {
            // Starts as a view with no model and is replaced by the model view once the contract
            // fields load, so any earlier exit still returns a page.
            ViewResult result = View();
            string accountId = Convert.ToString(Session["AccountID"]);
            LookupValuesManager lookupValuesManager = new LookupValuesManager();
            if (!string.IsNullOrEmpty(accountId))
            {
                // HostUrl is the URL-decoded text after the last '=' in the whole query. For
                // example, "?a=b%20c" gives "b c". With several parameters, as in "?a=1&b=2", only
                // "2" is kept.
                if (Request.Url.Query != "")
                {
                    ViewBag.HostUrl = HttpUtility.UrlDecode(Request.Url.Query.Substring(1).Split('=').Last());

                }
                else
                {
                    ViewBag.HostUrl = "";
                }

                try
                {

                    // The model is set before the settings are read, so the page still lists
                    // fields when the account has no settings entity or no draft mapping.
                    IEnumerable<ContractFieldsEntity> contractFieldsList = lookupValuesManager.GetContractFields(accountId);
                    result = View(contractFieldsList);
                    DocumentLibrarySettingEntity documentLibraryEntity = lookupValuesManager.GetDocumentSettings(accountId);
                    if (documentLibraryEntity != null)
                    {
                        #region DocumentSettings

                        // GetView is an iterator, so the rows of the parsed table are only read
                        // when the view enumerates the sequence, which happens after this try
                        // block has finished.
                        if (!string.IsNullOrEmpty(documentLibraryEntity.DraftLibraryFieldMapping))
                        {
                            ViewBag.DraftLibraryFieldMapping = GetView(GetDatatableFromXML(documentLibraryEntity.DraftLibraryFieldMapping));
                        }
                        else
                        {
                            ViewBag.DraftLibraryFieldMapping = null;

                        }
                        #endregion
                    }
                }
                catch (Exception exception)
                {
                    // The account value is known to be non-empty on this path, so ToString here
                    // has a value to convert. The user is sent to the error page with a fixed
                    // error code instead of the mapping page.
                    new ErrorLogManager.eContracts365ErrorLog().LogError(exception, "SettingsController : DraftLibrarySettings", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.SPAPP_PORTAL.ToString(), LogType.WEBAPP.ToString());
                    return RedirectToAction("Index", "Error/Index", new { Errors = "Error code: 1001, this is an error!" });
                }

            }
            else
            {
                result = View();
            }
            return result;
        }
        /// <summary>
        /// Parses a stored mapping string such as
        /// "&lt;draftlibrarysettings&gt;&lt;field&gt;&lt;name/&gt;&lt;displayname/&gt;&lt;description/&gt;&lt;/field&gt;...&lt;/draftlibrarysettings&gt;".
        /// DataSet schema inference turns the repeated field elements into the first table, with
        /// one column per child element. Every '&amp;' is rewritten first so that a bare ampersand
        /// in stored text does not stop the parse. When no table is inferred, a new DataTable with
        /// no columns and no rows is returned, and GetView yields nothing.
        /// </summary>
        private DataTable GetDatatableFromXML(string xml)
        {
            xml = xml.Replace("&", "&amp;");
            var reader = new StringReader(xml);
            var dataSet = new DataSet();
            dataSet.ReadXml(reader);
            DataTable dataTable = new DataTable();
            if (dataSet != null && dataSet.Tables.Count > 0)
            {
                dataTable = dataSet.Tables[0];
            }
            return dataTable;
        }
        /// <summary>
        /// Projects each mapping row into a ContractFieldsEntity that carries only the display name
        /// and description. The name column is not read. Convert.ToString turns a DBNull cell into
        /// an empty string.
        /// </summary>
        private IEnumerable<ContractFieldsEntity> GetView(DataTable dataTable)
        {
            foreach (DataRow row in dataTable.Rows)
            {

                yield return new ContractFieldsEntity
                {
                    FieldDisplayName = Convert.ToString(row["displayname"]),
                    Description = Convert.ToString(row["description"])
                };

            }
        }

        /// <summary>
        /// Saves the draft library field mapping. The posted DraftLibraryFieldMapping value is a
        /// comma-separated list of field names. Each name that resolves to a contract field for the
        /// account becomes one field element, in posted order. The fields that were in the old
        /// mapping and are missing from the new one are then sent as removed. If the session has no
        /// account, nothing is saved, but the response is still "Saved".
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveDraftLibrarySettings(FormCollection collection)
        {

            ErrorLogManager.eContracts365ErrorLog ex = new ErrorLogManager.eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                LookupValuesManager lookupValuesManager = new LookupValuesManager();
                General.General general = new General.General();
                // The settings lookup runs before the try, so an exception from it is not logged
                // or turned into a JSON message by this action's catch block.
                DocumentLibrarySettingEntity documentLibraryEntity = lookupValuesManager.GetDocumentSettings(Convert.ToString(Session["AccountID"]));
                // Holds the previous mapping XML while fragments are cut out of it. After the loop
                // it holds only the fragments of fields that are no longer selected, and later it
                // becomes the list of removed names.
                String removedViewField = "";
                try
                {
                    if (documentLibraryEntity == null)
                    {
                        DocumentLibrarySettingEntity newDocumentLibraryEntity = new DocumentLibrarySettingEntity();
                        newDocumentLibraryEntity.Organisation = collection["Organisation"];
                        // A new entity is given both default library links and the posted
                        // Organisation, even though only the draft mapping is being saved.
                        newDocumentLibraryEntity.DraftDocumentLibraryLink = "http://O365library/draftlibrary";
                        newDocumentLibraryEntity.FinalDocumentLibraryLink = "http://O365library/finalizedlibrary";
                        string draftXML = "<draftlibrarysettings>";
                        // A missing form value becomes "", and Split turns it into one empty name.
                        // That name is looked up like any other. Only names for which
                        // GetContractFieldbyFieldName returns non-null are written to the XML.
                        foreach (var fieldName in (collection["DraftLibraryFieldMapping"] ?? "").Split(','))
                        {
                            var fieldvalue = lookupValuesManager.GetContractFieldbyFieldName(Convert.ToString(Session["AccountID"]), fieldName);
                            if (fieldvalue != null)
                            {
                                // Each selected field becomes one fragment with the name, display
                                // name and description elements. This is the layout
                                // GetDatatableFromXML and the removal step both parse.
                                draftXML += "<field><name>" + fieldName + "</name><displayname>" + LookupValuesManager.XmlText(fieldvalue.FieldDisplayName) + "</displayname><description>" + LookupValuesManager.XmlText(fieldvalue.Description) + "</description></field>";
                            }
                        }
                        draftXML += "</draftlibrarysettings>";
                        newDocumentLibraryEntity.DraftLibraryFieldMapping = draftXML;
                        lookupValuesManager.AddDocumentSetting(Convert.ToString(Session["AccountID"]), newDocumentLibraryEntity);

                        #region Create User Activity For New Fields
                        var userActivity = new UserActivityEntity();
                        userActivity.ActionType = "Create";
                        userActivity.Activity = "Create Fields";
                        userActivity.Object = "Contract Fields";
                        userActivity.ObjectID = newDocumentLibraryEntity.RowKey;
                        userActivity.ParentObject = "Settings";
                        userActivity.ParentObjectID = "";
                        // The session user name is decoded twice. For example, "a%2540b" becomes
                        // "a%40b" after UnescapeDataString and "a@b" after UrlDecode. UrlDecode
                        // also turns '+' into a space.
                        userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        #endregion

                    }
                    else
                    {
                        #region Update User Activity For Fields

                        // The stored mapping becomes the starting point for finding removed
                        // fields. A null mapping becomes "", so nothing is reported as removed.
                        removedViewField = documentLibraryEntity.DraftLibraryFieldMapping ?? "";
                        string draftXML = "<draftlibrarysettings>";
                        string removeField = "";
                        foreach (var fieldName in (collection["DraftLibraryFieldMapping"] ?? "").Split(','))
                        {

                            var fieldvalue = lookupValuesManager.GetContractFieldbyFieldName(Convert.ToString(Session["AccountID"]), fieldName);
                            if (fieldvalue != null)
                            {
                                // The fragment is rebuilt the same way it is written, so it can be
                                // matched against the stored XML as text. A stored fragment is
                                // only cut when the field's current name, display name and
                                // description rebuild it character for character. A name posted
                                // twice is written twice, and Replace cuts every copy.
                                removeField = "<field><name>" + fieldName + "</name><displayname>" + LookupValuesManager.XmlText(fieldvalue.FieldDisplayName) + "</displayname><description>" + LookupValuesManager.XmlText(fieldvalue.Description) + "</description></field>";
                                draftXML += removeField;
                                removedViewField = removedViewField.Replace(removeField, "");
                            }

                        }
                        draftXML += "</draftlibrarysettings>";
                        documentLibraryEntity.DraftLibraryFieldMapping = draftXML;

                        // The loaded entity's RowKey is passed so that the account's existing
                        // record is changed instead of a second one being added.
                        lookupValuesManager.UpdateDocumentSetting(Convert.ToString(Session["AccountID"]), documentLibraryEntity.RowKey, documentLibraryEntity);

                        #region Create User Activity For Update Fields
                        var userActivity = new UserActivityEntity();
                        userActivity.ActionType = "Update";
                        userActivity.Activity = "Edit Maps Fields";
                        userActivity.Object = "Contract Fields";
                        userActivity.ObjectID = documentLibraryEntity.RowKey;
                        userActivity.ParentObject = "Settings";
                        userActivity.ParentObjectID = "";
                        userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        #endregion
                        #endregion
                    }
                    #region Delete
                    // The root tags are stripped so that an empty leftover can be detected. For
                    // example, old "<draftlibrarysettings><field>A</field></draftlibrarysettings>"
                    // with A selected again leaves only the two tags, which become "". In that
                    // case parsing is skipped and RemovedFields stays empty.
                    removedViewField = removedViewField.Replace("<draftlibrarysettings>", "");
                    removedViewField = removedViewField.Replace("</draftlibrarysettings>", "");
                    if (!string.IsNullOrEmpty(removedViewField))
                    {

                        // The leftover fragments are wrapped in the root again and parsed with the
                        // same '&' rewrite as GetDatatableFromXML. Tables[0] is the inferred field
                        // table, because this branch only runs when at least one fragment remains.
                        var reader = new StringReader(("<draftlibrarysettings>" + removedViewField + "</draftlibrarysettings>").Replace("&", "&amp;"));
                        var dataSet = new DataSet();
                        dataSet.ReadXml(reader);
                        var dataTable = dataSet.Tables[0];
                        removedViewField = "";

                        foreach (DataRow row in dataTable.Rows)
                        {
                            // Removed names are joined with a trailing semicolon each. For
                            // example, rows "Amount" and "Term" give "Amount;Term;".
                            removedViewField += "" + Convert.ToString(row["name"]) + ";";
                        }
                    }

                    #endregion
                    // The message names the tenant, the "Draft Documents" library and the kind of
                    // change, plus the removed field names. It is sent after both the create and
                    // the update path, and even when RemovedFields is empty.
                    string metaData = "";
                    metaData += "<Message>";
                    metaData += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                    metaData += "<LibraryName>Draft Documents</LibraryName>";
                    metaData += "<RelationalData>FieldMapping</RelationalData>";
                    metaData += "<RemovedFields>" + removedViewField + "</RemovedFields>";
                    metaData += "</Message>";
                    general.AddMessage(metaData);

                }

                catch (Exception exception)
                {
                    // The posted collection is joined into one string and passed as the single
                    // extra log parameter, next to the exception.
                    string prmt = string.Join(",", collection);
                    if (ex == null)
                    {
                        ex = new ErrorLogManager.eContracts365ErrorLog();
                    }
                    string[] parmt = { prmt };
                    ex.LogError(exception, "SettingsController : SaveDraftLibrarySettings", Session["AccountID"].ToString(), LogPriority.Critical.ToString(), ModuleType.SPAPP_PORTAL.ToString(), LogType.WEBAPP.ToString(), parmt);
                    // On failure the client gets the exception message as JSON in place of
                    // "Saved". AllowGet has no effect on this POST-only action.
                    return Json(exception.Message, JsonRequestBehavior.AllowGet);
                }
            }
            return Json("Saved");
        }

        /// <summary>
        /// Saves the finalized library field mapping, following the same steps as
        /// SaveDraftLibrarySettings. It reads FinalLibraryFieldMapping, uses the
        /// finalizedlibrarysettings root, and names "Finalized Documents" in the message. No user
        /// activity is recorded on either path.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveFinalLibrarySettings(FormCollection collection)
        {
            ErrorLogManager.eContracts365ErrorLog ex = new ErrorLogManager.eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                LookupValuesManager lookupValuesManager = new LookupValuesManager();
                General.General general = new General.General();
                DocumentLibrarySettingEntity documentLibraryEntity = lookupValuesManager.GetDocumentSettings(Convert.ToString(Session["AccountID"]));
                String removedViewField = "";
                try
                {
                    if (documentLibraryEntity == null)
                    {
                        // A new entity gets both library links and Organisation, and only the
                        // final mapping is filled in.
                        DocumentLibrarySettingEntity newDocumentLibraryEntity = new DocumentLibrarySettingEntity();
                        newDocumentLibraryEntity.Organisation = collection["Organisation"];
                        newDocumentLibraryEntity.DraftDocumentLibraryLink = "http://O365library/draftlibrary";
                        newDocumentLibraryEntity.FinalDocumentLibraryLink = "http://O365library/finalizedlibrary";
                        string finalXML = "<finalizedlibrarysettings>";
                        // As in the draft save, a missing form value becomes one empty name. Only
                        // names that resolve to a contract field are written.
                        foreach (var fieldName in (collection["FinalLibraryFieldMapping"] ?? "").Split(','))
                        {
                            var fieldvalue = lookupValuesManager.GetContractFieldbyFieldName(Convert.ToString(Session["AccountID"]), fieldName);
                            if (fieldvalue != null)
                            {
                                finalXML += "<field><name>" + fieldName + "</name><displayname>" + LookupValuesManager.XmlText(fieldvalue.FieldDisplayName) + "</displayname><description>" + LookupValuesManager.XmlText(fieldvalue.Description) + "</description></field>";
                            }
                        }
                        finalXML += "</finalizedlibrarysettings>";
                        newDocumentLibraryEntity.FinalLibraryFieldMapping = finalXML;
                        lookupValuesManager.AddDocumentSetting(Convert.ToString(Session["AccountID"]), newDocumentLibraryEntity);
                    }
                    else
                    {
                        // The old final mapping is the starting point for the removal comparison.
                        // A null mapping becomes "", so nothing is reported as removed.
                        removedViewField = documentLibraryEntity.FinalLibraryFieldMapping ?? "";
                        string finalXML = "<finalizedlibrarysettings>";
                        string removeField = "";
                        foreach (var fieldName in (collection["FinalLibraryFieldMapping"] ?? "").Split(','))
                        {

                            var fieldvalue = lookupValuesManager.GetContractFieldbyFieldName(Convert.ToString(Session["AccountID"]), fieldName);
                            if (fieldvalue != null)
                            {
                                removeField = "<field><name>" + fieldName + "</name><displayname>" + LookupValuesManager.XmlText(fieldvalue.FieldDisplayName) + "</displayname><description>" + LookupValuesManager.XmlText(fieldvalue.Description) + "</description></field>";
                                finalXML += removeField;
                                // A stored fragment is cut only when it matches the rebuilt
                                // fragment exactly. Whatever remains afterwards counts as a
                                // removed field.
                                removedViewField = removedViewField.Replace(removeField, "");
                            }

                        }
                        finalXML += "</finalizedlibrarysettings>";
                        documentLibraryEntity.FinalLibraryFieldMapping = finalXML;

                        lookupValuesManager.UpdateDocumentSetting(Convert.ToString(Session["AccountID"]), documentLibraryEntity.RowKey, documentLibraryEntity);

                    }
                    #region Delete
                    // The finalized root tags are stripped, so a mapping whose fields were all
                    // selected again, or one that was empty, leaves "" and skips parsing.
                    removedViewField = removedViewField.Replace("<finalizedlibrarysettings>", "");
                    removedViewField = removedViewField.Replace("</finalizedlibrarysettings>", "");
                    if (!string.IsNullOrEmpty(removedViewField))
                    {
                        // The leftovers are wrapped in the root again, '&' is rewritten, and the
                        // text is parsed. The first inferred table holds one row per removed
                        // field.
                        var reader = new StringReader(("<finalizedlibrarysettings>" + removedViewField + "</finalizedlibrarysettings>").Replace("&", "&amp;"));
                        var dataSet = new DataSet();
                        dataSet.ReadXml(reader);
                        var dataTable = dataSet.Tables[0];
                        removedViewField = "";
                        foreach (DataRow row in dataTable.Rows)
                        {
                            // Builds the same semicolon-terminated list as the draft save, for
                            // example "Amount;Term;".
                            removedViewField += "" + Convert.ToString(row["name"]) + ";";
                        }
                    }
                    #endregion
                    // The message sent to General.AddMessage has the same shape as the draft one,
                    // except that LibraryName is "Finalized Documents".
                    string metaData = "";
                    metaData += "<Message>";
                    metaData += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                    metaData += "<LibraryName>Finalized Documents</LibraryName>";
                    metaData += "<RelationalData>FieldMapping</RelationalData>";
                    metaData += "<RemovedFields>" + removedViewField + "</RemovedFields>";
                    metaData += "</Message>";
                    general.AddMessage(metaData);

                }

                catch (Exception exception)
                {
                    string prmt = string.Join(",", collection);
                    if (ex == null)
                    {
                        ex = new ErrorLogManager.eContracts365ErrorLog();
                    }
                    string[] parmt = { prmt };
                    // Logged at Critical priority with the joined form collection as the only
                    // extra parameter. The JSON response then carries the exception message.
                    ex.LogError(exception, "SettingsController : SaveFinalLibrarySettings", Session["AccountID"].ToString(), LogPriority.Critical.ToString(), ModuleType.SPAPP_PORTAL.ToString(), LogType.WEBAPP.ToString(), parmt);
                    return Json(exception.Message, JsonRequestBehavior.AllowGet);
                }
            }
            return Json("Saved");
        }
        /// <summary>
        /// POST overload that saves the cloud-save and replace flags from checkbox-style fields. A
        /// missing key means "off". If AllowSaveDraftInCloud is missing, SaveDraftInCloud is forced
        /// off as well. For example, a form with only SaveDraftInCloud=on saves both flags as
        /// "off".
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult DraftLibrarySettings(FormCollection collection)
        {


            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    DocumentLibrarySettingEntity documentLibraryEntity = lookupValuesManager.GetDocumentSettings(Convert.ToString(Session["AccountID"]));
                    string allowSaveDraftInCloud;
                    string saveDraftInCloud;
                    // saveFinalInCloud is never read from the form. It is written as "off" when an
                    // existing entity is updated and is left unset on a new entity.
                    string saveFinalInCloud = "off";
                    // The initial "on" is always overwritten by one of the two branches below.
                    string replaceSignedDoc = "on";
                    if (collection["SaveDraftInCloud"] != null)
                    {
                        saveDraftInCloud = collection["SaveDraftInCloud"];
                    }
                    else
                    {
                        saveDraftInCloud = "off";
                    }
                    if (collection["AllowSaveDraftInCloud"] != null)
                    {
                        allowSaveDraftInCloud = collection["AllowSaveDraftInCloud"];
                    }
                    else
                    {
                        allowSaveDraftInCloud = "off";
                        saveDraftInCloud = "off";
                        saveFinalInCloud = "off";
                    }
                    if (collection["AllowreplaceSettings"] != null)
                    {
                        replaceSignedDoc = collection["AllowreplaceSettings"];
                    }
                    else
                    {
                        replaceSignedDoc = "off";
                    }

                    // A new entity gets only the draft link and these three flags. Organisation,
                    // the final link and SaveFinalInCloud are not set here.
                    if (documentLibraryEntity == null)
                    {
                        DocumentLibrarySettingEntity newDocumentLibraryEntity = new DocumentLibrarySettingEntity();
                        newDocumentLibraryEntity.DraftDocumentLibraryLink = "http://O365library/draftlibrary";
                        newDocumentLibraryEntity.SaveDraftInCloud = saveDraftInCloud;
                        newDocumentLibraryEntity.AllowSaveDraftInCloud = allowSaveDraftInCloud;
                        newDocumentLibraryEntity.ReplaceSignedDoc = replaceSignedDoc;
                        lookupValuesManager.AddDocumentSetting(Convert.ToString(Session["AccountID"]), newDocumentLibraryEntity);

                        #region Library Create User Activity
                        var userActivity = new UserActivityEntity();
                        userActivity.ActionType = "Create";
                        userActivity.Activity = "Create Document Setting";
                        userActivity.Object = "Document Library Setting";
                        userActivity.ObjectID = newDocumentLibraryEntity.RowKey;
                        userActivity.ParentObject = "Settings";
                        userActivity.ParentObjectID = "";
                        userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        #endregion

                    }
                    else
                    {
                        // Only the flag properties are changed. The mappings, the date format and
                        // the other fields of the loaded entity keep their stored values through
                        // UpdateDocumentSetting.
                        documentLibraryEntity.AllowSaveDraftInCloud = allowSaveDraftInCloud;
                        documentLibraryEntity.SaveDraftInCloud = saveDraftInCloud;
                        documentLibraryEntity.SaveFinalInCloud = saveFinalInCloud;
                        documentLibraryEntity.ReplaceSignedDoc = replaceSignedDoc;
                        lookupValuesManager.UpdateDocumentSetting(Convert.ToString(Session["AccountID"]), documentLibraryEntity.RowKey, documentLibraryEntity);
                        #region Library Update User Activity
                        var userActivity = new UserActivityEntity();
                        userActivity.ActionType = "Update";
                        userActivity.Activity = "Edit Document Setting";
                        userActivity.Object = "Document Library Setting";
                        userActivity.ObjectID = documentLibraryEntity.RowKey;
                        userActivity.ParentObject = "Settings";
                        userActivity.ParentObjectID = "";
                        userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        #endregion

                    }
                }
                catch (Exception exception)
                {
                    // Logged under the same action name as the GET overload. The failure is
                    // returned as a JSON message.
                    new ErrorLogManager.eContracts365ErrorLog().LogError(exception, "SettingsController : DraftLibrarySettings", Session["AccountID"].ToString(), LogPriority.Critical.ToString(), ModuleType.SPAPP_PORTAL.ToString(), LogType.WEBAPP.ToString());
                    return Json(exception.Message, JsonRequestBehavior.AllowGet);
                }
            }
            return Json("Saved");
        }

        /// <summary>
        /// Saves the account's date format string. When the DateFormat field is missing, "MMMM dd,
        /// yyyy" is used. A posted empty string is stored as it is, because only null triggers the
        /// default.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult DateFormatSettings(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager lookupValuesManager = new LookupValuesManager();
                    DocumentLibrarySettingEntity documentLibraryEntity = lookupValuesManager.GetDocumentSettings(Convert.ToString(Session["AccountID"]));
                    string dateFormat;

                    if (collection["DateFormat"] != null)
                    {
                        dateFormat = collection["DateFormat"];
                    }
                    else
                    {
                        dateFormat = "MMMM dd, yyyy";
                    }

                    if (documentLibraryEntity == null)
                    {
                        // A new entity also gets all three cloud flags set to "off" and the draft
                        // link. ReplaceSignedDoc is not set.
                        DocumentLibrarySettingEntity newDocumentLibraryEntity = new DocumentLibrarySettingEntity();
                        newDocumentLibraryEntity.DraftDocumentLibraryLink = "http://O365library/draftlibrary";
                        newDocumentLibraryEntity.SaveDraftInCloud = "off";
                        newDocumentLibraryEntity.AllowSaveDraftInCloud = "off";
                        newDocumentLibraryEntity.SaveFinalInCloud = "off";
                        newDocumentLibraryEntity.DateFormat = dateFormat;
                        lookupValuesManager.AddDocumentSetting(Convert.ToString(Session["AccountID"]), newDocumentLibraryEntity);

                        #region User Activity For Create
                        var userActivity = new UserActivityEntity();
                        userActivity.ActionType = "Create";
                        userActivity.Activity = "Create Document Setting";
                        userActivity.Object = "Document Library Setting";
                        userActivity.ObjectID = newDocumentLibraryEntity.RowKey;
                        userActivity.ParentObject = "Settings";
                        userActivity.ParentObjectID = "";
                        userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        #endregion
                    }
                    else
                    {
                        // Only DateFormat is changed on an existing entity, and all other settings
                        // are kept.
                        documentLibraryEntity.DateFormat = dateFormat;

                        lookupValuesManager.UpdateDocumentSetting(Convert.ToString(Session["AccountID"]), documentLibraryEntity.RowKey, documentLibraryEntity);
                        #region User Activity For Update
                        var userActivity = new UserActivityEntity();
                        userActivity.ActionType = "Update";
                        userActivity.Activity = "Edit Document Setting";
                        userActivity.Object = "Document Library Setting";
                        userActivity.ObjectID = documentLibraryEntity.RowKey;
                        userActivity.ParentObject = "Settings";
                        userActivity.ParentObjectID = "";
                        userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        #endregion
                    }
                }
                catch (Exception exception)
                {
                    // Logged at Critical priority. The client gets the exception message in place
                    // of "Saved".
                    new ErrorLogManager.eContracts365ErrorLog().LogError(exception, "SettingsController : DateFormatSettings", Session["AccountID"].ToString(), LogPriority.Critical.ToString(), ModuleType.SPAPP_PORTAL.ToString(), LogType.WEBAPP.ToString());
                    return Json(exception.Message, JsonRequestBehavior.AllowGet);
                }
            }
            return Json("Saved");
        }

        #endregion

        #region Document Type

        /// <summary>
        /// Lists the account's document types through ViewBag.DocumentTypes. With no account in
        /// session, or when the lookup throws (the error is logged), the view is returned without
        /// ViewBag.DocumentTypes set.
        /// </summary>
        public ActionResult DocumentTypes()
        {

            if (Session["AccountID"] != null)
            {
                LookupValuesManager lookupValuesManager = new LookupValuesManager();
                List<LookupType> listLookupType = null;
                try
                {

                    listLookupType = lookupValuesManager.GetDocumentTypes(Convert.ToString(Session["AccountID"]));

                    ViewBag.DocumentTypes = listLookupType;
                }
                catch (Exception exception)
                {
                    new ErrorLogManager.eContracts365ErrorLog().LogError(exception, "SettingsController : DocumentTypes", Session["AccountID"].ToString(), LogPriority.Critical.ToString(), ModuleType.SPAPP_PORTAL.ToString(), LogType.WEBAPP.ToString());
                }
            }
            return View();
        }

        #endregion


    }
}
