/*
 * Creates, updates and deletes the contract types of the account held in Session["AccountID"],
 * deletes their templates, lists them, and shows the contract fields not yet attached to a type.
 * The session account is the tenant key passed to every LookupValuesManager call. Where that key
 * is missing, the JSON actions return "Account ID Not Available" and the view actions return a
 * view with no model. Saves and deletes record a UserActivityEntity through UserActivityManager
 * after the store call. Creating a type also queues two XML messages on the "relationaldata"
 * queue. ContractTypesMetadata fills in metadata a type lacks, then hands off to
 * ContractFieldsMetadata to build the field view.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Maps the posted form onto a ContractTypesEntity, builds its Summary, then creates or
        /// updates the type depending on whether RowKey was posted. On success it returns JSON
        /// "Saved". On an exception it returns the exception message as JSON. Both outcomes are
        /// plain JSON strings, so the caller tells them apart by text alone.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveContractType(FormCollection collection)
        {
            // Created before the session check; it is used only by the catch block below.
            eContracts365ErrorLog eLog = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                try
                {
                    var lookupValuesManager = new LookupValuesManager();
                    var businessAreasEntity = new BusinessAreasEntity();

                    string strSummary = "";

                    var contractTypesEntity = new ContractTypesEntity();
                    contractTypesEntity.ContractType = collection["ContractType"];
                    contractTypesEntity.Abbreviation = collection["Abbreviation"];
                    contractTypesEntity.ContractClass = collection["ContractClass"];
                    contractTypesEntity.TransactionType = collection["TransactionType"];
                    contractTypesEntity.Description = collection["Description"];
                    // The six Extendable/Renewable/Amendable fields and their approval fields
                    // count as set only when they equal the exact string "Yes". Any other value
                    // counts as not set, including "yes", "true", or null when the key was not
                    // posted.
                    contractTypesEntity.Extendable = collection["Extendable"];
                    contractTypesEntity.ExtensionApproval = collection["ExtensionApproval"];
                    contractTypesEntity.Renewable = collection["Renewable"];
                    contractTypesEntity.RenewalApproval = collection["RenewalApproval"];
                    contractTypesEntity.Amendable = collection["Amendable"];
                    contractTypesEntity.AmendmentApproval = collection["AmendmentApproval"];
                    contractTypesEntity.Organisations = collection["Organisations"];
                    contractTypesEntity.Modified = DateTime.UtcNow;
                    // The session user name is unescaped twice, first by Uri.UnescapeDataString
                    // and then by HttpUtility.UrlDecode, which also turns '+' into a space. A
                    // missing session value becomes an empty string through Convert.ToString. The
                    // same expression fills CreatedBy and every activity UserID below.
                    contractTypesEntity.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    contractTypesEntity.ContractArea = collection["ContractArea"];
                    contractTypesEntity.ContractTermType = collection["ContractTermType"];
                    contractTypesEntity.DocumentType = collection["DocumentType"];
                    contractTypesEntity.DocumentTemplate = collection["DocumentTemplate"];
                    contractTypesEntity.MilestoneType = collection["MilestoneType"];
                    contractTypesEntity.DocumentCreation = collection["DocumentCreation"];
                    contractTypesEntity.IsApprovalSheetConfigured = collection["IsApprovalSheetConfigured"];
                    contractTypesEntity.DefaultApprovalSheetName = collection["DefaultApprovalSheetName"];
                    contractTypesEntity.RelatedApprovalSheetNames = collection["RelatedApprovalSheetNames"];

                    // The summary always lists Renewable, Amendable and Extendable in that order,
                    // whatever order the form sent them in. Example: Renewable=Yes with
                    // RenewalApproval=Yes, Amendable=No, and Extendable=Yes with
                    // ExtensionApproval=No gives "Renewable with Approval, Extendable". If none of
                    // the three is "Yes", Summary stays "".
                    if (contractTypesEntity.Renewable == "Yes")
                    {
                        if (string.IsNullOrEmpty(strSummary))
                        {
                            strSummary = "Renewable";
                        }
                        else
                        {
                            strSummary += ", Renewable";
                        }
                        if (contractTypesEntity.RenewalApproval == "Yes")
                        {
                            strSummary += " with Approval";
                        }
                    }
                    if (contractTypesEntity.Amendable == "Yes")
                    {
                        if (string.IsNullOrEmpty(strSummary))
                        {
                            strSummary = "Amendable";
                        }
                        else
                        {
                            strSummary += ", Amendable";
                        }
                        if (contractTypesEntity.AmendmentApproval == "Yes")
                        {
                            strSummary += " with Approval";
                        }
                    }
                    if (contractTypesEntity.Extendable == "Yes")
                    {
                        if (string.IsNullOrEmpty(strSummary))
                        {
                            strSummary = "Extendable";
                        }
                        else
                        {
                            strSummary += ", Extendable";
                        }
                        if (contractTypesEntity.ExtensionApproval == "Yes")
                        {
                            strSummary += " with Approval";
                        }
                    }
                    if (collection.AllKeys.Contains("ContractArea"))
                    {
                        contractTypesEntity.ContractArea = Convert.ToString(collection["ContractArea"]);
                    }
                    if (collection.AllKeys.Contains("DocumentType"))
                    {
                        contractTypesEntity.DocumentType = Convert.ToString(collection["DocumentType"]);
                    }
                    if (collection.AllKeys.Contains("DocumentTemplate"))
                    {
                        contractTypesEntity.DocumentTemplate = Convert.ToString(collection["DocumentTemplate"]);
                    }
                    if (collection.AllKeys.Contains("MilestoneType"))
                    {
                        contractTypesEntity.MilestoneType = Convert.ToString(collection["MilestoneType"]);
                    }

                    contractTypesEntity.Summary = strSummary;
                    // Convert.ToBoolean accepts "true" or "false" in any case and turns a missing
                    // value (null) into false. Other text, such as "on", throws a FormatException,
                    // which the catch below returns as the JSON message.
                    contractTypesEntity.Active = Convert.ToBoolean(collection["Active"]);
                    contractTypesEntity.AuthorizedSignatory = collection["AuthorizedSignatory"];

                    // An empty or missing RowKey selects the create branch. Any other value is
                    // taken as the key of an existing contract type and sent to the update branch.
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        // A new type starts with the account's full contract field list as its
                        // metadata XML.
                        string strMetadataXml = lookupValuesManager.GetContractFieldsAsXML(Convert.ToString(Session["AccountID"]));
                        //if the transaction type is legal general agreement then it should not have the value field inside of it
                        if (contractTypesEntity.TransactionType == "Legal/General Agreement")
                        {
                            // The XML is passed as UTF-8 bytes. A null XML string is replaced by
                            // "" first, so this call always receives an array, possibly empty.
                            strMetadataXml = lookupValuesManager.RemoveFinancialValue(System.Text.Encoding.UTF8.GetBytes(Convert.ToString(strMetadataXml ?? "")));
                        }
                        contractTypesEntity.Metadata = strMetadataXml;
                        // On create, the approver lists and the sample template name and content
                        // start as empty strings. The update branch does not set these fields on
                        // the entity it sends.
                        contractTypesEntity.ExtensionApprovers = "";
                        contractTypesEntity.RenewalApprovers = "";
                        contractTypesEntity.AmendmentApprovers = "";
                        contractTypesEntity.SampleContractTemplate = "";
                        contractTypesEntity.SampleContractTemplateName = "";
                        // Custom metadata comes from the form only on create; the update branch
                        // copies it from the stored record instead.
                        contractTypesEntity.FUCustomMetadata = collection["FUCustomMetadata"];
                        contractTypesEntity.Created = DateTime.UtcNow;
                        contractTypesEntity.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        // The entity is stored before the queue messages and activity records. If
                        // AddContractType throws, no message is queued and nothing is logged as an
                        // activity; the catch returns the error text.
                        lookupValuesManager.AddContractType(Convert.ToString(Session["AccountID"]), contractTypesEntity);

                        //Create relational data queue for new contract type

                        string strRelationalData = "";
                        // Messages are built by string concatenation. The tenant ID is inserted as
                        // is.
                        strRelationalData += "<Message>";
                        strRelationalData += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                        strRelationalData += "<RelationalData>NewContractType</RelationalData>";
                        strRelationalData += "</Message>";

                        var queueMsgHandler = new QueueStorageHandler("relationaldata");
                        queueMsgHandler.InsertMessage(strRelationalData);

                        //Create relational data queue for the summary sheet of the contract type

                        strRelationalData = "";
                        strRelationalData += "<Message>";
                        strRelationalData += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                        // The contract type name and sheet names come from the form, so
                        // SecurityElement.Escape turns <, >, &, quotes and apostrophes into
                        // entities. This keeps the message well-formed XML. A null name escapes to
                        // null and concatenates as empty text.
                        strRelationalData += "<ContractType>" + System.Security.SecurityElement.Escape(contractTypesEntity.ContractType) + "</ContractType>";
                        strRelationalData += "<RelatedApprovalSheetNames>" + System.Security.SecurityElement.Escape(contractTypesEntity.RelatedApprovalSheetNames) + "</RelatedApprovalSheetNames>";
                        strRelationalData += "<RelationalData>SummarySheetContractType</RelationalData>";
                        strRelationalData += "<Operation>Created</Operation>";
                        strRelationalData += "</Message>";

                        // Both messages go to the same "relationaldata" queue. The first announces
                        // a new type; this second one carries the summary sheet names with
                        // Operation "Created".
                        queueMsgHandler = new QueueStorageHandler("relationaldata");
                        queueMsgHandler.InsertMessage(strRelationalData);

                        // The business area link is updated only when a contract type name was
                        // posted. On create the previous name argument is "", while the update
                        // branch passes the stored name so a rename can be followed.
                        if (!string.IsNullOrEmpty(collection["ContractType"]))
                        {
                            businessAreasEntity.ContractType = collection["ContractType"];
                            businessAreasEntity.BusinessAreaName = collection["ContractArea"];
                            businessAreasEntity.DocumentTypes = collection["DocumentType"];
                            businessAreasEntity.DocumentTemplates = collection["DocumentTemplate"];
                            lookupValuesManager.UpdateBusinessArea(Convert.ToString(Session["AccountID"]), businessAreasEntity, "ContractTypes", "", businessAreasEntity.ContractType);

                            //Log user activity of Edit Business Area

                            var businessAreaActivity = new UserActivityEntity();
                            businessAreaActivity.ActionType = "Update";
                            businessAreaActivity.Activity = "Edit BusinessArea: " + businessAreasEntity.BusinessAreaName;
                            businessAreaActivity.Object = " Business Areas";
                            // RowKey is read after UpdateBusinessArea has received this same
                            // object; the controller itself never assigns it.
                            businessAreaActivity.ObjectID = businessAreasEntity.RowKey;
                            businessAreaActivity.ParentObject = "Settings";
                            businessAreaActivity.ParentObjectID = "";
                            businessAreaActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                            var userActivitymanager = new UserActivityManager();
                            userActivitymanager.CreateUserActivity(Convert.ToString(Session["AccountID"]), businessAreaActivity);
                        }

                        //Log user activity of Contract Type

                        var contractTypeActivity = new UserActivityEntity();
                        contractTypeActivity.ActionType = "Create";
                        contractTypeActivity.Activity = "Create Contract Type: " + contractTypesEntity.ContractType;
                        contractTypeActivity.Object = "Contract Types";
                        // RowKey is read after AddContractType has received the entity; the
                        // controller does not assign it.
                        contractTypeActivity.ObjectID = contractTypesEntity.RowKey;

                        contractTypeActivity.ParentObject = "Settings";
                        contractTypeActivity.ParentObjectID = "";
                        contractTypeActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        var activitymanager = new UserActivityManager();
                        activitymanager.CreateUserActivity(Convert.ToString(Session["AccountID"]), contractTypeActivity);
                    }
                    else
                    {
                        // Loads the stored record so that fields the form does not carry can be
                        // copied onto the posted entity.
                        var contractType = lookupValuesManager.GetContractTypeDetails(Convert.ToString(Session["AccountID"]), collection["RowKey"]);

                        // Stays "" when no stored record is found. The update below still runs in
                        // that case.
                        string prevCtName = "";
                        if (contractType != null)
                        {
                            prevCtName = contractType.ContractType;
                            var ctNameChanged = prevCtName != collection["ContractType"];

                            // Custom metadata and milestones are not posted by the form. Copying
                            // them here means UpdateContractType receives the stored values for
                            // these two fields instead of unset ones.
                            contractTypesEntity.FUCustomMetadata = contractType.FUCustomMetadata;
                            contractTypesEntity.Milestones = contractType.Milestones;
                        }

                        // The record is addressed by the posted RowKey; contractTypesEntity.RowKey
                        // is not set on this path.
                        lookupValuesManager.UpdateContractType(Convert.ToString(Session["AccountID"]), collection["RowKey"], contractTypesEntity);

                        if (!string.IsNullOrEmpty(collection["ContractType"]))
                        {
                            businessAreasEntity.ContractType = collection["ContractType"];
                            businessAreasEntity.BusinessAreaName = collection["ContractArea"];
                            businessAreasEntity.DocumentTypes = collection["DocumentType"];
                            businessAreasEntity.DocumentTemplates = collection["DocumentTemplate"];
                            lookupValuesManager.UpdateBusinessArea(Convert.ToString(Session["AccountID"]), businessAreasEntity, "ContractTypes", prevCtName, collection["ContractType"]);

                            //Log user activity of Edit Business Area

                            var businessAreaActivity = new UserActivityEntity();
                            businessAreaActivity.ActionType = "Update";
                            businessAreaActivity.Activity = "Edit BusinessArea: " + businessAreasEntity.BusinessAreaName;
                            businessAreaActivity.Object = " Business Areas";
                            businessAreaActivity.ObjectID = businessAreasEntity.RowKey;
                            businessAreaActivity.ParentObject = "Settings";
                            businessAreaActivity.ParentObjectID = "";
                            businessAreaActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                            var userActivitymanager = new UserActivityManager();
                            userActivitymanager.CreateUserActivity(Convert.ToString(Session["AccountID"]), businessAreaActivity);
                        }

                        //Log user activity of Contract Type

                        var activity = new UserActivityEntity();
                        activity.ActionType = "Update";
                        activity.Activity = "Edit Contract Type: " + contractTypesEntity.ContractType;
                        activity.Object = "Contract Types";
                        activity.ObjectID = contractTypesEntity.RowKey;

                        activity.ParentObject = "Settings";
                        activity.ParentObjectID = "";
                        activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        var contractTypeManager = new UserActivityManager();
                        contractTypeManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);
                    }

                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    // Enumerating a FormCollection yields its keys, so this logs the posted field
                    // names without their values, e.g. "ContractType,Abbreviation,RowKey".
                    string ErrorParameters = string.Join(",", collection);

                    if (eLog == null)
                        eLog = new eContracts365ErrorLog();

                    // Session["AccountID"] was checked for null before the try block, which is why
                    // ToString is called on it directly here.
                    eLog.LogError(ex, "SettingsController : SaveContractType", (Session["AccountID"].ToString()), LogPriority.Critical.ToString(), ModuleType.ContractType.ToString(), LogType.Application.ToString(), ErrorParameters);
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Deletes one contract type by its ID, but only after finding it. The stored record
        /// supplies the name and RowKey for the activity entry, since those can no longer be read
        /// after the delete. If no record matches, nothing is deleted or logged and the JSON result
        /// is an empty string.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteContractType(string contractTypeID)
        {
            eContracts365ErrorLog eLog = new eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                var strResult = "";
                try
                {
                    var lookupValuesManager = new LookupValuesManager();
                    var contractType = lookupValuesManager.GetContractTypeDetails(Convert.ToString(Session["AccountID"]), contractTypeID);
                    if (contractType != null)
                    {
                        lookupValuesManager.DeleteContractType(Convert.ToString(Session["AccountID"]), contractTypeID);

                        //Log user activity of Contract Type

                        var activity = new UserActivityEntity();
                        activity.ActionType = "Delete";
                        activity.Activity = "Delete Contract Type: " + contractType.ContractType;
                        activity.Object = "Contract Types";
                        activity.ObjectID = contractType.RowKey;
                        activity.ParentObject = "Settings";
                        activity.ParentObjectID = "";
                        activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                        var userActivitymanager = new UserActivityManager();
                        userActivitymanager.CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);

                        strResult = "Contract Type Deleted";
                    }
                }
                catch (Exception ex)
                {
                    if (eLog == null)
                        eLog = new eContracts365ErrorLog();

                    eLog.LogError(ex, "SettingsController : DeleteContractType", (Session["AccountID"].ToString()), LogPriority.Critical.ToString(), ModuleType.ContractType.ToString(), LogType.Application.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
                // Reached both after a successful delete ("Contract Type Deleted") and when no
                // record matched (""); an exception returns earlier from the catch.
                return Json(strResult);
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Passes the account's contract types to the view as its model. Without a session account,
        /// the view is rendered with no model.
        /// </summary>
        public ActionResult ContractTemplates()
        {
            var lookupValuesManager = new LookupValuesManager();

            if (Session["AccountID"] != null)
            {
                var contractTypeEntities = lookupValuesManager.GetContractTypes(Convert.ToString(Session["AccountID"]));
                return View(contractTypeEntities);
            }
            return View();
        }

        /// <summary>
        /// Deletes a type's template, passing the decoded user name to the manager. There is no
        /// try/catch, so an exception propagates to the class-level HandleError filter. The success
        /// text is returned without checking any result.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteContractTypeTemplate(string contractTypeID)
        {
            if (Session["AccountID"] != null)
            {
                var lookupValuesManager = new LookupValuesManager();
                lookupValuesManager.DeleteContractTypeTemplate(Convert.ToString(Session["AccountID"]), contractTypeID, HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"]))));
                return Json("Contract Type Template Deleted");
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Reads the account from the session without a null check; Convert.ToString turns a
        /// missing value into "". The type ID comes from the "contracttypeid" query string value.
        /// The first metadata lookup is outside the try block, so its exceptions propagate. If no
        /// metadata is stored, metadata is built from the account's field XML and the type's
        /// details. Failures in that step are logged at Error priority and otherwise ignored.
        /// </summary>
        public ActionResult ContractTypesMetadata()
        {
            var strAccountID = Convert.ToString(Session["AccountID"]);
            var strTypeID = Request.QueryString["contracttypeid"];
            var lookupValuesManager = new LookupValuesManager();
            var ContractTypesMetadata = lookupValuesManager.GetContractTypeMetadata(strAccountID, strTypeID);
            try
            {
                //CT-01-071
                if (ContractTypesMetadata == null)
                {
                    var strContractFields = lookupValuesManager.GetContractFieldsAsXML(strAccountID);
                    var ctDetails = lookupValuesManager.GetContractTypeDetails(strAccountID, strTypeID);
                    lookupValuesManager.UpdateContractTypeMetadata(strAccountID, strTypeID, strContractFields, ctDetails);
                }
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog eLog = new eContracts365ErrorLog();
                eLog.LogError(ex, "SettingsController : ContractTypesMetadata", (strAccountID), LogPriority.Error.ToString(), ModuleType.ContractType.ToString(), LogType.Application.ToString());
            }
            // This is a direct method call, not a redirect. The View() inside
            // ContractFieldsMetadata takes its view name from the route's action, so the
            // ContractTypesMetadata view is the one rendered.
            return ContractFieldsMetadata(strAccountID, strTypeID);
        }


        /// <summary>
        /// Puts the ordered list of field group names into ViewBag. Its model is the account's
        /// contract fields whose names do not appear in the type's metadata.
        /// </summary>
        public ActionResult ContractFieldsMetadata(string AccountID, string contractTypeID)
        {
            ViewResult vwResult = View();
            var lookupValuesManager = new LookupValuesManager();

            if (Session["AccountID"] != null)
            {
                eContracts365ErrorLog eLog = new eContracts365ErrorLog();
                try
                {
                    //CT - 01-071 started
                    IEnumerable<ContractFieldGroupsEntity> contractFieldGroupsEntity = null;
                    contractFieldGroupsEntity = lookupValuesManager.GetContractFieldGroups(Convert.ToString(Session["AccountID"]));
                    // Keeps the "Primary Fields" groups plus the groups tied to this type, sorted
                    // by Order parsed as an integer. A null Order sorts as 0; non-numeric text
                    // throws when the sequence is enumerated, which is caught below. The query is
                    // lazy and runs at Count and again in the foreach.
                    contractFieldGroupsEntity = contractFieldGroupsEntity.Where(u => u.FieldGroup == "Primary Fields" || u.ContractTypeID == contractTypeID).OrderBy(u => Convert.ToInt32(u.Order));
                    if (contractFieldGroupsEntity != null)
                    {
                        // This counts the filtered group rows, including rows that repeat a group
                        // name.
                        var GroupOrderCount = contractFieldGroupsEntity.Count();
                        ViewBag.GroupOrderCount = GroupOrderCount;
                        List<string> groupNames = new List<string>();
                        Dictionary<string, int> dicGroupNames = new Dictionary<string, int>();
                        int counter = -1;
                        foreach (ContractFieldGroupsEntity item in contractFieldGroupsEntity)
                        {

                            // Because the sequence is already sorted by Order, the first row for
                            // each non-empty name carries that group's lowest Order. Example: rows
                            // (Terms, 3), (Primary Fields, 1), (Terms, 2) sort to Primary Fields
                            // 1, Terms 2, Terms 3, and Terms keeps 2.
                            if (!string.IsNullOrEmpty(item.FieldGroup) && !dicGroupNames.ContainsKey(item.FieldGroup))
                            {
                                dicGroupNames.Add(item.FieldGroup, Convert.ToInt32(item.Order));
                                counter++;
                            }
                        }
                        // Produces the distinct group names in ascending Order for the view.
                        foreach (KeyValuePair<string, int> pair in dicGroupNames.OrderBy(pair => pair.Value))
                        {
                            groupNames.Add(pair.Key);
                        }
                        ViewBag.GroupNames = groupNames;
                    }
                    //CT - 01-071 ended
                    var contractFields = lookupValuesManager.GetIEnumContractTypeMetadata(Convert.ToString(Session["AccountID"]), contractTypeID).ToList();//CT - 01-071
                    var primaryFields = new List<string>();
                    var ctContractFields = new List<ContractFieldsEntity>();
 
                    // Copies the type's metadata fields into a list that the match loop below
                    // scans.
                    foreach (ContractFieldsEntity contractFieldsEntity in contractFields)//CT - 01-071
                    {
                        if (!primaryFields.Contains(contractFieldsEntity.FieldGroup))
                        {
                            primaryFields.Add(contractFieldsEntity.FieldGroup);
                        }
                        ctContractFields.Add(contractFieldsEntity);
                    }

                    var allFields = lookupValuesManager.GetContractFields(Convert.ToString(Session["AccountID"])).ToList();

                    List<ContractFieldsEntity> primaryFieldsList = new List<ContractFieldsEntity>();

                    // Collects the account-wide field instances whose FieldName matches any
                    // metadata field. The break adds each one at most once. The next step removes
                    // these from allFields; because they are the same instances, Except can drop
                    // them even under reference equality. Except also drops duplicates from its
                    // result.
                    foreach (var field in allFields)
                    {
                        foreach (ContractFieldsEntity item in ctContractFields)
                        {
                            if (item.FieldName == field.FieldName)
                            {
                                primaryFieldsList.Add(field);
                                break;
                            }
                        }
                    }

                    //Exclude primary fields form all fields

                    IEnumerable<ContractFieldsEntity> resultOfOfLinq = allFields.Except(primaryFieldsList);

                    //Document Category Check

                    var isDCEnabled = lookupValuesManager.GetAllFeatures(Convert.ToString(Session["AccountID"]));
                    // Custom group names are cleared only when the account has features and none
                    // has RowKey "19" with Status "ON". An empty feature list leaves the names
                    // unchanged.
                    if (isDCEnabled.Count() > 0)
                    {
                        isDCEnabled = isDCEnabled.Where(Fet => Fet.RowKey == "19" && Fet.Status == "ON");
                        if (isDCEnabled.Count() == 0)
                        {

                            // ToList runs the lazy Except and changes the instances it yields.
                            // Those are the same objects held in allFields, so the model sees the
                            // cleared names when it enumerates the sequence again.
                            resultOfOfLinq.ToList().ForEach(F => { F.CustomFieldsGroupName = ""; });
                        }
                    }

                    // The model is still the lazy Except sequence. It is enumerated while the view
                    // renders, outside this try block.
                    vwResult = View(resultOfOfLinq);
                }
                catch (Exception ex)
                {
                    eLog.LogError(ex, "SettingsController : ContractFieldsMetadata", Convert.ToString(Session["AccountID"]), LogPriority.Error.ToString(), ModuleType.ContractType.ToString(), LogType.Application.ToString(), contractTypeID);
                    // On failure, the error is logged with the type ID as its parameter text, and
                    // the user is redirected with a fixed error code string as a route value.
                    return RedirectToAction("Index", "Error/Index", new { code = "Error code: 1001, this is an error!" });
                }
            }
            else
            {
                // Without a session account, the view is rendered with no model and no ViewBag
                // group data.
                vwResult = View();
            }
            return vwResult;
        }
    }
}
