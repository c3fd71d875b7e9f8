/*
 * Handles settings requests that edit approval field groups, add or update approval fields inside
 * a contract approval sheet's XML metadata, produce header-only template files from a list of
 * field display names, and store per-account integration schedules. Every action that reads
 * session state first checks Session["AccountID"], and all reads and writes are scoped to that
 * account ID. Group renames and field edits are written back into the approval sheet's metadata:
 * the metadata text is normalised so its ampersands parse as XML, edited with LINQ to XML, and
 * stored again as UTF-8 bytes. The approval-sheet actions write user activity entries after their
 * changes. Each action catches its own exceptions, logs them through eContracts365ErrorLog, and
 * replies with either the exception message or a fixed string as JSON.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ProjectManager;
using Cyvivik.eContracts365.ReportManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Xml.Linq;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {
        //
        // POST: /Settings/SaveApprovalFieldGroup
        /// <summary>
        /// This method is used to save the approval field group.
        /// </summary>
        /// <param name="collection">Set of key/value data.</param>
        /// <returns>JSON type data by converting input.</returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveApprovalFieldGroup(FormCollection collection)
        {
            // Created before the session check so that the catch block below can use it.
            eContracts365ErrorLog objeContracts365ErrorLog = new eContracts365ErrorLog();
            // With no account in session, nothing is saved and control falls through to the
            // "Saved" reply at the end.
            if (Session["AccountID"] != null)
            {
                try
                {
                    var accountID = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                    ApprovalFieldGroupsEntity objApprovalFieldGroupsEntity = new ApprovalFieldGroupsEntity();
                    // All groups for the account are fetched and then narrowed to the posted
                    // ApprovalSheetID, so the new group's Order counts only the groups on that
                    // sheet.
                    IEnumerable<ApprovalFieldGroupsEntity> listApprovalFieldGroupDetails = objLookupValuesManager.GetApprovalFieldGroups(accountID);
                    if (listApprovalFieldGroupDetails != null)
                    {
                        listApprovalFieldGroupDetails = listApprovalFieldGroupDetails.Where(u => u.ApprovalSheetID == collection["ApprovalSheetID"]);
                        // Order is stored as a string and starts at "4". With 0 groups on the
                        // sheet, the new group gets "4". With 2 groups, it gets Convert.ToString(2
                        // + 4), which is "6". The count is taken on a deferred query, so the
                        // filter runs again for each Count() call.
                        if (listApprovalFieldGroupDetails.Count() == 0)
                        {
                            objApprovalFieldGroupsEntity.Order = "4";
                        }
                        else
                        {
                            objApprovalFieldGroupsEntity.Order = Convert.ToString(listApprovalFieldGroupDetails.Count() + 4);
                        }
                    }
                    else
                    {
                        // A null list is treated like a sheet with no groups, so the group again
                        // gets "4".
                        objApprovalFieldGroupsEntity.Order = "4";
                    }
                    objApprovalFieldGroupsEntity.FieldGroup = collection["FieldGroup"];
                    objApprovalFieldGroupsEntity.Description = collection["Description"];
                    objApprovalFieldGroupsEntity.FieldRelatedTo = collection["FieldRelatedTo"];
                    objApprovalFieldGroupsEntity.FieldGroupName = collection["FieldGroupName"];
                    objApprovalFieldGroupsEntity.ApprovalSheetID = collection["ApprovalSheetID"];

                    // An empty RowKey means a new group. A filled RowKey names the stored group to
                    // edit.
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        // The new entity carries the posted values and the computed Order into
                        // AddApprovalFieldGroup, and a Create activity entry follows.
                        objLookupValuesManager.AddApprovalFieldGroup(accountID, objApprovalFieldGroupsEntity);
                        UserActivityEntity elogobj = new UserActivityEntity();
                        elogobj.ActionType = "Create";
                        elogobj.Activity = "Create New Group: " + objApprovalFieldGroupsEntity.FieldGroup;
                        elogobj.Object = "Contract Approval Field Groups";
                        elogobj.ObjectID = objApprovalFieldGroupsEntity.RowKey;
                        elogobj.ParentObject = "Settings";
                        elogobj.ParentObjectID = "";
                        // The session user name is URI-unescaped and then URL-decoded before it
                        // becomes the activity's UserID. The same conversion is repeated for every
                        // activity entry in this file.
                        elogobj.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager objActivity = new UserActivityManager();
                        objActivity.CreateUserActivity(Convert.ToString(Session["AccountID"]), elogobj);
                    }
                    else
                    {
                        // The stored group is read first because its old FieldGroup text is needed
                        // to find references in the sheet metadata, and its Order and
                        // FieldGroupName are kept.
                        ApprovalFieldGroupsEntity objExisting = objLookupValuesManager.GetApprovalFieldGroupDetails(accountID, collection["RowKey"]);
                        ContractApprovalSheetsEntity objEntitySheetEntity = objLookupValuesManager.GetContractApprovalSheetDetails(accountID, objApprovalFieldGroupsEntity.ApprovalSheetID);
                        if (objEntitySheetEntity != null)
                        {
                            // A plain text replace renames every matching element, so fields
                            // assigned to the group follow the rename. For example, renaming
                            // "Terms" to "Legal Terms" turns each <FieldGroup>Terms</FieldGroup>
                            // into <FieldGroup>Legal Terms</FieldGroup>. Only text that matches
                            // the old element exactly, character for character, is changed.
                            string metadata = objEntitySheetEntity.Metadata.Replace("<FieldGroup>" + objExisting.FieldGroup + "</FieldGroup>", "<FieldGroup>" + objApprovalFieldGroupsEntity.FieldGroup + "</FieldGroup>");
                            // This overload receives the rewritten metadata string separately from
                            // the loaded sheet entity.
                            objLookupValuesManager.UpdateContractApprovalSheet(accountID, objApprovalFieldGroupsEntity.ApprovalSheetID, metadata, objEntitySheetEntity);
                            UserActivityEntity elogobj = new UserActivityEntity();
                            elogobj.ActionType = "Update";
                            elogobj.Activity = "Edit Matadata: " + objEntitySheetEntity.ContractType;
                            elogobj.Object = "Contract Type Matadata";
                            elogobj.ObjectID = objEntitySheetEntity.RowKey;
                            elogobj.ParentObject = "Settings";
                            elogobj.ParentObjectID = "";
                            elogobj.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            UserActivityManager objActivity = new UserActivityManager();
                            objActivity.CreateUserActivity(Convert.ToString(Session["AccountID"]), elogobj);
                        }

                        // Order and FieldGroupName come from the stored group, so an edit changes
                        // only FieldGroup, Description, FieldRelatedTo and ApprovalSheetID.
                        objApprovalFieldGroupsEntity.Order = objExisting.Order;
                        objApprovalFieldGroupsEntity.FieldGroupName = objExisting.FieldGroupName;
                        objLookupValuesManager.UpdateApprovalFieldGroup(accountID, collection["RowKey"], objApprovalFieldGroupsEntity);
                        UserActivityEntity elogObj = new UserActivityEntity();
                        elogObj.ActionType = "Update";
                        // The activity text uses the group's previous name, read from objExisting,
                        // not the new one.
                        elogObj.Activity = "Edit Group: " + objExisting.FieldGroup;
                        elogObj.Object = "Contract Approval Field Groups";
                        elogObj.ObjectID = objExisting.RowKey;
                        elogObj.ParentObject = "Settings";
                        elogObj.ParentObjectID = "";
                        elogObj.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager objUsers = new UserActivityManager();
                        objUsers.CreateUserActivity(Convert.ToString(Session["AccountID"]), elogObj);
                    }
                }
                catch (Exception ex)
                {
                    string param = String.Join(",", collection);
                    if (objeContracts365ErrorLog == null)
                    {
                        objeContracts365ErrorLog = new eContracts365ErrorLog();
                    }
                    // The error is logged under ModuleType.Contracts with Medium priority, and the
                    // exception message becomes the JSON reply.
                    objeContracts365ErrorLog.LogError(ex, "SettingsController : SaveApprovalFieldGroup", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Contracts.ToString(), LogType.Exception.ToString(), param);
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            return Json("Saved");
        }

        /// <summary>
        /// Looks up one field definition in an approval sheet's metadata. Both FieldName and
        /// FieldRelatedTo must match exactly, including case.
        /// </summary>
        [HttpGet]
        public ActionResult GetApprovalFieldDetailsFromApprovalSheet(string fieldName, string fieldRelated, string contracttypeid)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // First() throws when no field matches. The catch then logs the three
                    // arguments and returns the exception message instead of a field, so callers
                    // may receive either an object or a string.
                    ApprovalSheetField contractFieldsEntity = (from u in new LookupValuesManager().GetIEnumContractApprovalSheetMetadata(Convert.ToString(Session["AccountID"]), contracttypeid)
                                                          where u.FieldName == fieldName && u.FieldRelatedTo == fieldRelated
                                                          select u).First();
                    return Json(contractFieldsEntity, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objeContracts365ErrorLog = new eContracts365ErrorLog();
                    objeContracts365ErrorLog.LogError(ex, "SettingsController : GetApprovalFieldDetailsFromApprovalSheet", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Exception.ToString(), fieldName, fieldRelated, contracttypeid);
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            // Returned only when no account is in session.
            return Json("Not Found", JsonRequestBehavior.AllowGet);
        }

        //
        // POST: /Settings/SaveApprovalFieldAndMetadataToApprovalSheet
        /// <summary>
        /// This method is used to save the approval field and matadata.
        /// </summary>
        /// <param name="collection">Set of key/value data.</param>
        /// <returns>JSON type data by converting input.</returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveApprovalFieldAndMetadataToApprovalSheet(FormCollection collection)
        {
            eContracts365ErrorLog objeContracts365ErrorLog = new eContracts365ErrorLog();
            // Declared outside the session check so that the final reply can return it. Without a
            // session, it goes back with its default property values.
            ApprovalSheetField contractFieldsEntity = new ApprovalSheetField();
            if (Session["AccountID"] != null)
            {
                var AccountID = Convert.ToString(Session["AccountID"]);
                try
                {
                    LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                    contractFieldsEntity.FieldDisplayName = collection["FieldDisplayName"];
                    // A blank FieldName marks a new field, whose internal name is derived from the
                    // display name.
                    if (string.IsNullOrEmpty(collection["FieldName"]))
                    {
                        string internalName = contractFieldsEntity.FieldDisplayName;
                        // Each run of characters other than letters, digits and underscore becomes
                        // one space, and then all spaces are removed. For example, "Contract Value
                        // ($)" becomes "Contract Value " and then "ContractValue". A null display
                        // name makes Regex.Replace throw, which lands in the catch.
                        internalName = Regex.Replace(internalName, @"[^a-zA-Z0-9_]+", " ");
                        contractFieldsEntity.FieldName = internalName.Replace(" ", string.Empty);
                    }
                    else
                    {
                        contractFieldsEntity.FieldName = collection["FieldName"];
                    }
                    contractFieldsEntity.FieldType = collection["FieldType"];
                    contractFieldsEntity.ChoiceValues = collection["ChoiceValues"];
                    contractFieldsEntity.FieldGroup = collection["FieldGroup"];
                    contractFieldsEntity.Description = collection["Description"];
                    contractFieldsEntity.FieldHelp = collection["FieldHelp"];
                    contractFieldsEntity.HelpText = collection["HelpText"];
                    contractFieldsEntity.FieldRelatedTo = collection["FieldRelatedTo"];

                    // The same blank-FieldName test picks the branch again. The derived name from
                    // above is what the metadata lookup compares against.
                    if (string.IsNullOrEmpty(collection["FieldName"]))
                    {
                        // A display name made only of symbols derives an empty FieldName. In that
                        // case nothing is added or patched, but the Create activity below is still
                        // written.
                        if (contractFieldsEntity.FieldName != "" && contractFieldsEntity.FieldName != null)
                        {
                            // The field is added with the ContractTypeID form value as the sheet
                            // key. The sheet is then reloaded so that its stored metadata entries
                            // for this field can be patched.
                            objLookupValuesManager.AddApprovalFieldToApprovalSheet(AccountID, collection["ContractTypeID"], contractFieldsEntity);

                            ContractApprovalSheetsEntity sheetEntity = objLookupValuesManager.GetContractApprovalSheetDetails(AccountID, collection["ContractTypeID"]);
                            if (sheetEntity != null && sheetEntity.Metadata != "")
                            {
                                // Repeated escaping is collapsed first. The loop runs at least
                                // once and keeps turning "&amp;" into "&" until none is left, so
                                // "&amp;amp;" becomes "&amp;" and then "&".
                                do
                                {
                                    sheetEntity.Metadata = sheetEntity.Metadata.Replace("&amp;", "&");
                                }
                                while (sheetEntity.Metadata.Contains("&amp;"));
                                // Every ampersand is then escaped exactly once, so XDocument.Parse
                                // also accepts text such as "R&D" that was stored unescaped.
                                sheetEntity.Metadata = sheetEntity.Metadata.Replace("&", "&amp;");
                                XDocument doc = new XDocument();
                                doc = XDocument.Parse(sheetEntity.Metadata);
                                // Selects each <Metadata> element whose <FieldName> child equals
                                // the field's name. Any <Metadata> element without a FieldName
                                // child makes .Value throw. The query is deferred, so Count()
                                // below re-runs it on the edited document, and it still matches
                                // because FieldName itself is never changed.
                                IEnumerable<XElement> list = doc.Descendants("Metadata").Where(x => x.Element("FieldName").Value == contractFieldsEntity.FieldName);

                                foreach (XElement x in list)
                                {
                                    // Each matching entry has its stored properties overwritten
                                    // with the posted values. SetValue needs every one of these
                                    // child elements to exist in the entry.
                                    x.Element("FieldType").SetValue(contractFieldsEntity.FieldType);
                                    x.Element("Description").SetValue(contractFieldsEntity.Description);
                                    x.Element("ChoiceValues").SetValue(contractFieldsEntity.ChoiceValues);
                                    x.Element("FieldHelp").SetValue(contractFieldsEntity.FieldHelp);
                                    x.Element("HelpText").SetValue(contractFieldsEntity.HelpText);
                                    x.Element("FieldDisplayName").SetValue(contractFieldsEntity.FieldDisplayName);
                                    x.Element("FieldRelatedTo").SetValue(contractFieldsEntity.FieldRelatedTo);
                                }
                                // The sheet is written back only when at least one entry matched.
                                // Otherwise the stored metadata is left as it was.
                                if (list.Count() > 0)
                                {
                                    // The edited document is serialised and kept as UTF-8 bytes in
                                    // MetadataInBytes, and the Metadata string is cleared. The
                                    // update therefore carries the XML only in byte form.
                                    sheetEntity.Metadata = Convert.ToString(doc);
                                    sheetEntity.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(sheetEntity.Metadata ?? ""));
                                    sheetEntity.Metadata = "";

                                    objLookupValuesManager.UpdateContractApprovalSheet(AccountID, sheetEntity.RowKey, sheetEntity);
                                }
                            }
                        }
                    }
                    else
                    {
                        // For an existing FieldName, the field is added the same way and its
                        // metadata entries are patched. This branch does not rewrite
                        // FieldRelatedTo, and it records an extra Update activity after saving.
                        objLookupValuesManager.AddApprovalFieldToApprovalSheet(AccountID, collection["ContractTypeID"], contractFieldsEntity);

                        ContractApprovalSheetsEntity sheetEntity = objLookupValuesManager.GetContractApprovalSheetDetails(AccountID, collection["ContractTypeID"]);
                        if (sheetEntity != null && sheetEntity.Metadata != "")
                        {
                            // Same ampersand normalisation as the new-field branch, so that values
                            // escaped several times collapse before parsing.
                            XDocument doc = new XDocument();
                            do
                            {
                                sheetEntity.Metadata = sheetEntity.Metadata.Replace("&amp;", "&");
                            }
                            while (sheetEntity.Metadata.Contains("&amp;"));
                            sheetEntity.Metadata = sheetEntity.Metadata.Replace("&", "&amp;");
                            doc = XDocument.Parse(sheetEntity.Metadata);
                            // Matches on the posted FieldName as given, with no derivation.
                            IEnumerable<XElement> list = doc.Descendants("Metadata").Where(x => x.Element("FieldName").Value == contractFieldsEntity.FieldName);

                            foreach (XElement x in list)
                            {
                                x.Element("FieldType").SetValue(contractFieldsEntity.FieldType);
                                x.Element("ChoiceValues").SetValue(contractFieldsEntity.ChoiceValues);
                                x.Element("Description").SetValue(contractFieldsEntity.Description);
                                x.Element("FieldHelp").SetValue(contractFieldsEntity.FieldHelp);
                                x.Element("HelpText").SetValue(contractFieldsEntity.HelpText);
                                x.Element("FieldDisplayName").SetValue(contractFieldsEntity.FieldDisplayName);
                            }
                            if (list.Count() > 0)
                            {
                                sheetEntity.Metadata = Convert.ToString(doc);
                                sheetEntity.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(sheetEntity.Metadata ?? ""));
                                sheetEntity.Metadata = "";
                                objLookupValuesManager.UpdateContractApprovalSheet(AccountID, sheetEntity.RowKey, sheetEntity);
                                UserActivityEntity elxogobj = new UserActivityEntity();
                                elxogobj.ActionType = "Update";
                                elxogobj.Activity = "Edit Approval Sheet: " + sheetEntity.Metadata;
                                elxogobj.Object = "Contract Approval Sheets";
                                elxogobj.ObjectID = sheetEntity.RowKey;
                                elxogobj.ParentObject = "Settings";
                                elxogobj.ParentObjectID = "";
                                elxogobj.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                UserActivityManager objActivity = new UserActivityManager();
                                objActivity.CreateUserActivity(Convert.ToString(Session["AccountID"]), elxogobj);
                            }
                        }
                    }
                    // This Create entry is written after either branch, including edits and the
                    // case where an empty derived FieldName skipped the save.
                    UserActivityEntity elogobj = new UserActivityEntity();
                    elogobj.ActionType = "Create";
                    elogobj.Activity = "Create Approval Field: " + contractFieldsEntity.FieldDisplayName;
                    elogobj.Object = "Contract Approval Sheets";
                    elogobj.ObjectID = contractFieldsEntity.FieldName;
                    elogobj.ParentObject = "Settings";
                    elogobj.ParentObjectID = "";
                    elogobj.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    UserActivityManager objActivityObj = new UserActivityManager();
                    objActivityObj.CreateUserActivity(Convert.ToString(Session["AccountID"]), elogobj);
                }
                catch (Exception ex)
                {
                    string param = String.Join(",", collection);
                    if (objeContracts365ErrorLog == null)
                    {
                        objeContracts365ErrorLog = new eContracts365ErrorLog();
                    }
                    objeContracts365ErrorLog.LogError(ex, "SettingsController : SaveApprovalFieldAndMetadataToApprovalSheet", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Contracts.ToString(), LogType.Exception.ToString(), param);
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            // Replies with the field as built from the form, including any derived FieldName, so
            // the caller learns the internal name.
            return Json(contractFieldsEntity);
        }

        /// <summary>
        /// Builds a header-only spreadsheet template with one column per field display name and no
        /// rows. The field list is model-bound from the GET request.
        /// </summary>
        [HttpGet]
        public ActionResult generateExcelFile(IEnumerable<CounterpartyFieldsEntity> Collection)
        {
            string Columnname = "SampleFile";
            try
            {
                // Columns follow FieldName order, not display-name order. A null collection makes
                // OrderBy throw, and the error is handled by the catch.
                Collection = Collection.OrderBy(a => a.FieldName);
                DataSet ds = new DataSet();

                DataTable dt = new DataTable();

                foreach (var data in Collection)
                {
                    // Two fields with the same display name make Columns.Add throw a
                    // DuplicateNameException, which is caught and returned as a message.
                    dt.Columns.Add(data.FieldDisplayName);
                }

                ds.Tables.Add(dt);
                // Output files go into the site's ExportedFiles folder. The link returned at the
                // end is relative to that location.
                string serverPath = HttpContext.Server.MapPath("~/ExportedFiles");

                DateTime nowtime = DateTime.Now;
                // The name combines a fixed prefix, the label "SampleFile" and the local time as
                // MMddyyyy_hhmmss. Here hh is the 12-hour clock, with no AM/PM marker.
                string fileName = "eContracts_" + Columnname + "_" + nowtime.ToString("MMddyyyy_hhmmss") + ".xlsx";
                string path = System.IO.Path.Combine(serverPath, fileName);

                GenerateFile objGenerateFile = new GenerateFile();
                // GenerateFile receives the whole DataSet and the physical path, and writes the
                // workbook there.
                objGenerateFile.GenerateExcelFileWithColumn(ds, path);

                // The reply is a relative link to the written file, not the file contents.
                return Json("../ExportedFiles/" + fileName, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog objeContracts365ErrorLog = new eContracts365ErrorLog();
                // Errors from this action are filed under ModuleType.RFx, with the "SampleFile"
                // label as extra context.
                objeContracts365ErrorLog.LogError(ex, "SettingsController : generateExcelFile", Convert.ToString(Session["AccountID"]), LogPriority.Medium.ToString(), ModuleType.RFx.ToString(), LogType.Exception.ToString(), Columnname);
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Produces the same header-only template as generateExcelFile, but writes it as a
        /// DataTable XML file.
        /// </summary>
        [HttpGet]
        public ActionResult generateXMLFile(IEnumerable<CounterpartyFieldsEntity> Collection)
        {
            string Columnname = "SampleFile";
            try
            {
                Collection = Collection.OrderBy(a => a.FieldName);
                DataSet ds = new DataSet();

                DataTable dt = new DataTable();

                foreach (var data in Collection)
                {
                    dt.Columns.Add(data.FieldDisplayName);
                }

                ds.Tables.Add(dt);
                string serverPath = HttpContext.Server.MapPath("~/ExportedFiles");

                DateTime nowtime = DateTime.Now;
                string fileName = "eContracts_" + Columnname + "_" + nowtime.ToString("MMddyyyy_hhmmss") + ".xml";
                string path = System.IO.Path.Combine(serverPath, fileName);

                GenerateFile objGenerateFile = new GenerateFile();

                // The writer opens in append mode, so a file already at this path would be
                // extended rather than replaced. The folder must already exist for the writer to
                // open.
                using (StreamWriter writer = new StreamWriter(path, true))
                {
                    // WriteSchema writes the table's schema along with its data, so the column
                    // names are kept even though the table has no rows.
                    dt.WriteXml(writer, XmlWriteMode.WriteSchema);
                }

                return Json("../ExportedFiles/" + fileName, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog objeContracts365ErrorLog = new eContracts365ErrorLog();
                objeContracts365ErrorLog.LogError(ex, "SettingsController : generateXMLFile", Convert.ToString(Session["AccountID"]), LogPriority.Medium.ToString(), ModuleType.RFx.ToString(), LogType.Exception.ToString(), Columnname);
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Creates or updates the account's integration schedule from a PUT form. Every reply is a
        /// status string, not the saved entity.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SaveIntegrationSettings(FormCollection collection)
        {
            // Stays false unless the insert or update call reports success.
            bool IsSave = false;
            if (Session["AccountID"] != null)
            {
                try
                {
                    General.General objGeneral = new General.General();
                    IntegrationSettingsEntity entity = null;

                    // An empty IntegrationID means a new integration. Otherwise it identifies the
                    // stored one to load and edit.
                    if (string.IsNullOrEmpty(Convert.ToString(collection["IntegrationID"])))
                    {
                        TableStorageHandler objTableStorageHandler = new TableStorageHandler();
                        entity = new IntegrationSettingsEntity();
                        // The new entity is partitioned by account ID and gets a fresh RowKey from
                        // TableStorageHandler.
                        entity.PartitionKey = Convert.ToString(Session["AccountID"]);
                        entity.RowKey = objTableStorageHandler.GenerateRowKey();

                        if (!string.IsNullOrEmpty(collection["Metadata"]))
                        {
                            // Metadata arrives HTML-encoded and is decoded before storage. A
                            // missing value is stored as an empty string, and so are the optional
                            // FTP fields below.
                            entity.Metadata = HttpUtility.HtmlDecode(collection["Metadata"]);
                        }
                        else
                        {
                            entity.Metadata = "";
                        }
                        if (!string.IsNullOrEmpty(collection["IntegrationFTPUrl"]))
                        {
                            entity.IntegrationFTPUrl = Convert.ToString(collection["IntegrationFTPUrl"]);
                        }
                        else
                        {
                            entity.IntegrationFTPUrl = "";
                        }
                        if (!string.IsNullOrEmpty(collection["IntegrationFTPFolderName"]))
                        {
                            entity.IntegrationFTPFolderName = Convert.ToString(collection["IntegrationFTPFolderName"]);
                        }
                        else
                        {
                            entity.IntegrationFTPFolderName = "";
                        }
                        if (!string.IsNullOrEmpty(collection["FTPUserName"]))
                        {
                            entity.FTPUserName = Convert.ToString(collection["FTPUserName"]);
                        }
                        else
                        {
                            entity.FTPUserName = "";
                        }
                        if (!string.IsNullOrEmpty(collection["FTPUserPassword"]))
                        {
                            entity.FTPUserPassword = Convert.ToString(collection["FTPUserPassword"]);
                        }
                        else
                        {
                            entity.FTPUserPassword = "";
                        }
                        // Only new integrations are marked "Yes" here. Updates leave
                        // IsRunnowAvailable as stored.
                        entity.IsRunnowAvailable = "Yes";
                        // These three values are copied as posted. A missing key leaves them null
                        // rather than empty.
                        entity.IntegrationType = Convert.ToString(collection["IntegrationType"]);
                        entity.RecurrenceType = Convert.ToString(collection["RecurrenceType"]);
                        entity.RecurrenceStartOption = Convert.ToString(collection["RecurrenceStartOption"]);

                        // The next run date is computed from the account, the recurrence type and
                        // the start option. LastRecurrenceDate starts null for a new entry.
                        IntegrationOccurrence dateTime = objGeneral.GetIntegrationValues(entity.PartitionKey, entity.RecurrenceType, entity.RecurrenceStartOption, null);
                        entity.NextRecurrenceStartDate = dateTime.RecurrenceStartDate;
                        entity.LastRecurrenceDate = null;

                        IsSave = objGeneral.InsertIntegrationSettings(entity);
                    }
                    else
                    {
                        // The stored entity is loaded by account and IntegrationID. If this
                        // returns null, the property writes below throw and the reply becomes
                        // "Internal Server Error."
                        entity = objGeneral.GetIntegrationSettings(Convert.ToString(Session["AccountID"]), Convert.ToString(collection["IntegrationID"]));

                        // Each optional field is replaced on every edit. Omitting a field in the
                        // form clears it to an empty string instead of keeping the stored value.
                        if (!string.IsNullOrEmpty(collection["Metadata"]))
                        {
                            entity.Metadata = HttpUtility.HtmlDecode(collection["Metadata"]);
                        }
                        else
                        {
                            entity.Metadata = "";
                        }

                        if (!string.IsNullOrEmpty(collection["IntegrationFTPUrl"]))
                        {
                            entity.IntegrationFTPUrl = Convert.ToString(collection["IntegrationFTPUrl"]);
                        }
                        else
                        {
                            entity.IntegrationFTPUrl = "";
                        }
                        if (!string.IsNullOrEmpty(collection["IntegrationFTPFolderName"]))
                        {
                            entity.IntegrationFTPFolderName = Convert.ToString(collection["IntegrationFTPFolderName"]);
                        }
                        else
                        {
                            entity.IntegrationFTPFolderName = "";
                        }
                        if (!string.IsNullOrEmpty(collection["FTPUserName"]))
                        {
                            entity.FTPUserName = Convert.ToString(collection["FTPUserName"]);
                        }
                        else
                        {
                            entity.FTPUserName = "";
                        }
                        if (!string.IsNullOrEmpty(collection["FTPUserPassword"]))
                        {
                            entity.FTPUserPassword = Convert.ToString(collection["FTPUserPassword"]);
                        }
                        else
                        {
                            entity.FTPUserPassword = "";
                        }
                        entity.IntegrationType = Convert.ToString(collection["IntegrationType"]);
                        entity.RecurrenceType = Convert.ToString(collection["RecurrenceType"]);
                        entity.RecurrenceStartOption = Convert.ToString(collection["RecurrenceStartOption"]);

                        // The next run date is recomputed on every edit from the stored
                        // PartitionKey and the new recurrence settings, while LastRecurrenceDate
                        // keeps its stored value.
                        IntegrationOccurrence dateTime = objGeneral.GetIntegrationValues(entity.PartitionKey, entity.RecurrenceType, entity.RecurrenceStartOption, null);
                        entity.NextRecurrenceStartDate = dateTime.RecurrenceStartDate;

                        IsSave = objGeneral.UpdateIntegrationSettings(entity);
                    }
                    // The insert or update result chooses between the two status messages.
                    if (IsSave)
                    {
                        return Json("Integration Settings is Saved");
                    }
                    else
                    {
                        return Json("Unable to Save");
                    }
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objeContracts365ErrorLog = new eContracts365ErrorLog();
                    // The exception is logged, but the caller receives a fixed text instead of the
                    // exception message.
                    objeContracts365ErrorLog.LogError(ex, "SettingsController : SaveIntegrationSettings", Convert.ToString(Session["AccountID"]), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Exception.ToString());
                    return Json("Internal Server Error.");
                }
            }
            else
            {
                // Returned when the session has no account, before any storage call.
                return Json("Account ID Not Available");
            }
        }
        /// <summary>
        /// Returns every integration setting stored for the session's account as JSON over GET.
        /// </summary>
        [HttpGet]
        public ActionResult GetAllIntegrationSetting()
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // The single-argument GetIntegrationSettings overload takes only the account,
                    // unlike the two-argument lookup used when saving.
                    var integSettingEntity = new General.General().GetIntegrationSettings(Session["AccountID"].ToString());
                    return Json(integSettingEntity, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objeContracts365ErrorLog = new eContracts365ErrorLog();
                    objeContracts365ErrorLog.LogError(ex, "SettingsController : GetAllIntegrationSetting", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Exception.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // Returned only when no account is in session.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
    }
}
