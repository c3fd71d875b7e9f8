/*
 * Serves the settings screens that manage request fields, request field groups and request types
 * for the account held in Session["AccountID"]. Each action first checks that session value. It
 * then builds a RequestManager, reads the posted form or query values, and reads or writes the
 * account's stored entities through that manager, TableStorageHandler or LookupValuesManager. Most
 * writes are followed by a UserActivityEntity record. On an exception an action logs it through
 * eContracts365ErrorLog and returns the exception message as JSON, except RequestFieldsMetadata,
 * which redirects. RequestTypesMetadata makes sure a request type has metadata before handing off
 * to RequestFieldsMetadata, which lists the account fields not yet in that type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Xml;
using System.Xml.Linq;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.ProjectManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.WorkflowManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.RequestManager;
using System.IO;
using System.Data;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    using RequestManager = Cyvivik.eContracts365.RequestManager.RequestManager;

    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Rewrites every posted request field from the Metadata XML and gives each one its
        /// position in that XML as its Order, starting at 1. Any order value in the posted rows is
        /// ignored, so three rows save Orders "1", "2" and "3" in document order. The other
        /// properties of each field are also overwritten from the row.
        /// </summary>
        [AntiForgeryToken]
        [HttpPost]
        public ActionResult SaveRequestFieldOrder(FormCollection collection)
        {
            // Without an account ID nothing is parsed or written, and a plain JSON message is
            // returned.
            if (Session["AccountID"] != null)
            {
                eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
                RequestManager objRequestManager = new RequestManager();
                // The posted text is HTML-decoded first, then every "&" becomes "&amp;", so a bare
                // ampersand in decoded text does not stop the XML parser. For example "A & B" is
                // parsed and read back as "A & B".
                StringReader reader = new StringReader(HttpUtility.HtmlDecode(collection["Metadata"]).Replace("&", "&amp;"));
                DataSet ds = new DataSet();
                // DataSet.ReadXml infers a table from the repeated child elements. With DTD
                // processing prohibited and no resolver, the reader rejects DTDs and does not
                // fetch external resources.
                ds.ReadXml(XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                // Parsing and Tables[0] run before the try block, so malformed XML or a document
                // that yields no table throws out of the action without being logged below.
                DataTable objMetadataXML = ds.Tables[0];
                // Adding an empty DefaultURL column lets row["DefaultURL"] read DBNull, which
                // Convert.ToString turns into "". The other columns read below are not added this
                // way, so a missing one throws ArgumentException, which is caught and logged.
                if (!objMetadataXML.Columns.Contains("DefaultURL"))
                    objMetadataXML.Columns.Add("DefaultURL", typeof(string));

                RequestFieldsEntity objRFEntity = new RequestFieldsEntity();
                // One-based running position of the current row. It becomes the saved Order.
                int GroupCount = 0;
                try
                {
                    foreach (DataRow row in objMetadataXML.Rows)
                    {
                      
                        GroupCount = GroupCount + 1;

                        // A fresh entity for each row keeps one row's values from leaking into the
                        // next row's update.
                        objRFEntity = new RequestFieldsEntity();
                        objRFEntity.FieldType = Convert.ToString(row["FieldType"]);
                        objRFEntity.FieldDisplayName = Convert.ToString(row["FieldDisplayName"]);
                        objRFEntity.ChoiceValues = Convert.ToString(row["ChoiceValues"]);
                        objRFEntity.Description = Convert.ToString(row["Description"]);
                        objRFEntity.FieldHelp = Convert.ToString(row["FieldHelp"]);
                        objRFEntity.HelpText = Convert.ToString(row["HelpText"]);
                        objRFEntity.Required = Convert.ToString(row["Required"]);
                        objRFEntity.FieldGroup = Convert.ToString(row["FieldGroup"]);
                        objRFEntity.ShowInCreateForm = Convert.ToString(row["ShowInCreateForm"]);
                        objRFEntity.ShowInEditForm = Convert.ToString(row["ShowInEditForm"]);
                        objRFEntity.DefaultURL = Convert.ToString(row["DefaultURL"]);
                        objRFEntity.Order = GroupCount.ToString();
                        objRFEntity.Country = Convert.ToString(row["Country"]);
                        objRFEntity.CommentYes = Convert.ToString(row["CommentYes"]); ;
                        objRFEntity.CommentNo = Convert.ToString(row["CommentNo"]); ;
                        objRFEntity.CommentRequired = Convert.ToString(row["CommentRequired"]); ;


                        // Each row is written as soon as it is read, keyed by its RequestFieldId.
                        // If a later row throws, earlier rows stay saved and the catch reports the
                        // error.
                        objRequestManager.UpdateRequestField(Convert.ToString(Session["AccountID"]), Convert.ToString(row["RequestFieldId"]),objRFEntity);

                        UserActivityEntity objActivity = new UserActivityEntity();
                        objActivity.ActionType = "Update";
                        objActivity.Activity = "Save Order";
                        objActivity.Object = " Request Fields";
                        objActivity.ObjectID = objRFEntity.RowKey;
                        objActivity.ParentObject = "Settings";
                        objActivity.ParentObjectID = "";
                        // The session user name is unescaped with Uri.UnescapeDataString and then
                        // URL-decoded, which also turns "+" into a space.
                        objActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager objUserActivity = new eContracts365.General.UserActivityManager();
                        // One activity entry is written per row, so saving ten fields records ten
                        // "Save Order" entries.
                        objUserActivity.CreateUserActivity(Convert.ToString(Session["AccountID"]), objActivity);


                    }

                    return Json("Field Order Saved");
                }
                catch (Exception ex)
                {
                    var collectionData = string.Join(",", collection);
                    if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                    // AccountID is known to be non-null in this branch, so ToString() is called on
                    // it directly.
                    objErrorLog.LogError(ex, "SettingsController : SaveRequestFieldOrder", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.RequestManager.ToString(), LogType.Error.ToString(), collectionData);
                    // DenyGet only restricts JSON to non-GET requests. The client receives the raw
                    // exception text.
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }                
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Moves one field group a single step by swapping its Order with the group at the
        /// neighbouring position. For example, a group at Order 3 with Type "UP" targets 2. If a
        /// group exists at 2, the moved group is set to "2" and that neighbour to "3". If no group
        /// holds the target order, such as moving the first group up to 0, nothing is written but
        /// "Group Saved" is still returned.
        /// </summary>
        [AntiForgeryToken]
        [HttpPut]
        public ActionResult SaveRequestFieldGroupOrder(FormCollection collection)
        {
            eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                try
                {
                    RequestManager objRequestManager = new RequestManager();
                    TableStorageHandler objStorageHandler = new TableStorageHandler();
                

                    var currentid = Convert.ToString(collection["GroupID"]);
                    // A missing Order converts to 0. Non-numeric text throws FormatException,
                    // which is caught and logged.
                    var currentorder = Convert.ToInt32(collection["Order"]);
                    var type = Convert.ToString(collection["Type"]);

                    // Only the exact value "UP" moves upward. Any other Type, including null,
                    // moves the group down.
                    if (type == "UP")
                    {
                        currentorder = currentorder - 1;
                    }
                    else
                    {
                        currentorder = currentorder + 1;
                    }

                    RequestFieldGroupsEntity objRFGEntity0 = null;
                    // Looks up the group being moved by its ID.
                    objRFGEntity0 = objRequestManager.GetRequestFieldGroupDetails(Convert.ToString(Session["AccountID"]), currentid);

                    RequestFieldGroupsEntity objRFGEntity1 = null;
                    // Looks up the neighbour by the target order, passed as its decimal string.
                    objRFGEntity1 = objRequestManager.GetRequestFieldGroupDetailsByOrder(Convert.ToString(Session["AccountID"]), currentorder.ToString());

                    if (objRFGEntity1 != null)
                    {
                        objRFGEntity0.Order = currentorder.ToString();
                        // The two Merge calls are separate writes. If the second one throws, the
                        // moved group already holds its new order when the catch runs.
                        objStorageHandler.Merge("RequestFieldGroups", objRFGEntity0, true);

                        // Reverses the step so that currentorder is back to the moved group's old
                        // position, which the neighbour takes over.
                        if (type == "UP")
                        {
                            currentorder = currentorder + 1;
                        }
                        else
                        {
                            currentorder = currentorder - 1;
                        }

                        objRFGEntity1.Order = currentorder.ToString();
                        objStorageHandler.Merge("RequestFieldGroups", objRFGEntity1, true);
                    }                    


                    return Json("Group Saved");
                }
                catch (Exception ex)
                {
                    var collectionData = string.Join(",", collection);
                    if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "SettingsController : SaveRequestFieldGroupOrder", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.RequestManager.ToString(), LogType.Error.ToString(), collectionData);
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }                
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }
      

        #region "Request Types Related Methods"

      
        /// <summary>
        /// Renders the list of all request types for the account. When an error occurs, it is
        /// logged at High priority and the view is rendered with no model. A missing session also
        /// gets the bare view, not a redirect.
        /// </summary>
        public ActionResult RequestTypes()
        {
            if (Session["AccountID"] != null)
            {
                RequestManager objRequestManager = new RequestManager();
                try
                {
                    IEnumerable<RequestTypesEntity> requestTypes = objRequestManager.GetRequestTypesAll(Convert.ToString(Session["AccountID"]));
                    return View(requestTypes);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "SettingsController : RequestTypes", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Error.ToString());
                    return View();
                }
            }
            else
            {
                return View();
            }
        }

        /// <summary>
        /// Creates or edits a request type from form values. An empty RowKey means create. In both
        /// paths the type is saved and an activity is recorded. Then the business area named by
        /// ContractArea gets the posted DocumentType and DocumentTemplate values, through
        /// RequestManager on create and through LookupValuesManager on edit.
        /// </summary>
        [AntiForgeryToken]
        [HttpPost]
        public ActionResult SaveRequestType(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string accountId = Convert.ToString(Session["AccountID"]);

                    RequestManager objRequestManager = new RequestManager();
                    RequestTypesEntity objRequestType = new RequestTypesEntity();
                    objRequestType.RequestType = collection["RequestType"];
                    objRequestType.Description = collection["Description"];
                    objRequestType.IsRelatedToContract = collection["IsRelatedToContract"];
                    objRequestType.AllowContractCreation = collection["AllowContractCreation"];
                    objRequestType.DocumentTemplate = collection["DocumentTemplate"];
                    objRequestType.DocumentType = collection["DocumentType"];
                    // Modified is stamped in UTC on both paths. Created is set only on the create
                    // path below.
                    objRequestType.Modified = DateTime.UtcNow;
                    objRequestType.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                    //Values For Business Area
                    BusinessAreasEntity objBusinessArea = new BusinessAreasEntity();
                    objBusinessArea.RequestType = collection["RequestType"];
                    objBusinessArea.BusinessAreaName = collection["ContractArea"];                    

                    //Create
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        // New types start from the account-wide request field definitions returned
                        // as XML.
                        string DemandMetadata = objRequestManager.GetRequestFieldsAsXML(Convert.ToString(Session["AccountID"]));                        
                        objRequestType.Metadata = DemandMetadata;
                        // Only the exact string "No" triggers the filtered metadata. Values such
                        // as "no", "" or null keep the full account XML set just above.
                        if(objRequestType.IsRelatedToContract == "No")
                        {
                            IEnumerable<RequestFieldsEntity> reqfields = null;
                            if (!string.IsNullOrEmpty(DemandMetadata))
                            {
                                // Bare ampersands are escaped before parsing, as in
                                // SaveRequestFieldOrder, so XDocument.Parse does not reject them.
                                DemandMetadata = DemandMetadata.Replace("&", "&amp;");
                                XDocument xdoc = XDocument.Parse(DemandMetadata);
                                if (xdoc.Root != null)
                                {
                                    // The root name is not checked. Each "Metadata" child becomes
                                    // an entity, and a missing child element yields null through
                                    // the explicit string conversion.
                                    reqfields = xdoc.Root.Elements("Metadata")
                                      .Select(r => new RequestFieldsEntity
                                      {
                                          FieldName = (string)r.Element("FieldName"),
                                          FieldType = (string)r.Element("FieldType"),
                                          FieldDisplayName = (string)r.Element("FieldDisplayName"),
                                          ChoiceValues = (string)r.Element("ChoiceValues"),
                                          Description = (string)r.Element("Description"),
                                          FieldGroup = (string)r.Element("FieldGroup"),
                                          FieldHelp = (string)r.Element("FieldHelp"),
                                          HelpText = (string)r.Element("HelpText"),
                                          Required = (string)r.Element("Required"),
                                          ShowInCreateForm = (string)r.Element("ShowInCreateForm"),
                                          ShowInEditForm = (string)r.Element("ShowInEditForm"),
                                          DefaultURL = (string)r.Element("DefaultURL"),
                                          Country = (string)r.Element("Country"),
                                          CommentYes = (string)r.Element("CommentYes"),
                                          CommentNo = (string)r.Element("CommentNo"),
                                          CommentRequired = (string)r.Element("CommentRequired"),
                                      })
                                      .ToList();
                                    // Removes the field named RelatedContracts, so a type not
                                    // related to contracts carries every other account field but
                                    // that one. For example, fields Title, RelatedContracts and
                                    // Amount leave Title and Amount.
                                    reqfields = reqfields.Where(RT => RT.FieldName != "RelatedContracts").ToArray();
                                }
                            }                           
                            // The metadata is rebuilt by string concatenation, so null values
                            // become empty elements. If the source XML was empty or had no root,
                            // reqfields stays null and the result is just
                            // "<RequestTypeMetadata></RequestTypeMetadata>".
                            string reqFieldXml = string.Empty;
                            reqFieldXml = "<RequestTypeMetadata>";
                            foreach(RequestFieldsEntity requestField in reqfields ?? Enumerable.Empty<RequestFieldsEntity>())
                            {
                               // FieldDisplayName is written after Required here, so element order
                               // differs from the source XML. The readers select by element name,
                               // so this does not change the values read back.
                               reqFieldXml = reqFieldXml + "<Metadata><FieldName>" + requestField.FieldName + "</FieldName>" +
                                "<FieldType>" + requestField.FieldType + "</FieldType>" +
                                "<ChoiceValues>" + requestField.ChoiceValues + "</ChoiceValues>" +
                                "<Description>" + requestField.Description + "</Description>" +
                                "<FieldGroup>" + requestField.FieldGroup + "</FieldGroup>" +
                                "<FieldHelp>" + requestField.FieldHelp + "</FieldHelp>" +
                                "<HelpText>" + requestField.HelpText + "</HelpText>" +
                                "<Required>" + requestField.Required + "</Required>" +
                                "<FieldDisplayName>" + requestField.FieldDisplayName + "</FieldDisplayName>" +
                                "<ShowInCreateForm>" + requestField.ShowInCreateForm + "</ShowInCreateForm>" +
                                          "<ShowInEditForm>" + requestField.ShowInEditForm + "</ShowInEditForm>" +
                                          "<DefaultURL>" + requestField.DefaultURL + "</DefaultURL>" +
                                          "<Country>" + requestField.Country + "</Country>" +
                                          "<CommentYes>" + requestField.CommentYes + "</CommentYes>" +
                                          "<CommentNo>" + requestField.CommentNo + "</CommentNo>" +
                                          "<CommentRequired>" + requestField.CommentRequired + "</CommentRequired>" +
                                          "</Metadata>";

                            }
                            reqFieldXml += "</RequestTypeMetadata>";
                            objRequestType.Metadata = reqFieldXml;
                        }
                        objRequestType.Created = DateTime.UtcNow;
                        objRequestType.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        // The type is stored before any activity or business area write. If a
                        // later step throws, the type already exists and the error message is
                        // returned.
                        objRequestManager.AddRequestType(accountId, objRequestType);

                        UserActivityEntity objActivity = new UserActivityEntity();
                        objActivity.ActionType = "Create";
                        objActivity.Activity = "Create Request Type:" + objRequestType.RequestType;
                        objActivity.Object = "Request Type";
                        objActivity.ObjectID = objRequestType.RowKey;
                        objActivity.ParentObject = "Settings";
                        objActivity.ParentObjectID = "";
                        objActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager objUserActivity = new UserActivityManager();
                        objUserActivity.CreateUserActivity(Convert.ToString(Session["AccountID"]), objActivity);

                        objBusinessArea.DocumentTypes = collection["DocumentType"];
                        objBusinessArea.DocumentTemplates = collection["DocumentTemplate"];
                        // On create, the business area update goes through RequestManager and
                        // receives only the new request type name.
                        objRequestManager.UpdateBusinessArea(accountId, objBusinessArea);

                        UserActivityEntity objActivity2 = new UserActivityEntity();
                        objActivity2.ActionType = "Update";
                        objActivity2.Activity = "Edit Business Area:" + objBusinessArea.BusinessAreaName;
                        objActivity2.Object = "Request Type";
                        objActivity2.ObjectID = objBusinessArea.RowKey;
                        objActivity2.ParentObject = "Settings";
                        objActivity2.ParentObjectID = "";
                        objActivity2.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager objUserActivity2 = new UserActivityManager();
                        objUserActivity2.CreateUserActivity(Convert.ToString(Session["AccountID"]), objActivity2);    
                    }
                    //Edit
                    else
                    {
                        // The stored type is read before the update so its old RequestType name
                        // can be passed along when the business area link is renamed.
                        RequestTypesEntity objRT = objRequestManager.GetRequestTypeDetails(accountId, collection["RowKey"]);
                        // The entity written here is built only from form values and timestamps.
                        // Metadata and Created are not copied from objRT.
                        objRequestManager.UpdateRequestType(accountId, collection["RowKey"], objRequestType);
                        UserActivityEntity objActivity = new UserActivityEntity();
                        objActivity.ActionType = "Update";
                        objActivity.Activity = "Edit Request Type:" + objRequestType.RequestType;
                        objActivity.Object = "Request Type";
                        objActivity.ObjectID = objRequestType.RowKey;
                        objActivity.ParentObject = "Settings";
                        objActivity.ParentObjectID = "";
                        objActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        UserActivityManager objUserActivity = new UserActivityManager();
                        objUserActivity.CreateUserActivity(Convert.ToString(Session["AccountID"]), objActivity);

                        objBusinessArea.DocumentTypes = collection["DocumentType"];
                        objBusinessArea.DocumentTemplates = collection["DocumentTemplate"];
                        // When no stored type was found for the RowKey, the business area is left
                        // untouched and only the request type update and its activity happen.
                        if (objRT != null)
                        {
                            LookupValuesManager objLVManager = new LookupValuesManager();
                            // Passes the old and new request type names so LookupValuesManager can
                            // move the business area link from one to the other.
                            objLVManager.UpdateBusinessArea(accountId, objBusinessArea, "RequestTypes", objRT.RequestType, objBusinessArea.RequestType);
                              
                            UserActivityEntity objActivity2 = new UserActivityEntity();
                             objActivity2.ActionType = "Update";
                            objActivity2.Activity = "Edit Business Area:" + objBusinessArea.BusinessAreaName;
                            objActivity2.Object = "Request Type";
                            objActivity2.ObjectID = objBusinessArea.RowKey;
                            objActivity2.ParentObject = "Settings";
                            objActivity2.ParentObjectID = "";
                            objActivity2.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            UserActivityManager objUserActivity2 = new UserActivityManager();
                            objUserActivity2.CreateUserActivity(Convert.ToString(Session["AccountID"]), objActivity2);    
                        }
                    }
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "SettingsController : SaveRequestType", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Deletes a request type only after confirming it exists. An unknown ID returns an empty
        /// JSON string instead of "Request Type Deleted".
        /// </summary>
        [AntiForgeryToken]
        [HttpDelete]
        public ActionResult DeleteRequestType(string requestTypeID)
        {
            eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                string returnmessage = string.Empty;
                try
                {
                    RequestManager objRequestManager = new RequestManager();
                    RequestTypesEntity objRT = new RequestTypesEntity();
                    objRT = objRequestManager.GetRequestTypeDetails(Convert.ToString(Session["AccountID"]), requestTypeID);
                    if (objRT != null)
                    {
                        objRequestManager.DeleteRequestType(Convert.ToString(Session["AccountID"]), requestTypeID);
                        returnmessage = "Request Type Deleted";
                    }
                }
                catch (Exception ex)
                {
                    if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "SettingsController : DeleteRequestType", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.RequestManager.ToString(), LogType.Error.ToString(), requestTypeID);
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
                return Json(returnmessage);
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Toggles only the Active flag, plus Modified and ModifiedBy, on the stored entity, so
        /// every other field keeps its saved value. If no type matches the RowKey, nothing is
        /// written but "Saved" is still returned.
        /// </summary>
        [AntiForgeryToken]
        [HttpPost]
        public ActionResult SaveRequestTypeActiveStatus(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {

                    string requestTypeID = collection["RowKey"];
                    string AccountID = Convert.ToString(Session["AccountID"]);
                    string Username = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    // Convert.ToBoolean accepts "true" or "false" in any case, and null gives
                    // false. Other text, such as "on", throws FormatException, which is caught and
                    // logged.
                    bool Active = Convert.ToBoolean(collection["Active"]);

                    RequestManager objRequestManager = new RequestManager();
                    RequestTypesEntity objRT = new RequestTypesEntity();
                    objRT = objRequestManager.GetRequestTypeDetails(AccountID, requestTypeID);
                    if (objRT != null)
                    {
                        objRT.Modified = DateTime.UtcNow;
                        objRT.ModifiedBy = Username;
                        objRT.Active = Active;
                        objRequestManager.UpdateRequestType(AccountID, requestTypeID, objRT);
                    }

                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "SettingsController : SaveRequestTypeActiveStatus", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }

        }

        #endregion

        #region "Request Types Metadata"

        /// <summary>
        /// Seeds a request type's metadata from the account's request fields the first time it is
        /// opened, then renders the field picker. The metadata lookup and seeding run before any
        /// session check, with AccountID taken as "" when the session value is null.
        /// </summary>
        public ActionResult RequestTypesMetadata()
        {
            string AccountID = Convert.ToString(Session["AccountID"]);
            string requesttypeid = Request.QueryString["requesttypeid"];

            RequestManager objRequestManager = new RequestManager();

            // Only a null result triggers seeding. Existing metadata, even an empty string, is
            // left as is.
            if (objRequestManager.GetRequestTypeMetadata(AccountID, (requesttypeid)) == null)
            {
                string strMetadata = objRequestManager.GetRequestFieldsAsXML(AccountID);

                RequestTypesEntity objRequestTypes = objRequestManager.GetRequestTypeDetails(AccountID, (requesttypeid));
                objRequestManager.UpdateRequestTypeMetadata(AccountID, requesttypeid, strMetadata, objRequestTypes);
            }

            // Called as a plain method, so View() inside RequestFieldsMetadata resolves the view
            // by this request's route action, RequestTypesMetadata, not by its own name.
            return RequestFieldsMetadata(AccountID, (requesttypeid));
        }

        /// <summary>
        /// Fills ViewBag with the group count and ordered group names. The model is the set of
        /// account request fields whose FieldName does not already appear in the request type's
        /// metadata.
        /// </summary>
        public ActionResult RequestFieldsMetadata(string AccountID, string requestTypeID)
        {
            ViewResult view = View();
            LookupValuesManager objLVManager = new LookupValuesManager();
            RequestManager objRequestManager = new RequestManager();
            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<RequestFieldGroupsEntity> groupIE = null;
                    groupIE = objRequestManager.GetRequestFieldGroups(Convert.ToString(Session["AccountID"]));
                    // Groups of the current request type and the primary fields
                    groupIE = groupIE.Where(u => u.FieldGroup == "Primary Fields" || u.RequestTypeID == requestTypeID).OrderBy(u => Convert.ToInt32(u.Order));

                    if (groupIE != null)
                    {

                        // GroupOrderCount counts every filtered group, while GroupNames is
                        // deduplicated and skips empty names, so the two can differ. Two groups
                        // named "Primary Fields" give a count of 2 but one name.
                        var groupOrderCount = groupIE.Count();
                        ViewBag.GroupOrderCount = groupOrderCount;
                        List<string> groupNames = new List<string>();
                        IDictionary<String, int> groupOrders = new Dictionary<String, int>();
                        int index = -1;
                        foreach (RequestFieldGroupsEntity rfg in groupIE)
                        {
                            if (!string.IsNullOrEmpty(rfg.FieldGroup))
                            {
                                // When a name repeats, the first occurrence wins. Because the
                                // groups are already sorted, that is the lowest Order for that
                                // name.
                                if (!groupOrders.ContainsKey(rfg.FieldGroup))
                                {
                                    groupOrders.Add(rfg.FieldGroup, Convert.ToInt32(rfg.Order));
                                    index++;
                                }
                            }
                        }
                        // Sorting by the stored order yields the names in ascending display order
                        // for the view.
                        foreach (var groupOrder in groupOrders.OrderBy(pair => pair.Value))
                        {
                            groupNames.Add(groupOrder.Key);
                        }
                        ViewBag.GroupNames = groupNames;
                    }
                    List<RequestFieldsEntity> rtMetadataIE = objRequestManager.GetIEnumRequestTypeMetadata(Convert.ToString(Session["AccountID"]), requestTypeID).ToList();
                    var existingFieldGroups = new List<string>();
                    var rtFields = new List<RequestFieldsEntity>();
                    // Copies the request type's current metadata fields into rtFields for the name
                    // matching below.
                    foreach (RequestFieldsEntity rtfield in rtMetadataIE)
                    {
                        if (!existingFieldGroups.Contains(rtfield.FieldGroup))
                        {
                            existingFieldGroups.Add(rtfield.FieldGroup);
                        }
                        rtFields.Add(rtfield);
                    }

                    // The full set of account request fields. The loop collects those whose
                    // FieldName already appears in the request type's metadata.
                    List<RequestFieldsEntity> dmFieldsduplicate = objRequestManager.GetRequestFields(Convert.ToString(Session["AccountID"])).ToList();
                    var dmFields = new List<RequestFieldsEntity>();
                    foreach (RequestFieldsEntity rfe in dmFieldsduplicate)
                    {
                        foreach (RequestFieldsEntity matchitem in rtFields)
                        {
                            // Matching is by FieldName only. The first match ends the inner loop,
                            // so each account field is added at most once.
                            if (matchitem.FieldName == rfe.FieldName)
                            {
                                dmFields.Add(rfe);
                                break;
                            }
                        }
                    }

                    // dmFields holds the very instances taken from dmFieldsduplicate, so Except
                    // drops them by reference. For example, account fields A, B and C with B in
                    // the type give a model of A and C. Except also returns distinct elements.
                    var remainingRequestFields = dmFieldsduplicate.Except(dmFields);
                    view = View(remainingRequestFields);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "SettingsController : RequestFieldsMetadata", AccountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Error.ToString(), requestTypeID);
                    // Errors are logged with the AccountID argument and the request type ID, and
                    // the user is sent to the error page instead of the view.
                    return RedirectToAction("Index", "Error/Index", new { message = "Error code: 1001, this is an error!" });
                }
            }
            else
            {
                // Without a session the view gets no model, and ViewBag group values are not set.
                view = View();
            }
            return view;
        }
        #endregion



    }
}
