/*
 * Serves the settings and master-data screens: contract statuses, projects, default and project
 * milestones, contract fields, lookup types and the field mapping. Each action reads values from
 * the posted form or from Request.Params, builds an entity where it saves, and hands it to a
 * manager such as SettingsManager, ContractTypeManager or LookupTypeManager that it creates for
 * that call. Most JSON actions wrap the outcome in SimpleJSONResponse, with status text in
 * Response, a message in ErrorMessage and any payload in ID, and turn exceptions into Error
 * replies. Save actions insert when no Id is posted and update when one is.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ProjectManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.SPWeb.Models;
using Cyvivik.eContracts365.SPWeb.Utilities;
using Ionic.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Xml.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Security.Claims;
using System.Web.Http;
using System.Data.OleDb;
using Cyvivik.eContracts365.StorageHandler;
// using Utils = Cyvivik.eContracts365.General.Utils; -- nothing in the project holds it and nothing here uses it
using Cyvivik.eContracts365.DocumentManager;
using static Cyvivik.eContracts365.SPWeb.Utilities.ActiveDirectoryADAL;
using Microsoft.SharePoint.Client;
// using Cyvivik.eContracts365.Utilities.Mapper.Esign; -- nothing in the project holds it and nothing here uses it
// using Cyvivik.eContracts365.Utilities.Mapper.Legacy; -- nothing in the project holds it and nothing here uses it
// using HEX = Cyvivik.eContracts365.Utilities.Encrypt.HexStringEncrypt; -- nothing in the project holds it and nothing here uses it
using Cyvivik.eContracts365.WorkflowManager;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : System.Web.Mvc.Controller
    {
        /// <summary>
        /// Get dropdown lookup values
        /// </summary>
        /// <returns></returns>
        public JsonResult GetLookupDropdown()
        {
            // Failures in this action are logged before the reply goes out; it is the only action
            // here that writes to the error log.
            try
            {
                LookupTypeManager objLookupTypeManager = new LookupTypeManager();
                // The manager's result is serialized as is, without the SimpleJSONResponse
                // wrapper, so the client receives either the raw dropdown data or an object with
                // Response and ErrorMessage. AllowGet lets the action answer GET requests as well
                // as POST.
                return Json(objLookupTypeManager.GetLookupDropdown(), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // The client's host address, the signed-in name and the exception are recorded
                // under a fixed source label, so the log entry points back to this action.
                ExceptionLogger.LogError(HttpContext.Request.UserHostAddress, HttpContext.User.Identity.Name, ex, "SettingsController -- GetLookupDropdown");
                // The raw exception text is sent to the client in ErrorMessage.
                return Json(new SimpleJSONResponse() { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Get Ancestor lookup values
        /// </summary>
        /// <returns></returns>
        public JsonResult GetAncestorLookupNameValuesByAjax()
        {
            try
            {

                SettingsManager objSettingsManager = new SettingsManager();
                // AncestorId is read from the posted form only, so a value in the query string is
                // ignored. The manager's list is returned unwrapped.
                string AncestorId = Convert.ToString(Request.Form["AncestorId"]);
                return Json(objSettingsManager.GetAncestorLookupNameValues(AncestorId), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // Nothing is logged here; the exception message in the reply is the only trace of
                // the failure.
                return Json(new SimpleJSONResponse() { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Get Ancestor lookup values for select option
        /// </summary>
        /// <param name="ancestorId">Id of the prenw</param>
        /// <returns></returns>
        public SelectList GetAncestorLookupValue(string ancestorId)
        {
            // Builds a SelectList for a view dropdown, using each entity's Id as the option value
            // and its Name as the visible text.
            SettingsManager objSettingsManager = new SettingsManager();
            List<LookupTypeEntity> lstAncestorValues = objSettingsManager.GetAncestorLookupNameValues(ancestorId);
            return new SelectList(lstAncestorValues, "Id", "Name");

        }
        /// <summary>
        /// Method to set color for contract status on change of form
        /// </summary>
        /// <returns></returns>
        public JsonResult ViewColorForContractStatus()
        {
            try
            {
                // Only the form's id field is used. A blank or missing id skips the lookup and
                // falls through to a success reply with an empty color.
                string id = Request.Form["id"];
                if (!string.IsNullOrWhiteSpace(id))
                {
                    SettingsManager objSettingsManager = new SettingsManager();
                    ContractStatusEntity objContractStatus = objSettingsManager.GetContractStatusDetails(id);
                    // The color travels in the ID property. A status whose color is null or
                    // whitespace yields "", so the client can treat both cases alike. If the
                    // manager returned null, reading Color would throw and the catch below would
                    // answer Error.
                    return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Contract status loaded successfully.", ID = !string.IsNullOrWhiteSpace(objContractStatus.Color) ? objContractStatus.Color : "" }, JsonRequestBehavior.AllowGet);
                }

                // A missing id is still reported as success rather than as an error, with an empty
                // color.
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Contract status loaded successfully.", ID = "" }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Delete Projects from DB
        /// </summary>
        /// <returns></returns>
        public JsonResult DeleteProjectDetails()
        {
            // The manager is constructed before the try, so an exception from its constructor is
            // not turned into the JSON error reply below.
            SettingsManager objSettingsManager = new SettingsManager();
            try
            {
                string progresRecord = "";
                // ProjectId comes from the form. A blank value skips the delete but still returns
                // success with an empty message.
                string projectId = Request.Form["ProjectId"];
                if (!string.IsNullOrEmpty(projectId))
                {
                    // Convert.ToInt32 throws FormatException for non-numeric text such as "abc",
                    // which lands in the catch. Whatever text the manager returns is passed back
                    // in ErrorMessage under a success status.
                    progresRecord = objSettingsManager.DeleteProject(Convert.ToInt32(projectId));
                }
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = progresRecord }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // The exception detail is replaced by a fixed message, so the client never sees
                // the cause.
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = "Unable to delete the project selected." }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Get Defult Milestone values by code
        /// </summary>
        /// <returns>Defult Milestone list</returns>
        public JsonResult GetDefaultMilestoneValuesByCode()
        {
            try
            {
                SettingsManager objSettingsManager = new SettingsManager();
                // The milestone code is taken from the msCode form field, and the manager's list
                // is returned without the response wrapper.
                string code = Convert.ToString(Request.Form["msCode"]);
                return Json(objSettingsManager.GetDefaultMilestoneValuesByCode(code), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse() { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Get Task Milestone values by Project ID
        /// </summary>
        /// <returns>Task Milestone list</returns>
        public JsonResult GetProjectMilestoneValuesById()
        {
            try
            {
                SettingsManager objSettingsManager = new SettingsManager();
                // This action also reads msCode rather than a project id field, and passes it to
                // the project-milestone lookup by code.
                string code = Convert.ToString(Request.Form["msCode"]);
                return Json(objSettingsManager.GetProjectMilestoneValuesByCode(code), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse() { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Delete Defult Milestone insert
        /// </summary>
        /// <returns></returns>
        public JsonResult DeleteDefaultMilestoneDetail()
        {
            SettingsManager objSettingsManager = new SettingsManager();
            try
            {
                string progresRecord = "";
                // The id is passed to the manager as text; the controller does no numeric parsing.
                string defaultMilestoneId = Request.Form["id"];
                if (!string.IsNullOrWhiteSpace(defaultMilestoneId))
                {
                    progresRecord = objSettingsManager.DeleteDefaultMilestoneDetail(defaultMilestoneId);
                }
                // A blank id skips the delete and still returns success with an empty message.
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = progresRecord }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = "Error in deleting records" }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Method to get contract status details
        /// </summary>
        /// <returns></returns>
        public JsonResult ViewContractStatusDetails()
        {
            try
            {
                // The key is ContractStatusId here, while ViewColorForContractStatus and
                // DeleteContractStatus read id, so clients must post the key that matches each
                // action.
                string id = Request.Form["ContractStatusId"];
                if (!string.IsNullOrWhiteSpace(id))
                {
                    SettingsManager objSettingsManager = new SettingsManager();
                    ContractStatusEntity objContractStatus = objSettingsManager.GetContractStatusDetails(id);
                    // The entity is first serialized to a JSON string, and that string is placed
                    // in ID. The reply is therefore JSON inside JSON, and the client must parse ID
                    // a second time. ViewMilestoneDetails instead puts the object itself in ID.
                    return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Contract status loaded successfully.", ID = new JavaScriptSerializer().Serialize(objContractStatus) }, JsonRequestBehavior.AllowGet);
                }

                // Unlike the color lookup, a blank id here produces an Error reply.
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = "Not a valid Contract Status Id." }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Delete Contract Status from DB
        /// </summary>
        /// <returns></returns>
        public JsonResult DeleteContractStatus()
        {
            SettingsManager objSettingsManager = new SettingsManager();
            try
            {
                string progresRecord = "";
                string id = Request.Form["id"];
                if (!string.IsNullOrWhiteSpace(id))
                {
                    // The manager's returned text goes back as ErrorMessage under a success
                    // status. A blank id means no delete and an empty message.
                    progresRecord = objSettingsManager.DeleteContractStatus(id);
                }
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = progresRecord }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // The exception is rethrown with its stack intact, so no JSON reply is produced.
                // It propagates to MVC, where the class's HandleError attribute can render the
                // Error view when custom errors are enabled.
                throw;
            }
        }
        /// <summary>
        /// Iniitalizes view for MasterData
        /// </summary>
        /// <returns>View</returns>
        public ActionResult MasterData()
        {
            // Holding any one of the five listed roles grants access. A user with none of them is
            // redirected to the UnauthorizedAccess action of the Error controller.
            if (User.IsInRole("Admin") || User.IsInRole("User") || User.IsInRole("UserCreator") || User.IsInRole("ProjectMember") || User.IsInRole("Approvers"))
            {
                return View();
            }
            else
            {
                return RedirectToAction("UnauthorizedAccess", "Error");
            }
        }

        /// <summary>
        /// Iniitalizes view for Settings
        /// </summary>
        /// <returns>View</returns>
        public ActionResult Settings()
        {
            // This is the same five-role check as MasterData, so a change to the allowed roles has
            // to be made in both places.
            if (User.IsInRole("Admin") || User.IsInRole("User") || User.IsInRole("UserCreator") || User.IsInRole("ProjectMember") || User.IsInRole("Approvers"))
            {
                // The view's model is this fixed list of three section names, in this order.
                return View(new List<string> {
                    "Contract",
                    "Request",
                    "Legal Entity"
                });
            }
            else
            {
                return RedirectToAction("UnauthorizedAccess", "Error");
            }
        }

        /// <summary>
        /// Get the data to populate in the graviate
        /// </summary>
        /// <returns></returns>
        public JsonResult ViewContractStatusMasterData()
        {
            try
            {
                SettingsManager objSettingsManager = new SettingsManager();
                // The status rows go in ID with an empty message; the grid reads its data from
                // that property.
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "", ID = objSettingsManager.GetContractStatusMasterData() }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Load Project setup grid with data
        /// </summary>
        /// <returns></returns>
        public JsonResult ViewProjectMasterData()
        {
            try
            {
                SettingsManager objSettingsManager = new SettingsManager();
                // The project rows are wrapped the same way: data in ID and an empty ErrorMessage.
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "", ID = objSettingsManager.GetProjectMasterData() }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Save the data, if the id is null insert else update
        /// </summary>
        /// <returns>JSON</returns>
        public JsonResult SaveContractStatusMasterData()
        {
            try
            {
                SettingsManager objSettingsManager = new SettingsManager();

                // One entity instance is filled for whichever branch runs and is then handed to
                // the matching manager call.
                ContractStatusEntity objContractStatusEntity = new ContractStatusEntity();

                // Request.Params merges the query string, form, cookies and server variables, so
                // Id may come from any of them. A non-empty value selects the update path;
                // otherwise a new status is inserted.
                if (!String.IsNullOrEmpty(Request.Params["Id"]))
                {
                    // A non-numeric Id throws here, and the catch returns the exception message as
                    // an Error reply.
                    objContractStatusEntity.Id = Convert.ToInt32(Request.Params["Id"]);

                    objContractStatusEntity.Status = Request.Params["Status"];

                    // Only the exact string "Yes" sets ToSign. "yes", "true" or a missing value
                    // all give false.
                    if (Request.Params["ToSign"] == "Yes")
                    {
                        objContractStatusEntity.ToSign = true;
                    }
                    else
                        objContractStatusEntity.ToSign = false;

                    // The signed-in user's name is stamped on the record on both the update and
                    // insert paths.
                    objContractStatusEntity.UpdatedBy = HttpContext.User.Identity.Name;

                    // Convert.ToInt32 turns a missing DisplayOrder into 0 but throws on an empty
                    // string. For example, DisplayOrder posted with no value ends in an Error
                    // reply.
                    objContractStatusEntity.DisplayOrder = Convert.ToInt32(Request.Params["DisplayOrder"]);

                    objContractStatusEntity.Color = Request.Params["Color"];

                    objContractStatusEntity.SubStatus = Request.Params["SubStatus"];


                    bool isUpdated = objSettingsManager.UpdateContractMasterStatus(objContractStatusEntity);
                    return Json(new SimpleJSONResponse { Response = "Success", ErrorMessage = "Updated sucessfully" }, JsonRequestBehavior.AllowGet);

                }
                else
                {
                    // The insert path sets the same fields as the update path, apart from Id.
                    objContractStatusEntity.Status = Request.Params["Status"];

                    if (Request.Params["ToSign"] == "Yes")
                        objContractStatusEntity.ToSign = true;
                    else
                        objContractStatusEntity.ToSign = false;

                    objContractStatusEntity.UpdatedBy = HttpContext.User.Identity.Name;

                    objContractStatusEntity.DisplayOrder = Convert.ToInt32(Request.Params["DisplayOrder"]);

                    objContractStatusEntity.Color = Request.Params["Color"];

                    objContractStatusEntity.SubStatus = Request.Params["SubStatus"];


                    // The manager returns the new status id. A value of 0 or below is treated as a
                    // rejected insert, and the client is told to fill in the mandatory fields.
                    int stausId = objSettingsManager.AddContractMasterStatus(objContractStatusEntity);
                    if (stausId > 0)
                    {
                        return Json(new SimpleJSONResponse { Response = "Success", ErrorMessage = "Inserted successfully" }, JsonRequestBehavior.AllowGet);
                    }
                    else
                        return Json(new SimpleJSONResponse { Response = "Failed", ErrorMessage = "Unable to process your request. Be sure to enter all mandatory fields in order to add a new contract status." }, JsonRequestBehavior.AllowGet);

                }

            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Load Default Milestone grid with data
        /// </summary>
        /// <returns></returns>
        public JsonResult ViewDefaultMilestoneMasterData()
        {
            try
            {
                SettingsManager objSettingsManager = new SettingsManager();
                // The default milestone grid rows are returned in ID.
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "", ID = objSettingsManager.GetDefaultMilestoneMasterData() }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Get project Milestone value by projectID
        /// </summary>
        /// <returns>task milestone List</returns>
        public JsonResult ViewProjectMilestoneMasterDataById()
        {
            try
            {
                SettingsManager objSettingsManager = new SettingsManager();
                // A missing ProjectId stays null, and Convert.ToInt32 maps null to 0, so project 0
                // is queried. An empty string instead throws and yields an Error reply.
                string projectId = Convert.ToString(Request.Form["ProjectId"]);
                var data = objSettingsManager.GetProjectMilestoneMasterDataById(Convert.ToInt32(projectId));
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "", ID = data }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// To Insert and Update Defult Milestone insert
        /// </summary>
        /// <returns></returns>
        public JsonResult SaveDefaultMilestoneMasterData()
        {
            SettingsManager objSettingsManager = new SettingsManager();
            try
            {
                // As with contract statuses, one entity is filled and passed to either the update
                // or the add call.
                DefaultMilestoneEntity entity = new DefaultMilestoneEntity();
                // Id is read from the form. A non-blank value updates that milestone; a blank one
                // inserts a new milestone.
                string id = Request.Form["Id"];

                if (!string.IsNullOrWhiteSpace(id))
                {
                    // A non-numeric Id throws, and the catch answers with the exception message.
                    entity.Id = Convert.ToInt32(id);

                    entity.Code = Request.Form["Code"];

                    entity.Name = Request.Form["Name"];

                    entity.Description = Request.Form["Description"];

                    entity.DisplayOrder = Convert.ToInt32(Request.Form["DisplayOrder"]);

                    // Convert.ToBoolean accepts "true" or "false" in any case and treats a missing
                    // field as false. A checkbox value such as "on" throws and becomes an Error
                    // reply.
                    entity.IsActive = Convert.ToBoolean(Request.Form["IsActive"]);

                    bool isUpdated = objSettingsManager.UpdateDefaultMilestoneDetail(entity);
                    return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Updated sucessfully" }, JsonRequestBehavior.AllowGet);

                }
                else
                {
                    entity.Code = Request.Form["Code"];

                    entity.Name = Request.Form["Name"];

                    entity.Description = Request.Form["Description"];

                    entity.DisplayOrder = Convert.ToInt32(Request.Form["DisplayOrder"]);

                    entity.IsActive = Convert.ToBoolean(Request.Form["IsActive"]);

                    // A false result is reported with Response set to "Response", not "Failed" or
                    // "Error", and the message points at a duplicate or empty code or name.
                    if (objSettingsManager.AddDefaultMilestoneDetail(entity))
                    {
                        return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Inserted successfully" }, JsonRequestBehavior.AllowGet);
                    }
                    else
                        return Json(new SimpleJSONResponse { Response = "Response", ErrorMessage = "Unable to add. Please check if the code and name entered are unique and non-empty." }, JsonRequestBehavior.AllowGet);

                }
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Get Project details by ID
        /// </summary>
        /// <returns>Project data</returns>
        public JsonResult ViewProjectDetails()
        {
            try
            {
                // The project id is passed to the manager as text once it passes the blank check.
                string id = Request.Form["ProjectId"];

                if (!string.IsNullOrWhiteSpace(id))
                {
                    SettingsManager objSettingsManager = new SettingsManager();
                    ProjectEntity project = objSettingsManager.GetProjectDetails(id);
                    // As with contract status details, the project is serialized to a string
                    // before it goes in ID, so the client must parse ID again.
                    return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Project loaded successfully.", ID = new JavaScriptSerializer().Serialize(project) }, JsonRequestBehavior.AllowGet);
                }

                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = "Not a valid project Id." }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Get Project details by ID
        /// </summary>
        /// <returns>Project data</returns>
        public JsonResult ViewMilestoneDetails()
        {
            try
            {
                // This action reads the generic id field. The milestone lookup result is typed as
                // ProjectEntity.
                string id = Request.Form["id"];

                if (!string.IsNullOrWhiteSpace(id))
                {
                    SettingsManager objSettingsManager = new SettingsManager();
                    ProjectEntity project = objSettingsManager.GetMilestoneDetails(id);
                    // The entity object itself goes in ID, so the client gets structured JSON
                    // without a second parse.
                    return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Milestone loaded successfully.", ID = project }, JsonRequestBehavior.AllowGet);
                }

                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = "Not a valid milestone ID" }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// To Insert and Update Project details

        /// </summary>
        /// <returns></returns>
        public JsonResult SaveProjectDetails()
        {
            SettingsManager objSettingsManager = new SettingsManager();
            try
            {
                // A single entity serves both branches; only the update branch assigns Id.
                ProjectEntity entity = new ProjectEntity();
                // A non-blank Id selects update; otherwise the posted fields create a new project
                // row.
                if (!string.IsNullOrWhiteSpace(Request.Form["Id"]))
                {
                    entity.Id = Convert.ToInt32(Request.Form["Id"]);
                    // Convert.ToDateTime parses with the server's current culture, so the day and
                    // month order of the posted text must match it. A missing OverDue becomes
                    // DateTime.MinValue; an empty one throws.
                    entity.OverDue = Convert.ToDateTime(Request.Form["OverDue"]);
                    entity.Progress = Convert.ToInt32(Request.Form["Progress"]);
                    entity.Description = Request.Form["Description"];
                    entity.MilestoneId = Convert.ToInt32(Request.Form["MilestoneId"]);
                    // On update an empty CaseId throws, while the insert path below substitutes 0
                    // for a blank value.
                    entity.CaseId = Convert.ToInt32(Request.Form["CaseId"]);
                    // A null or empty actual date is stored as DateTime.MinValue instead of
                    // failing. Any other text is parsed and throws if it is not a date.
                    entity.ActualEndDate = (Request.Form["ActualEndDate"] == null || Request.Form["ActualEndDate"] == "") ? DateTime.MinValue : Convert.ToDateTime(Request.Form["ActualEndDate"]);
                    entity.ActualStartDate = (Request.Form["ActualStartDate"] == null || Request.Form["ActualStartDate"] == "") ? DateTime.MinValue : Convert.ToDateTime(Request.Form["ActualStartDate"]);

                    // The manager's boolean decides the reply, and a false result is reported with
                    // Response "Response".
                    if (objSettingsManager.UpdateProjectDetail(entity))
                        return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Updated sucessfully" }, JsonRequestBehavior.AllowGet);
                    else
                        return Json(new SimpleJSONResponse { Response = "Response", ErrorMessage = "Error in updating record" }, JsonRequestBehavior.AllowGet);
                }
                else
                {

                    // The insert path mirrors the update path, except that Id is left unset and
                    // CaseId gets a default.
                    entity.OverDue = Convert.ToDateTime(Request.Form["OverDue"]);
                    entity.Progress = Convert.ToInt32(Request.Form["Progress"]);
                    entity.Description = Request.Form["Description"];
                    entity.MilestoneId = Convert.ToInt32(Request.Form["MilestoneId"]);
                    entity.ActualEndDate = (Request.Form["ActualEndDate"] == null || Request.Form["ActualEndDate"] == "") ? DateTime.MinValue : Convert.ToDateTime(Request.Form["ActualEndDate"]);
                    entity.ActualStartDate = (Request.Form["ActualStartDate"] == null || Request.Form["ActualStartDate"] == "") ? DateTime.MinValue : Convert.ToDateTime(Request.Form["ActualStartDate"]);
                    // Example: a CaseId posted as "" or " " is replaced by "0" and becomes 0,
                    // while "12" becomes 12.
                    entity.CaseId = Convert.ToInt32(!string.IsNullOrWhiteSpace(Request.Form["CaseId"]) ? Request.Form["CaseId"] : "0");

                    if (objSettingsManager.AddProjectDetail(entity))
                    {
                        return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Inserted successfully" }, JsonRequestBehavior.AllowGet);
                    }
                    else
                        return Json(new SimpleJSONResponse { Response = "Response", ErrorMessage = "Error in inserting record" }, JsonRequestBehavior.AllowGet);

                }
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Checks if there is a submit condition linked to a form or not. If there is, delete the status
        /// </summary>
        /// <param name="ContractStatusId">Contract Status Id</param>
        /// <returns></returns>
        public string CheckSubmitCondition(int ContractStatusId)
        {
            // Decides whether a contract status can be deleted. An empty return means no link was
            // found; any other return is the reason to show the user.
            SettingsManager objSettingsManager = new SettingsManager();

            // The status is mapped to the id of its submit form, and that id drives both checks
            // below.
            int formId = objSettingsManager.GetSubmitFormId(ContractStatusId);

            ProjectSetupManager formManager = new ProjectSetupManager();

            // All submit conditions on that form are loaded; a non-empty list blocks deletion.
            List<StatusFormEntity> formEntity = formManager.GetSubmitCondition(0, formId);

            // The form's instance guid is needed to search for contracts that use the form.
            var formGuid = objSettingsManager.GetFormGuid(formId);

            // Starts empty, so a form without an instance guid counts as unused by contracts.
            string contractIds = "";

            // Contracts are searched only when the form has an instance guid.
            if (!object.Equals(formGuid.InstanceGuid, null))
            {
                ContractManagerPrivate cmanager = new ContractManager.ContractManagerPrivate();
                contractIds = cmanager.GetContractIdUsingProjectForm(formGuid.InstanceGuid);
            }

            // Submit conditions are checked before contract use, so when both apply only the
            // submit-condition message is returned.
            if (formEntity.Count > 0)
            {
                return "Cannot delete the status as it is linked with a submit condition";
            }
            else if (!string.IsNullOrWhiteSpace(contractIds))
            {
                // The contract text is appended after "in " exactly as the manager returned it.
                return "Cannot delete the status as it is linked with a form in " + contractIds;
            }
            else
            {
                // An empty string signals that nothing links to the status.
                return "";
            }
        }
        /// <summary>
        /// Load Contract_fields grid with data
        /// </summary>
        /// <returns></returns>
        public JsonResult ViewContractFieldMasterData()
        {
            try
            {
                SettingsManager objSettingsManager = new SettingsManager();

                // The sort column and order are passed through as posted and may be null.
                string sortColumn = Request.Form["sortColumn"];
                string sortOrder = Request.Form["sortOrder"];

                int recordOffset = 0;
                int pageSize = 0;
                string searchText = "";

                // int.TryParse sets its out value to 0 when parsing fails, so a missing or
                // non-numeric offset or page size becomes 0 instead of an error.
                int.TryParse(Request.Form["recordOffset"], out recordOffset);
                int.TryParse(Request.Form["pageSize"], out pageSize);

                searchText = Convert.ToString(Request.Form["searchText"]);
                // A single manager call applies the sorting, paging and search text, and its
                // result goes in ID.
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "", ID = objSettingsManager.GetContractFieldMasterData(sortColumn, sortOrder, recordOffset, pageSize, searchText) }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// To Insert and Update Contract Field value

        /// </summary>
        /// <returns></returns>
        public JsonResult SaveContractFieldDetail()
        {
            SettingsManager objSettingsManager = new SettingsManager();
            string SearchTextPage = "";
            try
            {
                ContractFieldsEntity entity = new ContractFieldsEntity();
                // SearchTextPage comes from the form and is echoed back unchanged in StatusMessage
                // on every reply except the exception one.
                SearchTextPage = Request.Form["SearchTextPage"];
                // Id is read through Request.Params, while SearchTextPage uses Request.Form. A
                // non-blank Id updates the field; a blank one inserts.
                string id = Request.Params["Id"];
                if (!string.IsNullOrWhiteSpace(id))
                {
                    // A non-numeric Id throws and becomes an Error reply carrying the exception
                    // text.
                    entity.Id = Convert.ToInt32(id);

                    entity.CustomTitle = Request.Params["CustomTitle"];

                    entity.CustomLookups = Request.Params["CustomLookups"];

                    // Both paths stamp the signed-in user before saving.
                    entity.UpdatedBy = HttpContext.User.Identity.Name;

                    entity.Title = Request.Params["Title"];
                    // A false result from update or insert is reported with Response "Response".
                    if (objSettingsManager.UpdateContractField(entity))
                        return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Updated sucessfully", StatusMessage = SearchTextPage }, JsonRequestBehavior.AllowGet);
                    else
                        return Json(new SimpleJSONResponse { Response = "Response", ErrorMessage = "Error in updating record", StatusMessage = SearchTextPage }, JsonRequestBehavior.AllowGet);

                }
                else
                {


                    // The insert path sets the same fields as the update path, apart from Id.
                    entity.CustomTitle = Request.Params["CustomTitle"];

                    entity.CustomLookups = Request.Params["CustomLookups"];

                    entity.UpdatedBy = HttpContext.User.Identity.Name;

                    entity.Title = Request.Params["Title"];
                    if (objSettingsManager.AddContractField(entity))
                    {
                        return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Inserted successfully", StatusMessage = SearchTextPage }, JsonRequestBehavior.AllowGet);
                    }
                    else
                        return Json(new SimpleJSONResponse { Response = "Response", ErrorMessage = "Error in inserting record", StatusMessage = SearchTextPage }, JsonRequestBehavior.AllowGet);

                }
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Delete Contract Field value from DB
        /// </summary>
        /// <returns></returns>
        public JsonResult DeleteContractFieldDetail()
        {
            SettingsManager objSettingsManager = new SettingsManager();
            string SearchTextPage = "";
            try
            {
                string progresRecord = "";
                string id = Request.Form["id"];
                SearchTextPage = Request.Form["SearchTextPage"];
                if (!string.IsNullOrWhiteSpace(id))
                {
                    // The id stays as text. Nothing is deleted for a blank id, yet the reply is
                    // still success.
                    progresRecord = objSettingsManager.DeleteContractField(id);
                }
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = progresRecord, StatusMessage = SearchTextPage }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                // The exception is rethrown as in DeleteContractStatus, so failures leave as an
                // unhandled exception rather than as JSON.
                throw;
            }
        }
        /// <summary>
        /// Loads Mapping Data into the Gravitate.
        /// </summary>
        /// <returns>JSON Response</returns>
        public JsonResult ViewMappingData()
        {
            try
            {
                // Mapping data comes through ContractTypeManager rather than SettingsManager.
                ContractTypeManager objContractTypeManager = new ContractTypeManager();

                // A single mapping object supplies the right-hand column. If it were null, the
                // first property read would throw and the catch would return Error.
                var mappingTwoData = objContractTypeManager.getMappingInformation();

                // Eleven fixed rows pair a display label with the mapped field name. Blank names
                // become "" and others are trimmed, so "  Region " shows as "Region". The rows are
                // ordered alphabetically by label, not in the order SaveMappingtoDB reads the
                // form.
                List<MappingTable> tableData = new List<MappingTable> { new MappingTable {
                        ColumnOne = "Actual End Date",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.ActualEndDate) ? mappingTwoData.ActualEndDate.Trim() : ""
                    },
                    new MappingTable {
                        ColumnOne = "Actual Start Date",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.ActualStartDate) ? mappingTwoData.ActualStartDate.Trim() : ""
                    },
                    new MappingTable {
                        ColumnOne = "Effective Date",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.EffectiveDate) ? mappingTwoData.EffectiveDate.Trim() : ""
                    },
                    new MappingTable {
                        ColumnOne = "Effective End Date",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.EffectiveEndDate) ? mappingTwoData.EffectiveEndDate.Trim() : ""
                    },
                    new MappingTable {
                        ColumnOne = "Effective Start Date",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.EffectiveStartDate) ? mappingTwoData.EffectiveStartDate.Trim() : ""
                    },
                    new MappingTable {
                        ColumnOne = "Expiration Date",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.ExpirationDate) ? mappingTwoData.ExpirationDate.Trim() : ""
                    },
                    new MappingTable {
                        ColumnOne = "Market",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.Market) ? mappingTwoData.Market.Trim() : ""
                    },
                    new MappingTable {
                        ColumnOne = "Region",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.Region) ? mappingTwoData.Region.Trim() : ""
                    },
                    new MappingTable {
                        ColumnOne = "Request Type",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.RequestType) ? mappingTwoData.RequestType.Trim() : ""
                    },
                    new MappingTable {
                        ColumnOne = "Sub Market",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.SubMarket) ? mappingTwoData.SubMarket.Trim() : ""
                    },
                    new MappingTable {
                        ColumnOne = "Sub Region",
                        ColumnTwo = !string.IsNullOrWhiteSpace(mappingTwoData.SubRegion) ? mappingTwoData.SubRegion.Trim() : ""
                    },
                };

                // The eleven rows are returned in ID.
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "", ID = tableData }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Helper function to compare mapping fields.
        /// </summary>
        /// <param name="entity">List of Lookup Type entity</param>
        /// <param name="OldFieldName">Old field name</param>
        /// <param name="FieldName">New Field Name</param>
        /// <returns></returns>
        public bool CheckMappingFields(List<LookupTypeEntity> entity, string OldFieldName, string FieldName)
        {
            // The lookup data is parsed as XML, and only the first entity is used, so an empty
            // list throws ArgumentOutOfRangeException.
            XElement xEle = XElement.Parse(entity[0].LookupTypeJson);
            // Single() requires exactly one child whose LookupType is "mapping" after trimming and
            // lowercasing, and throws otherwise. Within that child, SingleOrDefault finds the
            // entry whose CustomLookupsValue matches OldFieldName, ignoring case and outer spaces.
            // It returns null when nothing matches and throws when two entries do. For example, "
            // region " matches "Region".
            var mappingField = xEle.Elements().Where(x =>
            (x.Element("LookupType").Value).Trim().ToLower() == "mapping")
            .Single().Elements().Where(x =>
            x.Element("CustomLookupsValue") != null && x.Element("CustomLookupsValue").Value.Trim().ToLower() == OldFieldName.Trim().ToLower()).SingleOrDefault();
            IEnumerable<XElement> res = null;

            if (mappingField == null)
            {
                res = xEle.Elements().Where(x =>
                (x.Element("LookupType").Value).Trim().ToLower() == "mapping")
                .Single().Elements().Where(x =>
                x.Element("CustomLookupsValue").Value.Trim().ToLower() == FieldName.Trim().ToLower());


                // newXele refers to the same element as xEle, so adding to collection changes the
                // parsed tree in place.
                XElement newXele = xEle;
                XElement collection = newXele.Elements().Where(x =>
                (x.Element("LookupType").Value).Trim().ToLower() == "mapping").Single();
                // When no entry matches, a MappingFields element holding OldFieldName is appended
                // to the mapping section.
                mappingField = new XElement("MappingFields");
                mappingField.Add(new XElement("CustomLookupsValue", OldFieldName));
                collection.Add(mappingField);
                // The modified XML is written back to the first entity, which is how the caller
                // sees the new entry.
                entity[0].LookupTypeJson = newXele.ToString();
            }
            else
            {
                res = xEle.Elements().Where(x =>
                (x.Element("LookupType").Value).Trim().ToLower() == "mapping")
                .Single().Elements().Where(x =>
                x.Element("CustomLookupsValue").Value.Trim().ToLower() == FieldName.Trim().ToLower());
                // An existing entry is rewritten to the exact text of OldFieldName, so " region "
                // becomes "Region".
                mappingField.Element("CustomLookupsValue").Value = OldFieldName;
            }

            // The result is always true; problems surface only as exceptions.
            return true;
        }
        /// <summary>
        /// Save Mapping Table to Lookup Type and Contract Field table.
        /// </summary>
        /// <returns>JSON Reponse</returns>
        public JsonResult SaveMappingtoDB()
        {
            try
            {
                // Both the lookup XML and the contract field rows are written through this one
                // manager.
                ContractTypeManager objContractTypeManager = new ContractTypeManager();

                // The mapping lookup entity is loaded once. The four checks below edit its first
                // element before a single save.
                List<LookupTypeEntity> lookupTypeEntity = objContractTypeManager.FetchMappingValues();

                //Validation for Mapping Fields.
                bool checkMappingFields = CheckMappingFields(lookupTypeEntity, "Region", Request.Form["Region"]);

                // Each call makes sure the mapping XML holds an entry for the given label. Labels
                // keep their space, as in "Sub Market", while the matching form keys have none.
                checkMappingFields = CheckMappingFields(lookupTypeEntity, "Market", Request.Form["Market"]);

                checkMappingFields = CheckMappingFields(lookupTypeEntity, "Sub Market", Request.Form["SubMarket"]);

                checkMappingFields = CheckMappingFields(lookupTypeEntity, "Sub Region", Request.Form["SubRegion"]);

                lookupTypeEntity[0].UpdatedBy = System.Web.HttpContext.Current.User.Identity.Name;

                // The lookup entity is saved before any contract field is touched. If that save
                // reports false, the action stops and nothing below runs.
                bool mappingValuesCheck = objContractTypeManager.UpdateMappingFieldValues(lookupTypeEntity[0]);

                if (!mappingValuesCheck)
                {
                    return Json(new SimpleJSONResponse() { Response = "Failed", ErrorMessage = "Error in Updating Contract Field Values" }, JsonRequestBehavior.AllowGet);
                }


                // The eleven posted field names are gathered here. Blank ones are dropped next, so
                // the manager only sees the fields the user filled in.
                string[] values = new string[] { Request.Form["EffectiveDate"],
                Request.Form["EffectiveStartDate"],
                Request.Form["EffectiveEndDate"],
                Request.Form["ExpirationDate"],
                Request.Form["ActualStartDate"],
                Request.Form["ActualEndDate"],
                Request.Form["Market"],
                Request.Form["Region"],
                Request.Form["SubMarket"],
                Request.Form["SubRegion"],
                Request.Form["RequestType"]};

                var removeEmptyChild = new string[values.Length];

                // Example: if only EffectiveDate and Region are filled, removeEmptyChild holds
                // just those two names.
                removeEmptyChild = values.Where(str => !String.IsNullOrWhiteSpace(str)).ToArray();

                ContractFieldsEntity contractFieldsEntity = new ContractFieldsEntity();

                // The manager returns the contract field entities for the chosen names.
                IEnumerable<ContractFieldsEntity> contractEntity = objContractTypeManager.getMappingValues(removeEmptyChild);

                // The counter starts at 1, so the first numbered title is APM1.
                var AddIncrementalIndex = 1;

                // Select is deferred. CustomTitle is set and the counter advanced only while the
                // foreach below enumerates, giving APM1, APM2 and so on in the manager's order.
                // Enumerating contractEntity a second time would keep counting from the last
                // number.
                contractEntity = contractEntity.Select(field =>
                {
                    field.CustomTitle = "APM" + AddIncrementalIndex;
                AddIncrementalIndex = AddIncrementalIndex + 1;
                    return field;
                });

                // A second manager call with the same names decides the branch. No results means
                // every field is added; any result means every field goes through update.
                var CheckExistOrUpdate = objContractTypeManager.GetMappingValues(removeEmptyChild);

                if (CheckExistOrUpdate.Count() <= 0)
                {
                    foreach (ContractFieldsEntity con in contractEntity)
                    {
                        // An entity without a Title is skipped but has already used up an APM
                        // number. With three entities where the second has no Title, the saved
                        // ones get APM1 and APM3.
                        if (!string.IsNullOrWhiteSpace(con.Title))
                        {
                            // A fresh entity copies only Title, CustomTitle and CustomLookups,
                            // clears IntTitle and stamps the current user. No other field of the
                            // fetched entity is passed on.
                            contractFieldsEntity = new ContractFieldsEntity()
                            {
                                Title = con.Title,
                                CustomTitle = con.CustomTitle,
                                CustomLookups = con.CustomLookups,
                                IntTitle = "",
                                UpdatedBy = System.Web.HttpContext.Current.User.Identity.Name,
                            };

                            objContractTypeManager.addMappingValues(contractFieldsEntity);
                        }
                    }
                }
                else
                {
                    foreach (ContractFieldsEntity con in contractEntity)
                    {
                        if (!string.IsNullOrWhiteSpace(con.Title))
                        {
                            contractFieldsEntity = new ContractFieldsEntity()
                            {
                                Title = con.Title,
                                CustomTitle = con.CustomTitle,
                                CustomLookups = con.CustomLookups,
                                IntTitle = "",
                                UpdatedBy = System.Web.HttpContext.Current.User.Identity.Name,
                            };

                            objContractTypeManager.updateMappingValues(contractFieldsEntity);
                        }
                    }
                }

                // Success is reported once the chosen loop finishes.
                return Json(new SimpleJSONResponse() { Response = "Success", ErrorMessage = "Mapping Updated Successfully" }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse() { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Load Contract_fields grid with data
        /// </summary>
        /// <returns></returns>
        public JsonResult ViewLookupTypeMasterData()
        {
            try
            {
                SettingsManager objSettingsManager = new SettingsManager();

                string sortColumn = Request.Form["sortColumn"];
                string sortOrder = Request.Form["sortOrder"];

                int recordOffset = 0;
                int pageSize = 0;
                string searchText = "";

                // Sorting, paging and search are handled as in ViewContractFieldMasterData, here
                // for the lookup type grid. Failed integer parses give 0.
                int.TryParse(Request.Form["recordOffset"], out recordOffset);
                int.TryParse(Request.Form["pageSize"], out pageSize);

                searchText = Convert.ToString(Request.Form["searchText"]);
                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "", ID = objSettingsManager.GetLookupTypeMasterData(sortColumn, sortOrder, recordOffset, pageSize, searchText) }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// To Insert and Update Lookuptype value

        /// </summary>
        /// <returns></returns>
        public JsonResult SaveLookupDetail()
        {
            SettingsManager objSettingsManager = new SettingsManager();
            List<LookupTypeEntity> objLookupProp = new List<LookupTypeEntity>();
            string EditCheck = "", searchTextPage = "";
            try
            {
                ContractFieldsEntity entity = new ContractFieldsEntity();
                searchTextPage = Request.Form["SearchTextPage"];
                // Id comes from Request.Params and selects update or insert. The old and new
                // lookup names also come from Params.
                string id = Request.Params["Id"];

                // LookUpTypeOldValue holds the name before editing and LookUpType the posted name;
                // comparing the two detects a rename.
                string OldLookupField = "", NewLookupField = "";

                OldLookupField = Request.Params["LookUpTypeOldValue"];
                NewLookupField = Request.Params["LookUpType"];

                if (!string.IsNullOrWhiteSpace(id))
                {
                    // A non-numeric Id throws and becomes an Error reply.
                    entity.Id = Convert.ToInt32(id);

                    entity.CustomTitle = Request.Params["CustomTitle"];

                    entity.CustomLookups = Request.Params["CustomLookups"];

                    EditCheck = Request.Params["EditCheck"];

                    entity.UpdatedBy = HttpContext.User.Identity.Name;

                    entity.Title = Request.Params["Title"];

                    // A rename is detected only when EditCheck is exactly "Edit" and the names
                    // differ under ordinal comparison. A change of case alone, such as "region" to
                    // "Region", therefore counts as a rename.
                    if (Request.Params["EditCheck"] == "Edit" && OldLookupField != NewLookupField)
                    {
                        // Loads the contract-field entries that refer to the old lookup name, so
                        // they can be renamed first.
                        objLookupProp = objSettingsManager.GetContractFieldsMasterData(OldLookupField);

                        // The record is updated only after the referring names have been renamed.
                        // If no entry refers to the old name, or the rename fails, the action
                        // answers "Error in updating record" and leaves the record unchanged.
                        if (objLookupProp.Count > 0 && objSettingsManager.UpdateCustomLookupNames(objLookupProp, NewLookupField))
                        {
                            if (objSettingsManager.UpdateContractField(entity))
                                return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Updated sucessfully", StatusMessage = searchTextPage }, JsonRequestBehavior.AllowGet);
                            else
                                return Json(new SimpleJSONResponse { Response = "Response", ErrorMessage = "Error in updating record", StatusMessage = searchTextPage }, JsonRequestBehavior.AllowGet);
                        }
                        else
                            return Json(new SimpleJSONResponse { Response = "Response", ErrorMessage = "Error in updating record", StatusMessage = searchTextPage }, JsonRequestBehavior.AllowGet);

                    }
                    else
                    {
                        // Without a rename, only the record itself is updated.
                        if (objSettingsManager.UpdateContractField(entity))
                            return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Updated sucessfully", StatusMessage = searchTextPage }, JsonRequestBehavior.AllowGet);
                        else
                            return Json(new SimpleJSONResponse { Response = "Response", ErrorMessage = "Error in updating record", StatusMessage = searchTextPage }, JsonRequestBehavior.AllowGet);
                    }




                }
                else
                {


                    // The insert path stores the lookup through AddContractField, the same call
                    // the contract field grid uses.
                    entity.CustomTitle = Request.Params["CustomTitle"];

                    entity.CustomLookups = Request.Params["CustomLookups"];

                    entity.UpdatedBy = HttpContext.User.Identity.Name;

                    entity.Title = Request.Params["Title"];

                    EditCheck = Request.Params["EditCheck"];
                    if (objSettingsManager.AddContractField(entity))
                    {
                        return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = "Inserted successfully", StatusMessage = searchTextPage }, JsonRequestBehavior.AllowGet);
                    }
                    else
                        return Json(new SimpleJSONResponse { Response = "Response", ErrorMessage = "Error in inserting record", StatusMessage = searchTextPage }, JsonRequestBehavior.AllowGet);

                }
            }
            catch (Exception ex)
            {
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        /// <summary>
        /// Delete Contract Field value from DB
        /// </summary>
        /// <returns></returns>
        public JsonResult DeleteLookupTypeDetail()
        {
            SettingsManager objSettingsManager = new SettingsManager();
            List<LookupTypeEntity> objLookup = new List<LookupTypeEntity>();
            string searchTextPage = "";
            List<LookupTypeEntity> objLookupProp = new List<LookupTypeEntity>();
            try
            {
                // progresRecord stays empty when no delete runs, so the reply then carries an
                // empty message.
                string progresRecord = "";
                string id = Request.Form["id"];
                string AssociateCondition = "";
                string DeleteValue = "";
                searchTextPage = Request.Form["SearchTextPage"];
                DeleteValue = Request.Form["DeleteValue"];

                // The usage check runs only when both id and DeleteValue are posted. With a blank
                // DeleteValue and a non-blank id, the check is skipped and the delete below still
                // runs.
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(DeleteValue))
                {
                    // Convert.ToInt32 throws for a non-numeric id, and objLookup[0] throws when no
                    // lookup has that id; both end in an Error reply.
                    objLookup = objSettingsManager.GetLookupTypeValue(Convert.ToInt32(id));

                    // DeleteValue picks where usage is looked up: TaskOwner searches project task
                    // owners, Workflow searches workflow names, and any other value searches
                    // contract fields.
                    if (DeleteValue != "TaskOwner" && DeleteValue != "Workflow")
                    {
                        objLookupProp = objSettingsManager.GetContractFieldsMasterData(objLookup[0].Name);
                    }
                    else if (DeleteValue == "TaskOwner")
                    {
                        objLookupProp = objSettingsManager.GetProjectTaskOwner(objLookup[0].Name);
                    }
                    else if (DeleteValue == "Workflow")
                    {
                        objLookupProp = objSettingsManager.GetWorkflowName(objLookup[0].Name);
                    }

                    // A non-empty result describes where the name is still used and blocks the
                    // deletion.
                    AssociateCondition = objSettingsManager.CheckAssociateLookupTypeCondition(objLookup[0].Name, objLookupProp, DeleteValue);
                }

                if (!string.IsNullOrWhiteSpace(AssociateCondition))
                {
                    // A blocked delete still returns Response "success", so the client must tell
                    // it apart from a real delete by the message text.
                    return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = AssociateCondition, StatusMessage = searchTextPage }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        // The row is removed through DeleteContractField, the same call used for
                        // contract fields.
                        progresRecord = objSettingsManager.DeleteContractField(id);
                    }

                    return Json(new SimpleJSONResponse { Response = "success", ErrorMessage = progresRecord, StatusMessage = searchTextPage }, JsonRequestBehavior.AllowGet);
                }

            }
            catch (Exception ex)
            {
                // Unlike DeleteContractFieldDetail, failures here come back as an Error reply with
                // the exception text instead of propagating.
                return Json(new SimpleJSONResponse { Response = "Error", ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }
    }
}
