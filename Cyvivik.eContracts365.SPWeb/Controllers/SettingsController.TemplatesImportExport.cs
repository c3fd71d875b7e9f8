/*
 * Serves the account settings pages for document templates, recycle bins, global settings and the
 * import and export of configuration, counterparties and contracts. Every action reads the account
 * from Session["AccountID"]. Import and export actions reject the literal account text
 * {accountid}, pass the work to General.General, and report the outcome as JSON to the client
 * script. SaveTemplate and UpdateTemplate write the template row through LookupValuesManager, then
 * update business areas, record user activity and queue a relationaldata message. Most actions log
 * failures through eContracts365ErrorLog and return an empty view or a failure message rather than
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.IO;
using System.Configuration;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.ReportManager;
using Cyvivik.eContracts365.ProjectManager;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Upload Template View
        /// </summary>
        /// <returns></returns>
        public ActionResult UploadTemplate()
        {
            // The manager is created before the session check so that both the normal path and the
            // catch path can use it. When no account is in session, the method falls through to a
            // view with no model.
            LookupValuesManager lvManager = new LookupValuesManager();
            if (Session["AccountID"] != null)
            {
                try
                {
                    // Convert.ToString of a null session value gives an empty string, but the
                    // session was already checked for null above. This test only rejects the
                    // literal text "undefined", which returns a model-less view.
                    if (Convert.ToString(Session["AccountID"]) != "undefined")
                    {
                        AccountSettingEntity aSettings = new AccountManager.AccountManager().GetAccountSettingDetails(Convert.ToString(Session["AccountID"]));
                        // The stored format is turned into .NET date tokens by lower-casing the
                        // day and year letters, so "DD/MM/YYYY" becomes "dd/MM/yyyy" and MM is
                        // left as the month. A missing setting or an empty format falls back to
                        // "MM/dd/yyyy".
                        ViewBag.DateFormat = aSettings == null || string.IsNullOrEmpty(aSettings.DateFormat) ? "MM/dd/yyyy" : aSettings.DateFormat.Replace("DD", "dd").Replace("YYYY", "yyyy");
                        IEnumerable<DocumentTemplateEntity> documentTemplates = lvManager.GetTemplateDocuments(Convert.ToString(Session["AccountID"]));
                        List<DocumentTemplateEntity> lstDocumentTemplate = new List<DocumentTemplateEntity>();
                        // Only the first template marked IsBlankDocument "Yes" goes to the front
                        // of the list. Any further blank templates are left out entirely, because
                        // the next step adds only templates that are not marked "Yes".
                        if (documentTemplates.Where(q => q.IsBlankDocument == "Yes").ToList().FirstOrDefault() != null)
                        {
                            lstDocumentTemplate.Add(documentTemplates.Where(q => q.IsBlankDocument == "Yes").ToList().FirstOrDefault());
                        }
                        // For templates A (blank), B and C (not blank), the model is ordered A, B,
                        // C. With no blank template, the model is just the non-blank templates in
                        // the order the manager returned them.
                        lstDocumentTemplate = lstDocumentTemplate.Concat(documentTemplates.Where(q => q.IsBlankDocument != "Yes").ToList()).ToList();

                        return View(lstDocumentTemplate);

                    }
                    return View();

                }
                catch (Exception ex)
                {
                    // The catch block can only run inside the session null check, so the ToString
                    // on the session value here has a value to work on.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : UploadTemplate", Session["AccountID"].ToString(), LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.System.ToString(), new string[0]);
                    return View();
                }
            }
            return View();
        }


        /// <summary>
        /// Template Configuration Keywords
        /// </summary>
        /// <returns></returns>
        public ActionResult TemplateConfigurationKeywords()
        {
            try
            {

                // The model is the account's contract fields plus two fixed keywords,
                // BaseContractValue and ContractCurrency, so the keywords view lists them as
                // usable placeholders.
                IEnumerable<ContractFieldsEntity> _contractFields = new LookupValuesManager().GetContractFields(Convert.ToString(Session["AccountID"]));
                if (_contractFields != null)
                {
                    // The extra entries are built with only a display name, a field name and the
                    // type "Single Line Text"; all other properties keep their defaults.
                    ContractFieldsEntity myentity = new ContractFieldsEntity();
                    myentity.FieldDisplayName = "Base Contract Value";
                    myentity.FieldName = "BaseContractValue";
                    myentity.FieldType = "Single Line Text";
                    var extraentity = new[] {myentity};

                    // Union removes duplicates with the entity's own equality, which does not
                    // dedupe by FieldName. The GroupBy below does that.
                    var res1 = _contractFields.Union(extraentity);

                    myentity = new ContractFieldsEntity();
                    myentity.FieldDisplayName = "Contract Currency";
                    myentity.FieldName = "ContractCurrency";
                    myentity.FieldType = "Single Line Text";
                    extraentity = new[] { myentity};

                   
                    // GroupBy keeps the first entity for each FieldName. Account fields come
                    // before the two added entries, so an account field already named
                    // BaseContractValue wins over the fixed one. The result is then sorted by
                    // FieldName.
                    var res = (res1.Union(extraentity)).GroupBy(x => x.FieldName).Select(y => y.First()).OrderBy(z=>z.FieldName);
                    

                    return View(res);
                }
                return View();
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "SettingsController : TemplateConfigurationKeywords", Session["AccountID"].ToString(), LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.System.ToString(), new string[0]);
                return View();
            }
        }

        /// <summary>
        /// Alert View
        /// </summary>
        /// <returns></returns>
        public ActionResult Alert()
        {
            return View();
        }

        /// <summary>
        /// Log History View
        /// </summary>
        /// <returns></returns>
        public ActionResult LogHistory()
        {
            return View();
        }

        /// <summary>
        /// Recycle Bin View
        /// </summary>
        /// <returns></returns>
        public ActionResult RecycleBin()
        {
            // The model is whatever the contract manager returns for this account, with both extra
            // arguments passed as empty strings.
            var recentlyDeletedContract = new ContractManager.ContractManager().GetContractsInRecycleBin(Convert.ToString(Session["AccountID"]), "", "");
            return View(recentlyDeletedContract);
        }

        /// <summary>
        /// Requests Recycle Bin View
        /// </summary>
        /// <returns></returns>
        public ActionResult RecycleBinRequests()
        {
            // The model is the account's deleted requests, fetched without extra filters.
            var recentlyDeleted = new RequestManager.RequestManager().GetRequestsInRecyclebin(Convert.ToString(Session["AccountID"]));
            return View(recentlyDeleted);
        }

        /// <summary>
        /// Backup and Restore View
        /// </summary>
        /// <returns></returns>
        public ActionResult Backup_Restore()
        {
            // The view is returned as a partial view, so it renders without the layout and can be
            // loaded into an existing page.
            return this.PartialView("Backup_Restore");
        }



        /// <summary>
        /// Global Settings - Account info
        /// </summary>
        /// <returns></returns>
        public ActionResult GlobalSettings()
        {
            General.General general = new General.General();
            // The model starts as null so that, if loading fails, the error is logged and the view
            // still renders, just with no settings model.
            GlobalSettingsEntity globalSettings = null;
            try {
                globalSettings = general.GetGlobalSettings(Convert.ToString(Session["AccountID"]));

            }catch (Exception ex) {
                new eContracts365ErrorLog().LogError(ex, "SettingsController : GlobalSettings", Session["AccountID"].ToString(), LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.System.ToString(), new string[0]);
            }

            return View(globalSettings);

        }
        /// <summary>
        /// Import Configuration
        /// </summary>
        /// <returns></returns>
        public ActionResult ImportConfiguration()
        {
            return View();
        }
        /// <summary>
        /// Import actions receive a file path from the query string and respond with a plain JSON
        /// string. AllowGet is required because MVC refuses to serialize JSON for a GET request
        /// without it.
        /// </summary>
        [HttpGet]
        public ActionResult GetImportConfiguration(string filepath)
        {
            string AccountID = Convert.ToString(Session["AccountID"]);
            // A session value equal to the literal text {accountid} is rejected before any work.
            // An empty account ID is not rejected here and goes on to the import call.
            if (AccountID == "{accountid}")
            {
                return Json("Invalid account id", JsonRequestBehavior.AllowGet);
            }
            try
            {
                General.General general = new General.General();


                // The import runs synchronously, so the success message is only sent once
                // GetImportConfiguration returns without throwing.
                general.GetImportConfiguration(AccountID, filepath);
                return Json("Successfully Imported Configurations", JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "SettingsController : GetImportConfiguration", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.System.ToString(), new String[] { filepath });
                // The file path is passed to the error log as extra data, so the failed input can
                // be traced. The client receives only a fixed failure string.
                return Json("Failed to Imported Configurations", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Import Counterparty
        /// </summary>
        /// <returns></returns>
        [FeatureActionFilters]
        public ActionResult ImportCounterparty()
        {
            return View();
        }
        /// <summary>
        /// Works like GetImportConfiguration but imports counterparties, and logs errors under the
        /// Counterparty module.
        /// </summary>
        [HttpGet]
        public ActionResult GetImportCounterparty(string filepath)
        {
            string AccountID = Convert.ToString(Session["AccountID"]);
            if (AccountID == "{accountid}")
            {
                return Json("Invalid account id", JsonRequestBehavior.AllowGet);
            }
            try
            {
                General.General general = new General.General();
                


                // Any exception from the import, including one caused by a bad path, is caught
                // below and turned into a failure string.
                general.GetImportCounterparty(AccountID, filepath);
                return Json("Successfully Imported Counterparty", JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "SettingsController : GetImportCounterparty", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.System.ToString(), new String[] { filepath });
                return Json("Failed to Imported Counterparty", JsonRequestBehavior.AllowGet);
            }
        }
        
        /// <summary>
        /// Import Contracts and Metadata
        /// </summary>
        /// <returns></returns>
        public ActionResult ImportContractsAndMetadata()
        {
            return View();
        }
        /// <summary>
        /// Works like the other import actions but imports contracts and metadata, and logs errors
        /// under the Contract module.
        /// </summary>
        [HttpGet]
        public ActionResult GetImportContractsAndMetadata(string filepath)
        {
            string AccountID = Convert.ToString(Session["AccountID"]);
            if (AccountID == "{accountid}")
            {
                return Json("Invalid account id", JsonRequestBehavior.AllowGet);
            }
            try
            {
                General.General general = new General.General();
               


                // The call and the success reply are in the same try block, so a partial import
                // that throws still reports failure.
                general.GetImportContractsandMetadata(AccountID, filepath);
                return Json("Successfully Imported ContractsAndMetadata", JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "SettingsController : GetImportContractsAndMetadata", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.System.ToString(), new String[] { filepath });
                return Json("Failed to Imported ContractsAndMetadata", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Export Configuration
        /// </summary>
        /// <returns></returns>
        public ActionResult ExportConfiguration()
        {
            return View();
        }
        /// <summary>
        /// Unlike the counterparty and contract exports, every reply from this action is an object
        /// with success and msg fields, and url as well on the normal path.
        /// </summary>
        [HttpGet]
        public ActionResult GetExportConfiguration()
        {


            string AccountID = Convert.ToString(Session["AccountID"]);
            string Message = "";
            string DownloadURL = "";
            // Convert.ToString turns a missing session value into an empty string, so only the
            // literal {accountid} is stopped here. An empty value reaches the else branch below.
            if (AccountID == "{accountid}")
            {
                return Json(new { success = false, msg = "Invalid account id" }, JsonRequestBehavior.AllowGet);
            }
            try
            {
                // An empty account ID still returns success = true, with the message "accountid
                // null will not allow" and an empty url. Callers must look at url or msg, not only
                // at success.
                if (!string.IsNullOrEmpty(AccountID))
                {
                    string filepath = HttpContext.Server.MapPath(@"~/ExportedFiles");
                    DateTime dt = DateTime.Now;
                    // The zip name combines the date as eight digits (month, day, year), the
                    // account ID and a GUID in "N" format (32 hex digits, no hyphens). Two exports
                    // on the same day therefore get distinct file names.
                    string zipfilepath= HttpContext.Server.MapPath(@"~/ExportedFiles/Configuration_" + dt.ToString("MMddyyyy") + "_" + AccountID + "_" + Guid.NewGuid().ToString("N") + ".zip");
                    // fileName is only a name, not a path. The export call gets it alongside the
                    // full zip path.
                    string fileName = "eContracts_Configuration_" + dt.ToString("MMddyyyy") + "_.xml";
                    string newfilepath = System.IO.Path.Combine(filepath, fileName);
                    General.General general = new General.General();

                    general.GetExportConfiguration(AccountID, fileName, zipfilepath);

                    Message = "Successfully Exported Configurations";
                    // The URL is relative to the current page and points at the zip under
                    // ~/ExportedFiles. It uses only the file name from the mapped server path, so
                    // no physical path is exposed.
                    DownloadURL = "../ExportedFiles/" + System.IO.Path.GetFileName(zipfilepath);
                }
                else
                {
                    // No export is attempted in this branch, and the reply is still sent as
                    // success.
                    Message = "accountid null will not allow";
                }

                // Both branches meet here, so success is true whether or not a zip was produced.
                return Json(new { success = true, msg = Message, url = DownloadURL }, JsonRequestBehavior.AllowGet);

            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "SettingsController : GetExportConfiguration", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.System.ToString(), new string[0]);
                // Failures return success = false with no url, which keeps the reply object shape
                // used by the rest of this action.
                return Json(new { success = false, msg = "Failed to Export Configurations" }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Export Counterparty
        /// </summary>
        /// <returns></returns>
        [FeatureActionFilters]
        public ActionResult ExportCounterparty()
        {
            return View();
        }
        [HttpGet]
        public ActionResult GetExportCounterparty()
        {

            string AccountID = Convert.ToString(Session["AccountID"]);
            string Message = "";
            string DownloadURL = "";
            // Unlike GetExportConfiguration, the invalid-account and failure replies here are
            // plain JSON strings, while success is an object with success, msg and url. Callers
            // must handle both shapes.
            if (AccountID == "{accountid}")
            {
                // This early return is a bare string, not an object with a success field.
                return Json("Invalid account id", JsonRequestBehavior.AllowGet);
            }
            try
            {
                if (!string.IsNullOrEmpty(AccountID))
                {


                    string filepath = HttpContext.Server.MapPath(@"~/ExportedFiles");
                    DateTime dt = DateTime.Now;
                    string zipfilepath = HttpContext.Server.MapPath(@"~/ExportedFiles/Counterparty_" + dt.ToString("MMddyyyy") + "_" + AccountID + "_" + Guid.NewGuid().ToString("N") + ".zip");
                    string fileName = "eContracts_CounterpartyList_" + dt.ToString("MMddyyyy") + "_.xml";
                    string newfilepath = System.IO.Path.Combine(filepath, fileName);
                    

                    General.General general = new General.General();

                    // Produces the counterparty zip at zipfilepath. The file name, prefixed
                    // "Counterparty_", follows the same pattern as the configuration export.
                    general.GetExportCounterparty(AccountID, fileName, zipfilepath);

                    Message = "Successfully Exported Counterparty";
                    DownloadURL = "../ExportedFiles/" + System.IO.Path.GetFileName(zipfilepath);
                }
                else
                {
                    Message = "accountid null will not allow";
                }

                return Json(new { success = true, msg = Message, url = DownloadURL }, JsonRequestBehavior.AllowGet);

            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "SettingsController : GetExportCounterparty", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.System.ToString(), new string[0]);
                // The failure reply is a plain string, and the error is logged under the
                // Counterparty module.
                return Json("Failed to Export Counterparty", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Export Contracts and Metadata
        /// </summary>
        /// <returns></returns>
        public ActionResult ExportContractsandMetadata()
        {
            return View();
        }
        [HttpGet]
        public ActionResult GetExportContractsandMetadata()
        {

            string AccountID = Convert.ToString(Session["AccountID"]);
            string Message = "";
            string DownloadURL = "";
            if (AccountID == "{accountid}")
            {
                // As in the counterparty export, this invalid-account reply is a bare string
                // rather than an object.
                return Json("Invalid account id", JsonRequestBehavior.AllowGet);
            }
            try
            {
                if (!string.IsNullOrEmpty(AccountID))
                {
                    string filepath = HttpContext.Server.MapPath(@"~/ExportedFiles");
                    DateTime dt = DateTime.Now;
                    string zipfilepath = HttpContext.Server.MapPath(@"~/ExportedFiles/ContractsandMetadata_" + dt.ToString("MMddyyyy") + "_" + AccountID + "_" + Guid.NewGuid().ToString("N") + ".zip");
                    string fileName = "eContracts_ContractsAndMetadata_" + dt.ToString("MMddyyyy") + "_.xml";
                    string newfilepath = System.IO.Path.Combine(filepath, fileName);
                    General.General general = new General.General();


                    // Produces the contracts-and-metadata zip. Its name uses the
                    // "ContractsandMetadata_" prefix with the same date, account and GUID parts.
                    general.GetExportContractsandMetadata(AccountID, fileName, zipfilepath);

                    Message = "Successfully Exported ContractsandMetadata";
                    DownloadURL = "../ExportedFiles/" + System.IO.Path.GetFileName(zipfilepath);

                }
                else
                {
                    Message = "accountid null will not allow";
                }

                return Json(new { success = true, msg = Message, url = DownloadURL }, JsonRequestBehavior.AllowGet);

            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "SettingsController : GetExportContractsandMetadata", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.System.ToString(), new string[0]);
                // The failure reply is a plain string, and the error is logged under the Contract
                // module.
                return Json("Failed to Export ContractsandMetadata", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Save Uploaded Template file in Blob and Template Entity in Database
        /// </summary>
        /// <returns>Message</returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveTemplate()
        {
            // The request is read from HttpContext.Current instead of being model-bound, so the
            // uploaded file and form fields are read by hand below.
            HttpRequest request = System.Web.HttpContext.Current.Request;
            string AccountID = Convert.ToString(Session["AccountID"]);
            DocumentTemplateEntity template = new DocumentTemplateEntity();
            // Both an empty session value and the literal {accountid} are rejected before anything
            // is stored.
            if (string.IsNullOrEmpty(AccountID) || AccountID == "{accountid}")
            {
                return Json(new { success = false, msg = "Invalid account id" });
            }
            try
            {
                string newFileName = "";
                string OriginalTemplateName = "";
                // Without an uploaded file, nothing is saved to blob storage and BlobDocumentURL
                // stays unset, but the template row is still created.
                if (request.Files.Count > 0)
                {

                    HttpPostedFile file = request.Files[0];
                    // The blob name is the untrimmed form TemplateName, an underscore, the account
                    // ID and ".dotx". For TemplateName "NDA" and account "A1", that gives
                    // templates/NDA_A1.dotx. If the form has no TemplateName, GetValues returns
                    // null, the indexer throws, and the catch returns the exception message.
                    newFileName = Convert.ToString(request.Form.GetValues("TemplateName")[0]) + "_" + AccountID + ".dotx";
                    OriginalTemplateName = Convert.ToString(request.Form.GetValues("TemplateName")[0]).Trim();
                    // The file stream is stored under the "templates/" prefix. SaveFile's return
                    // value becomes the template's document URL.
                    string BlobStorageFile = new BlobStorageHandler().SaveFile(file.InputStream, "templates/" + newFileName);
                    string newStorageNames = "";
                    // The string starts empty, so the value becomes ";" plus the URL, and
                    // Substring(1) drops that semicolon again. The stored value therefore equals
                    // BlobStorageFile.
                    newStorageNames = newStorageNames + ";" + BlobStorageFile;
                    newStorageNames = newStorageNames.Substring(1);
                    template.BlobDocumentURL = newStorageNames;
                }


              
                
                // Storing Other Document Template Details
                template.TemplateName = Convert.ToString(request.Form.GetValues("TemplateName")[0]).Trim();
                
                template.Created = DateTime.UtcNow;
                // CreatedBy, ModifiedBy and DocumentType are required form fields: if one is
                // missing, GetValues returns null, the access throws, and the catch block handles
                // it. The three fields read below are optional and are guarded.
                template.CreatedBy = Convert.ToString(request.Form.GetValues("CreatedBy")[0]);
                template.Modified = DateTime.UtcNow;
                template.ModifiedBy = Convert.ToString(request.Form.GetValues("ModifiedBy")[0]);
                
                template.DocumentType = Convert.ToString(request.Form.GetValues("DocumentType")[0]);
                if (request.Form.GetValues("IsBlankDocument") != null)
                {
                    template.IsBlankDocument = Convert.ToString(request.Form.GetValues("IsBlankDocument")[0]);
                }
                if (request.Form.GetValues("Description") != null)
                {
                    template.Description = Convert.ToString(request.Form.GetValues("Description")[0]);
                }
                if (request.Form.GetValues("ContractArea") != null)
                {
                    template.ContractArea = Convert.ToString(request.Form.GetValues("ContractArea")[0]);
                }

                LookupValuesManager lvm = new LookupValuesManager();

                // The duplicate check compares lower-cased names, so "NDA" and "nda" count as the
                // same template. It runs after the blob upload, so a duplicate name has already
                // written its file before "Template Exist" is returned.
                if (lvm.GetTemplateDocuments(AccountID).Where(s => s.TemplateName.ToLower().Equals(OriginalTemplateName.ToLower())).Count() == 0)
                {
                    // The template row is added before business areas, the queue message and
                    // activity records are created, because those steps all refer to the saved
                    // template.
                    lvm.AddTemplateDocument(AccountID, template);
                    // Business areas are only updated for templates marked "No". A template marked
                    // "Yes" takes the else branch, and any other value skips both branches.
                    if (!string.IsNullOrEmpty(template.ContractArea) && template.IsBlankDocument == "No")
                    {

                        // ContractArea is split on ';', but the loop body ends with break. It
                        // therefore runs once, however many areas are listed.
                        var areas = template.ContractArea.Split(';');

                        for (int ci = 0; ci < areas.Length; ci++)
                        {
                            string ca = areas[ci];

                            BusinessAreasEntity entity = new BusinessAreasEntity();
                            entity.DocumentTemplates = template.TemplateName;
                            // BusinessAreaName gets the whole ContractArea string, not the single
                            // split entry held in ca.
                            entity.BusinessAreaName = template.ContractArea;

                            // The template name is linked to the business area first. The document
                            // type is linked only when one was given.
                            lvm.UpdateBusinessArea(AccountID, entity, DataOperations.DocumentTemplate.ToString(), "", template.TemplateName);

                            if (!string.IsNullOrEmpty(template.DocumentType))
                            {
                                lvm.UpdateBusinessArea(AccountID, entity, DataOperations.DocumentType.ToString(), "", template.DocumentType);
                            }

                            UserActivityEntity businessActivity = new UserActivityEntity();
                            businessActivity.ActionType = ActionType.Update;
                            businessActivity.Activity = "Edit BusinessArea:" + template.TemplateName;
                            businessActivity.Object = " Business Areas";
                            businessActivity.ObjectID = template.RowKey;
                            businessActivity.ParentObject = "Settings";
                            businessActivity.ParentObjectID = "";
                            businessActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            new Cyvivik.eContracts365.General.UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), businessActivity);
                            // Because of this break, a template with areas "X;Y" produces one
                            // business-area update and one activity record, both carrying "X;Y".
                            break;
                        }


                    }
                    // Adding Blank documents to existing contract areas which are blank
                    else if (template.IsBlankDocument == "Yes")
                    {
                        // A blank-document template is passed to the contract areas as a whole
                        // through the Update operation. No per-area loop is used.
                        lvm.UpdateContractAreaByDocumentTemplate(AccountID, DataOperations.Update.ToString(), template);
                    }



                    // Storage Queue Call for related data
                    string strMsg = "";
                    // The queue message is hand-built XML with TenantID, TemplateName and
                    // RelationalData elements. It goes to the "relationaldata" queue so related
                    // data can be updated separately from this request.
                    strMsg += "<Message>";
                    strMsg += "<TenantID>" + AccountID + "</TenantID>";
                    // SecurityElement.Escape replaces XML special characters, so a name such as
                    // "A&B" is sent as "A&amp;B" and the message stays well-formed.
                    strMsg += "<TemplateName>" + System.Security.SecurityElement.Escape(OriginalTemplateName) + "</TemplateName>";
                    strMsg += "<RelationalData>" + DataOperations.Template.ToString() + "</RelationalData>";
                    strMsg += "</Message>";

                    new QueueStorageHandler("relationaldata").InsertMessage(strMsg);
                    
                    

                    // The create activity is recorded last, after the row, business areas and
                    // queue message. If an earlier step throws, no create activity is logged.
                    UserActivityEntity activity = new UserActivityEntity();
                    activity.ActionType = ActionType.Create;
                    activity.Activity = "Create Document Template:" + template.TemplateName;
                    activity.Object = "Document Template";
                    activity.ObjectID = template.RowKey;
                    activity.ParentObject = "Settings";
                    activity.ParentObjectID = "";
                    // The user name is unescaped with Uri.UnescapeDataString and then URL-decoded
                    // again, so a session value encoded twice, such as "a%2540b", becomes "a@b".
                    activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new Cyvivik.eContracts365.General.UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);


                    // success is true both for a new upload and for the "Template Exist" reply
                    // below. Callers tell them apart only by msg.
                    return Json(new { success = true, msg = "Template Uploaded" });
                }
                return Json(new { success = true, msg = "Template Exist" });


            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "SettingsController : SaveTemplate", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.System.ToString(), new string[0]);
                // The exception's own message is sent back to the client as msg, with success =
                // false.
                return Json(new { success = false, msg = ex.Message });
            }
        }

        /// <summary>
        /// Update Document Template Details
        /// </summary>
        /// <returns>Message</returns>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult UpdateTemplate(FormCollection collection)
        {
            // No account validation is done here. An empty session value goes straight to the
            // lookups.
            string AccountID = Convert.ToString(Session["AccountID"]);
            try
            {
                LookupValuesManager lvm = new LookupValuesManager();
                
                string oldTemplateName = "";
                // The template is loaded by the posted TemplateID. If no row is found, reading
                // TemplateName below throws and the catch returns the exception message.
                DocumentTemplateEntity docTemplate = lvm.GetTemplate(AccountID, Convert.ToString(collection["TemplateID"]));

                oldTemplateName = docTemplate.TemplateName;

                



                // The posted fields replace the loaded values before the duplicate check, so the
                // check tests the new name. A missing ContractArea, IsBlankDocument or Description
                // field gives null to Trim, which throws and ends in the catch.
                docTemplate.TemplateName = Convert.ToString(collection["NewTemplateName"]).Trim();
                docTemplate.DocumentType = Convert.ToString(collection["DocumentType"]);
                docTemplate.ContractArea = Convert.ToString(collection["ContractArea"]).Trim();
                docTemplate.IsBlankDocument = Convert.ToString(collection["IsBlankDocument"]).Trim();
                docTemplate.Description = Convert.ToString(collection["Description"]).Trim();

                // The case-insensitive name check leaves out the template's own row. For example,
                // renaming "NDA" to "nda" passes, while taking another template's name returns the
                // "Template Exist" failure.
                if (lvm.GetTemplateDocuments(AccountID).Where(t => t.TemplateName.ToLower() == docTemplate.TemplateName.ToLower() && t.RowKey != Convert.ToString(collection["TemplateID"])).FirstOrDefault() == null)
                {
                    // The row is updated before the activity, business area and queue steps, so a
                    // failure in those later steps still leaves the template changed.
                    lvm.UpdateDocumentTemplate(AccountID, Convert.ToString(collection["TemplateID"]), docTemplate);
                    UserActivityEntity activity = new UserActivityEntity();
                    activity.ActionType = ActionType.Update;
                    activity.Activity = "Edit Document Template:" + docTemplate.TemplateName;
                    activity.Object = "Document Template";
                    activity.ObjectID = docTemplate.RowKey;
                    activity.ParentObject = "Settings";
                    activity.ParentObjectID = "";
                    activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new Cyvivik.eContracts365.General.UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);


                    // The business area entity takes the raw, untrimmed form values, while the new
                    // name passed alongside it is the trimmed TemplateName.
                    BusinessAreasEntity entity = new BusinessAreasEntity();
                    entity.DocumentTemplates = Convert.ToString(collection["NewTemplateName"]);
                    entity.BusinessAreaName = Convert.ToString(collection["ContractArea"]);

                    // Passing the old and new names lets the business area swap one template name
                    // for the other rather than adding a second entry.
                    lvm.UpdateBusinessArea(AccountID, entity, DataOperations.DocumentTemplate.ToString(), oldTemplateName, docTemplate.TemplateName);


                    UserActivityEntity businessActivity = new UserActivityEntity();
                    businessActivity.ActionType = ActionType.Update;
                    businessActivity.Activity = "Edit BusinessArea:" + docTemplate.TemplateName;
                    businessActivity.Object = " Business Areas";
                    businessActivity.ObjectID = docTemplate.RowKey;
                    businessActivity.ParentObject = "Settings";
                    businessActivity.ParentObjectID = "";
                    businessActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new Cyvivik.eContracts365.General.UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), businessActivity);



                    // Storage Queue Call for related data if template name is Renamed

                    if (oldTemplateName != docTemplate.TemplateName)
                    {
                        // A rename is detected with an ordinal string comparison, so a change only
                        // in letter case also queues a TemplateRenamed message. It carries both
                        // the escaped old and the escaped new name.
                        string strMsg = "";
                        strMsg += "<Message>";
                        strMsg += "<TenantID>" + AccountID + "</TenantID>";
                        strMsg += "<TemplateName>" + System.Security.SecurityElement.Escape(oldTemplateName) + "</TemplateName>";
                        strMsg += "<NewTemplateName>" + System.Security.SecurityElement.Escape(docTemplate.TemplateName) + "</NewTemplateName>";
                        strMsg += "<RelationalData>" + DataOperations.TemplateRenamed.ToString() + "</RelationalData>";
                        strMsg += "</Message>";

                        // This is the same "relationaldata" queue used by SaveTemplate. It is
                        // skipped when the name did not change.
                        new QueueStorageHandler("relationaldata").InsertMessage(strMsg);
                    }
                    return Json(new { success = true, msg = "Template Updated" });

                }
                // The failure message echoes the raw NewTemplateName from the form, quoted, and
                // not the trimmed form.
                return Json(new { success = false, msg = "'" + Convert.ToString(collection["NewTemplateName"]) + "' Template Exist" });
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "SettingsController : UpdateTemplate", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.System.ToString(), new string[0]);
                // Any exception from loading, validation or the update steps is returned as its
                // message, with success = false.
                return Json(new { success = false, msg = ex.Message });
            }
        }
    }
}
