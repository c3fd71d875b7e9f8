/*
 * Handles tenant settings requests that replace a document template's file and details, delete a
 * template, add or rename a document type, and delete a document type. Each action takes the
 * tenant id from the session and works through a LookupValuesManager. ReplaceTemplate also
 * requires the posted AccountID to match the session id. Changes are recorded as
 * UserActivityEntity rows through UserActivityManager, and most actions also send an XML change
 * message, either to the "relationaldata" queue or through General.AddMessage. Exceptions inside
 * the try blocks are logged, and the exception message is returned as the JSON payload.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using static Cyvivik.eContracts365.SecurityManager.Helper.GlobalVariables;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Replaces a stored template's details and, when a file is uploaded, its file. The
        /// template is chosen by the posted TemplateID. The method then tells the relational data
        /// queue that the template changed.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult ReplaceTemplate()
        {
            // This local hides the controller's Request property with the System.Web HttpRequest,
            // whose Files collection yields the HttpPostedFile read below.
            HttpRequest Request = System.Web.HttpContext.Current.Request;
            // GetValues returns null for a field that was not posted, so a missing AccountID makes
            // the indexer throw here, before the try block.
            string Id = Convert.ToString(Request.Form.GetValues("AccountID")[0]);
            // The posted id must equal the id already in the session, so a request can only change
            // templates of the signed-in account.
            if (Session["AccountID"] == null || Id != Convert.ToString(Session["AccountID"]))
            {
                return Json(new
                {
                    success = false,
                    message = "Invalid account id"
                });
            }

            LookupValuesManager lookupManager = new LookupValuesManager();
            // The stored template is loaded first and then changed field by field below. It is
            // written back under the same TemplateID, so fields not set here keep their stored
            // values.
            DocumentTemplateEntity _templates = lookupManager.GetTemplate(Id, Convert.ToString(Request.Form.GetValues("TemplateID")[0]));

            // The literal text {accountid} is rejected as an id, even when it matches the session
            // value.
            if (Id == "{accountid}")
            {
                return Json(new
                {
                    success = false,
                    message = "Invalid account id"
                });
            }

            try
            {

                // fileName stays empty, and the stored blob link stays as it was, when no file is
                // uploaded; only the details below change.
                string fileName = "";
                string TemplateDocName = Convert.ToString(Request.Form.GetValues("TemplateName")[0]);
                if (Request.Files.Count > 0)
                {
                    HttpPostedFile f = Request.Files[0];
                    // For example, TemplateName "NDA" with account id "42" gives "NDA_42.dotx",
                    // saved at "templates/NDA_42.dotx". The same name and account always give the
                    // same path.
                    fileName = Convert.ToString(Request.Form.GetValues("TemplateName")[0]) + "_" + Id + ".dotx";
                    TemplateDocName = Convert.ToString(Request.Form.GetValues("TemplateName")[0]);

                    // SaveFile returns the blob URL that is stored on the template entity.
                    String blobUrl = new BlobStorageHandler().SaveFile(f.InputStream, "templates/" + fileName);
                    string newBlobLink = "";
                    // Prefixing ";" and then removing the first character gives back the URL
                    // alone: "" becomes ";url", and Substring(1) gives "url". BlobDocumentURL
                    // therefore holds just the new URL.
                    newBlobLink = newBlobLink + ";" + blobUrl;
                    newBlobLink = newBlobLink.Substring(1);
                    _templates.BlobDocumentURL = newBlobLink;
                }
                _templates.TemplateName = Convert.ToString(Request.Form.GetValues("TemplateName")[0]);
                // Created and Modified are both reset to the current UTC time on every replace, so
                // Created shows the latest replacement.
                _templates.Created = DateTime.UtcNow;
                // CreatedBy and ModifiedBy come from the posted form, not from the session user
                // name.
                _templates.CreatedBy = Convert.ToString(Request.Form.GetValues("CreatedBy")[0]);
                _templates.Modified = DateTime.UtcNow;
                _templates.ModifiedBy = Convert.ToString(Request.Form.GetValues("ModifiedBy")[0]);
                _templates.IsBlankDocument = _templates.IsBlankDocument;
                // All changes are written in one update, after the file upload, so a failed upload
                // leaves the stored template unchanged.
                lookupManager.UpdateDocumentTemplate(Id, Convert.ToString(Request.Form.GetValues("TemplateID")[0]), _templates);

                //Relational Data Update 07th April
                string messageDataTemplates = "";
                // The message is built by concatenation. Only the template name is escaped:
                // SecurityElement.Escape turns &, <, >, quotes and apostrophes into entities so
                // the name cannot break the XML. The tenant id is inserted as is.
                messageDataTemplates += "<Message>";
                messageDataTemplates += "<TenantID>" + Id + "</TenantID>";
                messageDataTemplates += "<TemplateName>" + System.Security.SecurityElement.Escape(TemplateDocName) + "</TemplateName>";
                messageDataTemplates += "<RelationalData>Template</RelationalData>";
                messageDataTemplates += "</Message>";
                // This action writes straight to the "relationaldata" queue, while the other
                // actions here send their messages through General.AddMessage.
                QueueStorageHandler queueHandler2 = new QueueStorageHandler("relationaldata");
                queueHandler2.InsertMessage(messageDataTemplates);

                return Json(new
                {
                    success = true,
                    message = "Template Updated"
                });
            }
            catch (Exception ex)
            {
                // Errors from this action are logged under the Settings module type. The other
                // actions here log under Documents.
                new eContracts365ErrorLog().LogError(ex, "SettingsController : ReplaceTemplate", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Database.ToString());
                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Deletes one document template by its id for the session account. It sends a delete
        /// message and records a user activity row. The plain string "Deleted" means success; any
        /// other string is a failure.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteTemplateDocument(string itemid)
        {
            if (Session["AccountID"] != null)
            {
                try
                {

                    LookupValuesManager lookUpManager = new LookupValuesManager();
                    // The template is read before it is deleted so that its name and RowKey can
                    // still be used for the message and the activity row.
                    DocumentTemplateEntity items = lookUpManager.GetTemplate(Convert.ToString(Session["AccountID"]), itemid);

                    //Relational Data Update 07th April
                    string messageData = "";
                    // The delete message is sent before DeleteTemplateDocument runs, so it is
                    // already sent if the delete throws.
                    messageData += "<Message>";
                    messageData += "<TenantID>" + Session["AccountID"] + "</TenantID>";
                    messageData += "<TemplateName>" + System.Security.SecurityElement.Escape(items.TemplateName) + "</TemplateName>";
                    messageData += "<RelationalData>Deletetemplatename</RelationalData>";
                    messageData += "<Operation>Delete</Operation>";
                    messageData += "</Message>";
                    General.General general = new General.General();
                    general.AddMessage(messageData);

                    lookUpManager.DeleteTemplateDocument(Convert.ToString(Session["AccountID"]), itemid);
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Delete";
                    userActivity.Activity = "Delete Document Template:" + items.TemplateName;
                    userActivity.Object = "Document Template";
                    // The activity row points to the template by its RowKey rather than by the
                    // itemid argument.
                    userActivity.ObjectID = items.RowKey;
                    userActivity.ParentObject = "Settings";
                    userActivity.ParentObjectID = "";
                    // The session user name is unescaped twice. For example, "a%2540b" becomes
                    // "a%40b" after UnescapeDataString and "a@b" after UrlDecode. UrlDecode also
                    // turns "+" into a space.
                    userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    UserActivityManager uam = new UserActivityManager();
                    uam.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                    return Json("Deleted", JsonRequestBehavior.DenyGet);
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : DeleteTemplateDocument", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Documents.ToString(), LogType.Database.ToString());
                    // Failures return the exception text as a plain JSON string, the same shape as
                    // the "Deleted" success value.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // With no account in the session, nothing is read or deleted.
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Adds a document type when OldDocType is empty and renames OldDocType to NewDocType
        /// otherwise. Names are compared ignoring case. Each successful path also updates the
        /// business area entry for the posted ContractArea and records two activity rows.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveDocumentType(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string Id = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager lookupManager = new LookupValuesManager();
                    // The form indexer returns null for a missing field, so Trim throws here. The
                    // catch block turns that into the exception text.
                    string newDocType = collection["NewDocType"].Trim();
                    string oldDocType = collection["OldDocType"].Trim();
                    var contractArea = collection["ContractArea"];

                    // This entity carries the contract area and the new type name into
                    // UpdateBusinessArea on every successful path.
                    BusinessAreasEntity businessArea = new BusinessAreasEntity();

                    businessArea.BusinessAreaName = contractArea;
                    businessArea.DocumentTypes = newDocType;


                    // When CheckDocumentTypeExist reports a clash, the method returns "already
                    // exists" and stores nothing.
                    if (!lookupManager.CheckDocumentTypeExist(Id, oldDocType, newDocType))
                    {
                        // A null list means there are no types to check against, so the outer else
                        // branch adds the new type without the duplicate checks below.
                        var types = lookupManager.GetDocumentTypes(Id);
                        if (types != null)
                        {
                            // After this filter, the list holds only the existing types whose name
                            // equals the new name, ignoring case.
                            types = types.Where(s => s.TypeName.ToLower().Equals(newDocType.ToLower())).ToList();
                            if (string.IsNullOrEmpty(oldDocType))//Add New Doc Type
                            {
                                // For example, an existing "Lease" and a new "lease" leave one
                                // match, so the add is refused.
                                if (types.Count() == 0)
                                {
                                    // The add runs in a fixed order: the type is added, its
                                    // activity row is written, the business area is updated, and a
                                    // second activity row is written. An exception at any step
                                    // leaves the earlier steps in place.
                                    lookupManager.AddDocumentType(Id, newDocType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                                    UserActivityEntity userActivity = new UserActivityEntity();
                                    userActivity.ActionType = "Create";
                                    userActivity.Activity = "Create Document Type:" + newDocType;
                                    userActivity.Object = "Setting Document Type";
                                    userActivity.ObjectID = newDocType;
                                    userActivity.ParentObject = "Settings";
                                    userActivity.ParentObjectID = "";
                                    userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    UserActivityManager uam2 = new UserActivityManager();
                                    uam2.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                                    //Update Business Area Document Type               
                                    lookupManager.UpdateBusinessArea(Id, businessArea, "DocumentType", oldDocType, newDocType);
                                    // The second activity row records the business area change
                                    // separately from the document type change.
                                    UserActivityEntity userActivity2 = new UserActivityEntity();
                                    userActivity2.ActionType = "Update";
                                    userActivity2.Activity = "Create Document Type:" + newDocType;
                                    userActivity2.Object = "Business Areas Document Type";
                                    userActivity2.ObjectID = newDocType;
                                    userActivity2.ParentObject = "Settings";
                                    userActivity2.ParentObjectID = "";
                                    userActivity2.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    UserActivityManager uam3 = new UserActivityManager();
                                    uam3.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity2);
                                }
                                else
                                {
                                    return Json(new { success = false, message = "'" + newDocType + "' Document Type already exists" });
                                }
                            }
                            else//Update Doc Type
                            {
                                // A match is a clash only when it is not the type being renamed.
                                // For example, renaming "nda" to "NDA" keeps the entry "NDA" in
                                // the filtered list, but its lowercase name equals the old name's,
                                // so it is ignored and the case-only rename goes ahead.
                                if (types.FirstOrDefault(a => a.TypeName.ToLower() == newDocType.ToLower() && a.TypeName.ToLower() != oldDocType.ToLower()) == null)
                                {
                                    // The rename is stored first. The activity rows, the business
                                    // area update and the relational message follow in that order.
                                    lookupManager.UpdateDocumentType(Id, oldDocType, newDocType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                                    UserActivityEntity userActivity = new UserActivityEntity();
                                    userActivity.ActionType = "Update";
                                    userActivity.Activity = "Edit Document Type:" + newDocType;
                                    userActivity.Object = "Create Document Type";
                                    userActivity.ObjectID = newDocType;
                                    userActivity.ParentObject = "Settings";
                                    userActivity.ParentObjectID = "";
                                    userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    UserActivityManager uam4 = new UserActivityManager();
                                    uam4.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                                    //Update Business Area Document Type               
                                    lookupManager.UpdateBusinessArea(Id, businessArea, "DocumentType", oldDocType, newDocType);
                                    UserActivityEntity userActivity2 = new UserActivityEntity();
                                    userActivity2.ActionType = "Update";
                                    userActivity2.Activity = "Create Document Type:" + newDocType;
                                    userActivity2.Object = "Business Areas Document Type";
                                    userActivity2.ObjectID = newDocType;
                                    userActivity2.ParentObject = "Settings";
                                    userActivity2.ParentObjectID = "";
                                    userActivity2.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    UserActivityManager uam5 = new UserActivityManager();
                                    uam5.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity2);

                                    //Relational Data Update 07th April
                                    string messageData1 = "";
                                    // Only the rename path sends a relational message. It carries
                                    // the escaped old and new names, so the consumer can apply the
                                    // rename. Adds send no message.
                                    messageData1 += "<Message>";
                                    messageData1 += "<TenantID>" + Id + "</TenantID>";
                                    messageData1 += "<NewDocumentType>" + System.Security.SecurityElement.Escape(newDocType) + "</NewDocumentType>";
                                    messageData1 += "<OldDocumentType>" + System.Security.SecurityElement.Escape(oldDocType) + "</OldDocumentType>";
                                    messageData1 += "<RelationalData>DocumentType</RelationalData>";
                                    messageData1 += "<Operation>Update</Operation>";
                                    messageData1 += "</Message>";
                                    General.General general = new General.General();
                                    general.AddMessage(messageData1);
                                }
                                else
                                {
                                    return Json(new { success = false, message = "'" + newDocType + "' Document Type already exists" });
                                }
                            }
                        }
                        else
                        {
                            // This path adds the type unconditionally, with the same four steps as
                            // the add branch above.
                            lookupManager.AddDocumentType(Id, newDocType, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                            UserActivityEntity userActivity = new UserActivityEntity();
                            userActivity.ActionType = "Create";
                            userActivity.Activity = "Create Document Type:" + newDocType;
                            userActivity.Object = "Setting Document Type";
                            userActivity.ObjectID = newDocType;
                            userActivity.ParentObject = "Settings";
                            userActivity.ParentObjectID = "";
                            userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            UserActivityManager uam6 = new UserActivityManager();
                            uam6.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                            //Update Business Area Document Type               
                            lookupManager.UpdateBusinessArea(Id, businessArea, "DocumentType", oldDocType, newDocType);
                            UserActivityEntity userActivity2 = new UserActivityEntity();
                            userActivity2.ActionType = "Update";
                            userActivity2.Activity = "Create Document Type:" + newDocType;
                            userActivity2.Object = "Business Areas Document Type";
                            userActivity2.ObjectID = newDocType;
                            userActivity2.ParentObject = "Settings";
                            userActivity2.ParentObjectID = "";
                            userActivity2.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            UserActivityManager uam7 = new UserActivityManager();
                            uam7.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity2);
                        }

                        // Both the add path and the rename path reach this success result.
                        return Json(new { success = true, message = "Saved" });

                    }
                    else
                    {
                        return Json(new { success = false, message = "'" + newDocType + "' Document Type already exists" });
                    }
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : SaveDocumentType", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Documents.ToString(), LogType.Database.ToString());
                    // Exceptions return a plain string instead of the success/message object, so
                    // callers must handle both shapes.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // With no account in the session, nothing is read or stored.
                return Json(new { success = false, message = "Account ID Not Available" });
            }
        }

        /// <summary>
        /// Deletes a document type for the session account only when no template document uses it.
        /// The type name is matched ignoring case. The method then sends a relational delete
        /// message and records an activity row.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteDocumentType(string docType, string contractArea)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string Id = Convert.ToString(Session["AccountID"]);
                    LookupValuesManager lookupManager = new LookupValuesManager();
                    // A null result is treated as having no template documents, so the type is
                    // deleted without a usage check.
                    var docs = lookupManager.GetTemplateDocuments(Id);
                    if (docs == null)
                    {
                        // The contract area and the decoded user name are passed along with the
                        // type, so the delete can also act on the matching business area.
                        lookupManager.DeleteDocumentType(Id, docType, contractArea, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                        string messageData = "";
                        messageData += "<Message>";
                        messageData += "<TenantID>" + Id + "</TenantID>";
                        messageData += "<DocumentType>" + System.Security.SecurityElement.Escape(docType) + "</DocumentType>";
                        messageData += "<RelationalData>DocumentType</RelationalData>";
                        messageData += "<Operation>Delete</Operation>";
                        messageData += "</Message>";
                        General.General general = new General.General();
                        general.AddMessage(messageData);

                        UserActivityEntity userActivity = new UserActivityEntity();
                        userActivity.ActionType = "Delete";
                        userActivity.Activity = "Document Type Deleted:" + docType;
                        userActivity.Object = "Settings Document Type";
                        userActivity.ObjectID = docType;
                        userActivity.ParentObject = "Settings";
                        userActivity.ParentObjectID = "";
                        userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager uam5 = new UserActivityManager();
                        uam5.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                    }
                    else
                    {
                        // Only documents whose DocumentType equals docType, ignoring case, remain.
                        // For example, "lease" matches a document typed "Lease".
                        docs = docs.Where(s => s.DocumentType.ToLower().Equals(docType.ToLower()));
                        // Count enumerates the filtered sequence here; any match stops the delete.
                        if (docs.Count() == 0)
                        {
                            // These steps match the null branch: the type is deleted, the message
                            // is sent, then the activity row is written.
                            lookupManager.DeleteDocumentType(Id, docType, contractArea, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));

                            string messageData = "";
                            messageData += "<Message>";
                            messageData += "<TenantID>" + Id + "</TenantID>";
                            messageData += "<DocumentType>" + System.Security.SecurityElement.Escape(docType) + "</DocumentType>";
                            messageData += "<RelationalData>DocumentType</RelationalData>";
                            messageData += "<Operation>Delete</Operation>";
                            messageData += "</Message>";
                            General.General general = new General.General();
                            general.AddMessage(messageData);

                            UserActivityEntity userActivity = new UserActivityEntity();
                            userActivity.ActionType = "Delete";
                            userActivity.Activity = "Document Type Deleted:" + docType;
                            userActivity.Object = "Settings Document Type";
                            userActivity.ObjectID = docType;
                            userActivity.ParentObject = "Settings";
                            userActivity.ParentObjectID = "";
                            userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            UserActivityManager uam3 = new UserActivityManager();
                            uam3.CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);
                        }
                        else
                        {
                            // The refusal is a plain string, like the success value, so callers
                            // must compare the text.
                            return Json("This document Type can not be deleted. There are Documents / Document Templates associated with this Document Type.", JsonRequestBehavior.DenyGet);
                        }
                    }
                    // Both delete branches reach this success result; the refusal returns earlier.
                    return Json("Deleted", JsonRequestBehavior.DenyGet);
                }
                catch (Exception ex)
                {
                    // The same plain-string error shape as the other actions here is returned
                    // after logging.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : DeleteDocumentType", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Documents.ToString(), LogType.Database.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
    }
}
