/*
 * Serves the settings pages for tenant-defined counterparty fields and for data backups, keyed
 * throughout by the account id held in the session. The field actions read, add, update and
 * reorder field definitions through CounterpartyManager, and each write also records a user
 * activity entry through UserActivityManager. The backup actions post an XML message to the
 * "backupdata" queue to request a backup. On download they either return a stored blob URI or, for
 * business data, gather sixteen blobs into one zip, upload it under "downloads/" and queue a
 * download message. Failures are logged through eContracts365ErrorLog and become a redirect, a
 * plain view or a JSON error string, depending on the action.
 */
#region NameSpaces
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Xml;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.CounterpartyManager;
using System.Data;
using Cyvivik.eContracts365.UtilityManager;
using System.IO;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.AccountManager;
using System.IO.Compression;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.General;
using Ionic.Zip;
using System.ComponentModel;
#endregion

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Renders the counterparty fields settings page. With an account in session, the model is
        /// the account's fields outside the basic group; without one, the view gets no model. A
        /// failure while loading is logged at critical priority and sends the user to the error
        /// page instead of rendering.
        /// </summary>
        [FeatureActionFilters]
        public ActionResult CounterpartyFields()
        {
            ViewResult view = View();

            LookupValuesManager lookupValueManager = new LookupValuesManager();

            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<CounterpartyFieldsEntity> counterpartysFields = new CounterpartyManager.CounterpartyManager().GetCounterpartyFieldsWithoutBasicGroup(Convert.ToString(Session["AccountID"]));

                    ViewBag.GroupNames = "Primary Fields";

                    view = View(counterpartysFields);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objError = new eContracts365ErrorLog();
                    objError.LogError(ex, "SettingsController : CounterpartyFields", Session["AccountID"].ToString(), LogPriority.Critical.ToString(), ModuleType.Settings.ToString(), LogType.Exception.ToString());
    
                    // The controller argument is "Error/Index" and the message travels as the f
                    // route value.
                    return RedirectToAction("Index", "Error/Index", new { f = "Error code: 1001, this is an error!" });
                }
            }
            else
            {
                view = View();
            }
            return view;
        }

        /// <summary>
        /// Returns the partial that lists one group's fields, filled from the account's primary
        /// group. The ViewBag values give the partial that group's name, the id "PrimaryFields",
        /// order and index 1 and an empty ShowInContractForm. Without an account, or when loading
        /// fails (logged at medium priority), the action returns the default full view rather than
        /// the partial.
        /// </summary>
        [FeatureActionFilters]
        public ActionResult CounterpartysFieldsinGroup(String fieldGroup, string index)
        {

            LookupValuesManager lookupValueManager = new LookupValuesManager();

            CounterpartyManager.CounterpartyManager CounterpartyManager = new CounterpartyManager.CounterpartyManager();
            

            if (Session["AccountID"] != null)
            {
                
                try
                {
                    IEnumerable<CounterpartyFieldsEntity> counterpartyFields = CounterpartyManager.GetCounterpartyFieldsPrimaryGroup(Convert.ToString(Session["AccountID"]));

                    ViewBag.GroupName = "Primary Fields";
                    ViewBag.ShowInContractForm = "";
                    ViewBag.GroupID = "PrimaryFields";
                    ViewBag.GroupOrder = "1";
                    ViewBag.Index = "1";
                    return PartialView("CounterpartyFieldsByGroup_Partial", counterpartyFields);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objError = new eContracts365ErrorLog();
                    objError.LogError(ex, "SettingsController : CounterpartysFieldsinGroup", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Exception.ToString());

                    return View();
                }
            }
            else
            {
                return View();
            }
        }

        /// <summary>
        /// Creates or updates one counterparty field from posted form values and returns the entity
        /// as JSON. An empty or missing RowKey form value means create; any other value names the
        /// stored field to update. Without an account in session it returns the string "Account ID
        /// Not Available". Any exception is logged together with a string built from the form
        /// collection, and the response is "Internal Server Error.".
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveCounterpartyField(System.Web.Mvc.FormCollection collection)
        {       
            CounterpartyFieldsEntity counterpartyFields = new CounterpartyFieldsEntity();
            CounterpartyManager.CounterpartyManager counterpartyManager = new CounterpartyManager.CounterpartyManager();

            try
            {
                if (Session["AccountID"] != null)
                {
                    LookupValuesManager lookupValueManager = new LookupValuesManager();

                    counterpartyFields.FieldDisplayName = collection["FieldDisplayName"];
                    // FieldName is derived from the display name. Every run of characters other
                    // than ASCII letters, digits and underscore becomes one space, and then all
                    // spaces are removed. For example, "Contract Value ($)" becomes "Contract
                    // Value " and then "ContractValue". A null FieldDisplayName makes
                    // Regex.Replace throw, which ends in the catch below.
                    var FieldName = counterpartyFields.FieldDisplayName;
                    FieldName = Regex.Replace(FieldName, @"[^a-zA-Z0-9_]+", " ");
                    counterpartyFields.FieldName = FieldName.Replace(" ", string.Empty);

                    counterpartyFields.FieldType = collection["FieldType"];
                    counterpartyFields.DefaultField = collection["DefaultField"];
                    counterpartyFields.ChoiceValues = collection["ChoiceValues"];
                    counterpartyFields.FieldGroup = collection["FieldGroup"];
                    counterpartyFields.Required = collection["Required"];
                    counterpartyFields.Description = collection["Description"];
                    counterpartyFields.FieldHelp = collection["FieldHelp"];
                    counterpartyFields.HelpText = collection["HelpText"];
                    counterpartyFields.Country = collection["Country"];
                    counterpartyFields.CommentYes = collection["CommentYes"];
                    counterpartyFields.CommentNo = collection["CommentNo"];
                    counterpartyFields.CommentRequired = collection["CommentRequired"];
                    counterpartyFields.ShowInCreateForm = collection["ShowInCreateForm"];
                    counterpartyFields.ShowInEditForm = collection["ShowInEditForm"];
                    counterpartyFields.DefaultURL = collection["DefaultURL"];
                    // Both timestamps are set to UTC now on create and on update alike; CreatedBy
                    // and ModifiedBy are sent as empty strings.
                    counterpartyFields.Created = DateTime.UtcNow;
                    counterpartyFields.Modified = DateTime.UtcNow;
                    counterpartyFields.CreatedBy = "";
                    counterpartyFields.ModifiedBy = "";

                    // Order is stored as posted here; SaveCounterpartyFieldOrder replaces it with
                    // the row position.
                    counterpartyFields.Order = collection["Order"];

                    string accountId = Convert.ToString(Session["AccountID"]);

                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {

                        // A name that reduces to empty, such as a display name made only of
                        // punctuation, is not added, but the activity entry below is still
                        // written.
                        if (counterpartyFields.FieldName != "" && counterpartyFields.FieldName != null)
                        {
                            counterpartyManager.AddCounterpartyField(accountId, counterpartyFields);
                        }

                        UserActivityEntity ua = new UserActivityEntity();
                        ua.ActionType = "Create";
                        ua.Activity = "Create Counterparty: " + counterpartyFields.FieldName;
                        ua.Object = "Counterparty";
                        ua.ObjectID = counterpartyFields.RowKey;
                        ua.ParentObject = "";
                        ua.ParentObjectID = "";
                        // The session user name is unescaped with Uri.UnescapeDataString and then
                        // URL-decoded, so a value escaped twice, such as "a%2540b", goes to
                        // "a%40b" and then "a@b". UrlDecode also turns any "+" into a space.
                        ua.UserID = System.Web.HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        UserActivityManager UserActivityManager = new UserActivityManager();
                        UserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), ua);

                  
                    }
                    else
                    {
                        // The form's RowKey selects the stored field, and the entity built above
                        // carries the new values that overwrite it.
                        counterpartyManager.UpdateCounterpartyField(accountId, collection["RowKey"], counterpartyFields);

                        UserActivityEntity ua = new UserActivityEntity();
                        ua.ActionType = "Update";
                        ua.Activity = "Esssdit Counterparty: " + counterpartyFields.FieldName;
                        ua.Object = "Counterparty";
                        ua.ObjectID = counterpartyFields.RowKey;
                        ua.ParentObject = "";
                        ua.ParentObjectID = "";
                        ua.UserID = System.Web.HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        UserActivityManager UserActivityManager = new UserActivityManager();
                        UserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), ua);
                    }
                }
                else
                {
                    return Json("Account ID Not Available");
                }

            }
            catch (Exception ex)
            {
                
                var strValues = String.Join(",", collection);
                eContracts365ErrorLog objError = new eContracts365ErrorLog();
                objError.LogError(ex, "SettingsController : SaveCounterpartyField", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Exception.ToString(), strValues);

                return Json("Internal Server Error.");
            }
            // On success the response is the entity as built in this action, including the derived
            // FieldName.
            return Json(counterpartyFields);
        }

        /// <summary>
        /// Returns one field's stored definition as JSON for a GET, looked up by
        /// counterpartyFieldId within the session's account.
        /// </summary>
        [HttpGet]
        public ActionResult GetCounterpartyFieldDetails(string counterpartyFieldId)
        {

            if (Session["AccountID"] != null)
            {
                try
                {


                    CounterpartyFieldsEntity counterpartyFieldDetails = new CounterpartyManager.CounterpartyManager().GetCounterpartyFieldDetails(Convert.ToString(Session["AccountID"]), counterpartyFieldId);

                    // Each of these loops strips stacked escaping by replacing "&amp;" with "&"
                    // until none is left. For example, "&amp;amp;" becomes "&amp;" on the first
                    // pass and "&" on the second. If the entity or any of the four strings is
                    // null, the call throws and the catch returns "Internal Server Error.".
                    do
                    {
                        counterpartyFieldDetails.FieldDisplayName = counterpartyFieldDetails.FieldDisplayName.Replace("&amp;", "&");

                    } while (counterpartyFieldDetails.FieldDisplayName.IndexOf("&amp;") > -1);

                    do
                    {
                        counterpartyFieldDetails.FieldName = counterpartyFieldDetails.FieldName.Replace("&amp;", "&");

                    } while (counterpartyFieldDetails.FieldName.IndexOf("&amp;") > -1);

                    do
                    {
                        counterpartyFieldDetails.HelpText = counterpartyFieldDetails.HelpText.Replace("&amp;", "&");

                    } while (counterpartyFieldDetails.HelpText.IndexOf("&amp;") > -1);

                    do
                    {
                        counterpartyFieldDetails.Description = counterpartyFieldDetails.Description.Replace("&amp;", "&");

                    } while (counterpartyFieldDetails.Description.IndexOf("&amp;") > -1);

                    return Json(counterpartyFieldDetails, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {

                    eContracts365ErrorLog objError = new eContracts365ErrorLog();
                    objError.LogError(ex, "SettingsController : GetCounterpartyFieldDetails", Convert.ToString(Session["AccountID"]), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Exception.ToString());

                    return Json("Internal Server Error.", JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // Without an account the reply is the JSON string "Not Found" with a normal
                // success status, not an HTTP 404.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }

        }

        /// <summary>
        /// Saves the order of all posted fields. The Metadata form value holds HTML-encoded XML
        /// that DataSet.ReadXml turns into a table with one row per field. Each row rewrites its
        /// whole stored field and gets an Order equal to its position, so the first row gets "1"
        /// and the third gets "3". Every row also writes one activity entry.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveCounterpartyFieldOrder(System.Web.Mvc.FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    CounterpartyManager.CounterpartyManager counterpartyManager = new CounterpartyManager.CounterpartyManager();

                    // HtmlDecode restores the XML markup, and then every "&" is escaped again so
                    // that text ampersands are valid XML. For example,
                    // "&lt;Name&gt;R&amp;D&lt;/Name&gt;" decodes to "<Name>R&D</Name>", becomes
                    // "<Name>R&amp;D</Name>", and parses back to the text "R&D".
                    String xmlString = HttpUtility.HtmlDecode(collection["Metadata"]).Replace("&", "&amp;");

                    System.IO.StringReader xmlSR = new System.IO.StringReader(xmlString);

                    DataSet dataSet = new DataSet();

                    // DtdProcessing.Prohibit makes the reader throw on a DOCTYPE, and a null
                    // XmlResolver stops it resolving external resources. Only the first table is
                    // used; XML that yields no table makes Tables[0] throw, and the catch answers
                    // with the error string.
                    dataSet.ReadXml(XmlReader.Create(xmlSR, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));

                    DataTable dataTable = dataSet.Tables[0];

                    // The DefaultURL column is added when the posted XML has no such element, so
                    // row["DefaultURL"] below does not throw. The added column holds DBNull, which
                    // Convert.ToString turns into an empty string. Every other column read below
                    // must be present, or the indexer throws and the request fails part way, with
                    // earlier rows already updated.
                    if (!dataTable.Columns.Contains("DefaultURL"))
                    {
                        dataTable.Columns.Add("DefaultURL", typeof(string));
                    }

                    CounterpartyFieldsEntity counterpartyFieldsEntity = new CounterpartyFieldsEntity();
                    int tableOrder = 0;
                    // An empty table updates nothing and still answers "Field Order Saved".
                    foreach (DataRow row in dataTable.Rows)
                    {
                        tableOrder = tableOrder + 1;

                        counterpartyFieldsEntity = new CounterpartyFieldsEntity();

                        counterpartyFieldsEntity.FieldType = Convert.ToString(row["FieldType"]);
                        counterpartyFieldsEntity.FieldDisplayName = Convert.ToString(row["FieldDisplayName"]);
                        counterpartyFieldsEntity.ChoiceValues = Convert.ToString(row["ChoiceValues"]);
                        counterpartyFieldsEntity.Description = Convert.ToString(row["Description"]);
                        counterpartyFieldsEntity.FieldHelp = Convert.ToString(row["FieldHelp"]);
                        counterpartyFieldsEntity.HelpText = Convert.ToString(row["HelpText"]);
                        counterpartyFieldsEntity.Required = Convert.ToString(row["Required"]);
                        counterpartyFieldsEntity.Country = Convert.ToString(row["Country"]);
                        counterpartyFieldsEntity.CommentYes = Convert.ToString(row["CommentYes"]);
                        counterpartyFieldsEntity.CommentNo = Convert.ToString(row["CommentNo"]);
                        counterpartyFieldsEntity.CommentRequired = Convert.ToString(row["CommentRequired"]);
                        counterpartyFieldsEntity.FieldGroup = Convert.ToString(row["FieldGroup"]);
                        counterpartyFieldsEntity.ShowInCreateForm = Convert.ToString(row["ShowInCreateForm"]);
                        counterpartyFieldsEntity.ShowInEditForm = Convert.ToString(row["ShowInEditForm"]);
                        counterpartyFieldsEntity.DefaultURL = Convert.ToString(row["DefaultURL"]);

                        counterpartyFieldsEntity.Order = tableOrder.ToString();

                        // The row's CounterpartyFieldId picks the stored field to overwrite with
                        // this row's values and position.
                        counterpartyManager.UpdateCounterpartyField(Convert.ToString(Session["AccountID"]), Convert.ToString(row["CounterpartyFieldId"]), counterpartyFieldsEntity);
                        UserActivityEntity ua = new UserActivityEntity();
                        ua.ActionType = "Update";
                        ua.Activity = "Edit Contract: " + counterpartyFieldsEntity.FieldDisplayName;
                        ua.Object = " Counterparty";
                        ua.ObjectID = counterpartyFieldsEntity.RowKey;
                        ua.ParentObject = "";
                        ua.ParentObjectID = ""; ;
                        ua.UserID = System.Web.HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        UserActivityManager UserActivityManager = new UserActivityManager();
                        UserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), ua);

                    }
                   
                }
                catch (Exception ex)
                {

                    var strValues = String.Join(",", collection);
                    eContracts365ErrorLog objError = new eContracts365ErrorLog();
                    objError.LogError(ex, "SettingsController : SaveCounterpartyFieldOrder", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Exception.ToString(), strValues);

                    return Json("Internal Server Error.");
                }
                return Json("Field Order Saved");
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Requests a backup. The action only queues a message and returns; producing the backup is
        /// left to whatever reads the "backupdata" queue. CreatedBy, BackupType and Backup come
        /// from the form, while the tenant id comes from the session.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult PostBackupCreate(System.Web.Mvc.FormCollection collection)
        {
            String tenantAccount = Session["AccountID"] != null ? Convert.ToString(Session["AccountID"]) : null;
            String userName = collection["CreatedBy"];
            String backupType = collection["BackupType"];
            String backup = collection["Backup"];

            if (tenantAccount != null)
            {
                try
                {
                    //insert message to queue
                    QueueStorageHandler queueStorageHandler = new QueueStorageHandler("backupdata");

                    // The message is a small XML document built by concatenation.
                    // SecurityElement.Escape replaces <, >, &, quotes and apostrophes in each
                    // value so that posted text cannot break the element structure. BackupDate is
                    // local server time formatted with the current culture.
                    String message = "";
                    message = message + "<Message>";
                    message = message + "<TenantID>" + System.Security.SecurityElement.Escape(tenantAccount) + "</TenantID>";
                    message = message + "<BackupType>" + System.Security.SecurityElement.Escape(backupType) + "</BackupType>";
                    message = message + "<Backup>" + System.Security.SecurityElement.Escape(backup) + "</Backup>";
                    message = message + "<BackupDate>" + System.Security.SecurityElement.Escape(DateTime.Now.ToString()) + "</BackupDate>";
                    message = message + "<User>" + System.Security.SecurityElement.Escape(userName) + "</User>";
                    message = message + "</Message>";

                    queueStorageHandler.InsertMessage(message);

                    // Success here means only that the message was put on the queue.
                    return Json("Backup request is submitted successfully. You will receive a notification once Backup is ready.");
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objError = new eContracts365ErrorLog();
                    objError.LogError(ex, "SettingsController : PostBackupCreate", tenantAccount, LogPriority.Medium.ToString(), ModuleType.Projects.ToString(), LogType.Exception.ToString());

                    return Json("Internal Server Error.");
                }


            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Returns, as JSON, a URL from which one backup can be fetched. The stored record's
        /// BackupType picks the path: configuration and reference data already have a blob URI,
        /// while business data is assembled here into one zip. Any other type, or an empty upload
        /// result, returns an empty string.
        /// </summary>
        [HttpGet]
        public ActionResult DownloadBackup(string backupHistoryId)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // A missing record, or a null URI for the chosen type, throws a
                    // NullReferenceException; the catch logs it with backupHistoryId.
                    BackupHistoryEntity backup = new General.General().GetBackupHistoryById(Convert.ToString(Session["AccountID"]), backupHistoryId);

                    String downloadURL = "";
                    if (backup.BackupType == "ConfigurationData")
                    {
                        downloadURL = backup.ConfigurationURI;
                        // Only the scheme prefix is rewritten, so a URI already on https is
                        // returned unchanged.
                        downloadURL = downloadURL.Replace("http://", "https://");
                    }
                    else if (backup.BackupType == "ReferenceData")
                    {
                        downloadURL = backup.ReferenceURI;
                        downloadURL = downloadURL.Replace("http://", "https://");
                    }
                    else if (backup.BackupType == "BusinessData")
                    {
                        using (Ionic.Zip.ZipFile zipFile = new Ionic.Zip.ZipFile())
                        {
                            BlobStorageHandler blobStorageHandler = new BlobStorageHandler();

                            // Each of the sixteen URIs becomes one zip entry; a null URI throws at
                            // Split and fails the whole download.
                            List<String> paths = new List<string> { backup.ContractsURI, backup.RelatedContractsURI, backup.ContractsDataURI, backup.ContractDocumentsURI, backup.ContractDocumentsDataURI, backup.ContractMilestonesURI, backup.ContractTermsURI, backup.UserPermissionsURI, backup.WorkflowsURI, backup.WorkflowHistoryURI, backup.WorkflowDataURI, backup.NotificationsURI, backup.UserActivitiesURI, backup.RequestsURI, backup.RequestDocumentsURI, backup.ContractsFeaturesDataURI };

                            foreach (string path in paths)
                            {
                                Stream documentStream = null;

                                blobStorageHandler = new BlobStorageHandler();
                                string uri = path.Split('/')[3] + "/" + path.Split('/').Last();
                                documentStream = blobStorageHandler.GetFileFromPath(uri);

                                zipFile.AddEntry(path.Split('/').Last(), documentStream);
                            }

                            // The whole archive is written to memory and copied into a byte array
                            // before upload.
                            MemoryStream incomingStream = new MemoryStream();
                            zipFile.Save(incomingStream);

                            byte[] byteStream = incomingStream.ToArray();

                            blobStorageHandler = new BlobStorageHandler();
                            // The blob name uses local time to the second, in
                            // month-day-year-hour-minute-second order on a 24-hour clock, so two
                            // downloads in the same second get the same name.
                            String downloadBlobName = "BackupDownload-" + DateTime.Now.ToString("MM'-'dd'-'yyyy'-'HH'-'mm'-'ss") + ".zip";
                            // Archives under 3,000,000 bytes are uploaded with a single SaveFile
                            // call from a stream; larger ones go through SaveFileWithBlocks with
                            // the byte array.
                            if (byteStream.Length < 3000000)
                            {
                                var stream = new MemoryStream(byteStream);
                                downloadURL = blobStorageHandler.SaveFile(stream, "downloads/" + downloadBlobName);
                            }
                            else
                            {
                                downloadURL = blobStorageHandler.SaveFileWithBlocks(byteStream, "downloads/" + downloadBlobName);
                            }

                            // The download is recorded on the same backupdata queue that
                            // PostBackupCreate uses, as a message with Backup set to "Download",
                            // the uploaded URL and the UTC time.
                            if (downloadURL != "")
                            {
                                downloadURL = downloadURL.Replace("http://", "https://");

                                //insert message to queue
                                String message = "";
                                message = message + "<Message>";
                                message = message + "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                message = message + "<BlobURI>" + downloadURL + "</BlobURI>";
                                message = message + "<Backup>Download</Backup>";
                                message = message + "<DownloadedDate>" + DateTime.Now.ToUniversalTime() + "</DownloadedDate>";
                                message = message + "</Message>";

                                QueueStorageHandler queueStorageHandler = new QueueStorageHandler("backupdata");
                                queueStorageHandler.InsertMessage(message);
                            }
                        }
                    }

                    return Json(downloadURL, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objError = new eContracts365ErrorLog();
                    objError.LogError(ex, "SettingsController : DownloadBackup", Convert.ToString(Session["AccountID"]), LogPriority.Medium.ToString(), ModuleType.Projects.ToString(), LogType.Exception.ToString(), backupHistoryId);

                    return Json("Internal Server Error.", JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        public ActionResult UserRole()
        {
            return View();
        }

        /// <summary>
        /// Loads the account's users when an account is in session; both branches return the
        /// default view with no model.
        /// </summary>
        [HttpGet]
        public ActionResult Selectallusers()
        {
            if (Session["AccountID"] != null)
            {
                AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
                IEnumerable<UsersEntity> objUserEntity = objAccountManager.GetUsers(Convert.ToString(Session["AccountID"]));

                return View();
            }
            else
            {
                return View();
            }
        }

    }
}
