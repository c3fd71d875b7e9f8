/*
 * Serves the settings screens for request types, projects, project tasks and custom lookup values.
 * Each action reads the tenant key from Session["AccountID"] and passes it to a manager or storage
 * handler created for that one call. Request-type actions read and rewrite field metadata and swap
 * the order numbers of two field groups. Project saves write the project, then put follow-up work
 * on the "relationaldata" queue so that linked contracts pick up the project name or manager.
 * Every action checks the session first, and on failure it logs the exception and answers with the
 * exception message or an empty view instead of rethrowing.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.UtilityManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.ProjectManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.WorkflowManager;
using Cyvivik.eContracts365.StorageHandler;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {        

        #region Request Settings

        /// <summary>
        /// Returns as JSON the metadata entry for one field of a request type. The field is matched
        /// by exact, case-sensitive FieldName from the list the request manager holds for this
        /// account and request type.
        /// </summary>
        [HttpGet]
        public ActionResult GetRequestFieldDetailsFromRequestType(string fieldName, string requesttypeid)
        {
            // The account ID in session is the tenant key that every manager call below uses.
            // Without it no lookup is attempted and the caller receives the plain string "Not
            // Found".
            if (Session["AccountID"] != null)
            {
                try
                {
                    RequestFieldsEntity requestfieldentity = null;
                    RequestManager.RequestManager requestmanager = new RequestManager.RequestManager();
                    var lstMetadtat = requestmanager.GetIEnumRequestTypeMetadata(Convert.ToString(Session["AccountID"]), requesttypeid);
                    // First throws when no field has the given name. An unknown field therefore
                    // ends in the catch block, and the client receives the exception message
                    // rather than null.
                    requestfieldentity = lstMetadtat.Where(u => u.FieldName == fieldName).First();
                    return Json(requestfieldentity, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    new ErrorLogManager.eContracts365ErrorLog().LogError(ex, "SettingsController : GetRequestFieldDetailsFromRequestType", Convert.ToString(Session["AccountID"]), ErrorLogManager.LogPriority.Critical.ToString(), ErrorLogManager.ModuleType.RequestSettings.ToString(), ErrorLogManager.LogType.Exception.ToString());
                    // Errors come back as a JSON string in a normal response, so the client must
                    // tell a failure from a field object by the shape of the result.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Replaces the stored field metadata of a request type with the posted text, which carries
        /// the new field order, and records the change in the user's activity log.
        /// </summary>
        [AntiForgeryToken]
        [HttpPost]
        public ActionResult SaveRequestTypeFieldOrder(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    RequestManager.RequestManager requestmanager = new RequestManager.RequestManager();
                    RequestTypesEntity requesttypeentity = new RequestTypesEntity();
                    // The full stored entity is loaded first so the merge below writes back its
                    // other properties unchanged and only the metadata differs.
                    requesttypeentity = requestmanager.GetRequestTypeDetails(Convert.ToString(Session["AccountID"]), Convert.ToString(collection["RequestTypeID"]));
                    // The posted metadata arrives HTML-encoded; decoding it restores the original
                    // characters before it is stored.
                    requesttypeentity.Metadata = HttpUtility.HtmlDecode(collection["Metadata"]);

                    TableStorageHandler TableStorage = new TableStorageHandler();
                    // The metadata is stored as UTF-8 bytes, and a null value becomes an empty
                    // byte array. The text property is then blanked so the merged row carries the
                    // content only in byte form.
                    requesttypeentity.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(requesttypeentity.Metadata != null ? requesttypeentity.Metadata : ""));
                    requesttypeentity.Metadata = "";
                    TableStorage.Merge("RequestTypes", requesttypeentity, true);

                    // To set User's Activity Tracking Environment
                    UserActivityEntity userActivityentity = new UserActivityEntity();
                    userActivityentity.ActionType = "Create";
                    userActivityentity.Activity = "Save Order";
                    userActivityentity.Object = "Request Types Order";
                    // The activity entry points at the request type's row key, read from the
                    // entity loaded above.
                    userActivityentity.ObjectID = requesttypeentity.RowKey;
                    userActivityentity.ParentObject = "Settings";
                    userActivityentity.ParentObjectID = "";
                    // The session user name is unescaped and then URL-decoded, the same two steps
                    // used wherever this file records who acted.
                    userActivityentity.UserID = HttpUtility.UrlDecode(System.Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityentity);

                    return Json("Field Order Saved");
                }
                catch (Exception ex)
                {
                    new ErrorLogManager.eContracts365ErrorLog().LogError(ex, "SettingsController : SaveRequestTypeFieldOrder", Convert.ToString(Session["AccountID"]), ErrorLogManager.LogPriority.Critical.ToString(), ErrorLogManager.ModuleType.RequestSettings.ToString(), ErrorLogManager.LogType.Exception.ToString());
                    // The message is returned without GET permission, matching the POST-only
                    // action.
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// This method save the group order
        /// </summary>
        /// <param name="collection"> holds group information</param>
        [AntiForgeryToken]
        [HttpPut]
        public ActionResult SaveRequestTypeFieldGroupOrder(FormCollection collection)
        {
            // The logger is created before the session check so the catch block can use it.
            ErrorLogManager.eContracts365ErrorLog errorLoghandler = new ErrorLogManager.eContracts365ErrorLog();
            if (Session["AccountID"] != null)
            {
                try
                {
                    RequestManager.RequestManager requestmanager= new RequestManager.RequestManager();
                    TableStorageHandler TableStorage = new TableStorageHandler();

                    string strGroupId = Convert.ToString(collection["GroupID"]);
                    string requestTypeId = Convert.ToString(collection["RequestTypeID"]);
                    // Order is parsed as an integer; a missing or non-numeric value throws here
                    // and is reported through the catch block.
                    int grouporder = Convert.ToInt32(collection["Order"]);
                    string type = Convert.ToString(collection["Type"]);

                    // Any Type other than "UP" counts as a move down. Example: a group at order 3
                    // moved "UP" targets order 2; moved any other way it targets order 4.
                    if (type == "UP")
                    {
                        grouporder = grouporder - 1;
                    }
                    else
                    {
                        grouporder = grouporder + 1;
                    }

                    RequestFieldGroupsEntity groupEntity = null;
                    // The moving group is fetched by its ID, and its neighbour by the target order
                    // within the same request type.
                    groupEntity = requestmanager.GetRequestFieldGroupDetails(Convert.ToString(Session["AccountID"]), strGroupId);

                    RequestFieldGroupsEntity groupEntity1 = null;
                    groupEntity1 = requestmanager.GetRequestFieldGroupDetailsByOrder(Convert.ToString(Session["AccountID"]), grouporder.ToString(), requestTypeId);

                    // When no group sits at the target order, as for the first group moved up,
                    // nothing is written. The response still reports the order as saved.
                    if (groupEntity1 != null)
                    {
                        // The moving group takes the target order first; continuing the example,
                        // it becomes 2.
                        groupEntity.Order = grouporder.ToString();
                        TableStorage.Merge("RequestFieldGroups", groupEntity, true);

                        // Reverses the step taken above so the value is the moving group's old
                        // order again, here 3, which the neighbour then receives. The two groups
                        // thus swap places.
                        if (type == "UP")
                        {
                            grouporder = grouporder + 1;
                        }
                        else
                        {
                            grouporder = grouporder - 1;
                        }
                        groupEntity1.Order = grouporder.ToString();
                        TableStorage.Merge("RequestFieldGroups", groupEntity1, true);
                    }
                    return Json("Group Order Saved");
                }
                catch (Exception ex)
                {
                    // Joining the FormCollection enumerates its keys, so the log entry records
                    // which form fields were posted alongside the exception.
                    string jsonString = string.Join(",", collection);
                    if (errorLoghandler == null)
                    {
                        errorLoghandler = new ErrorLogManager.eContracts365ErrorLog();
                    }
                    // Session["AccountID"] is non-null here because the catch block lies inside
                    // the session check.
                    errorLoghandler.LogError(ex, "SettingsController : SaveRequestTypeFieldGroupOrder", Session["AccountID"].ToString(), ErrorLogManager.LogPriority.Medium.ToString(), ErrorLogManager.ModuleType.FieldGroup.ToString(), ErrorLogManager.LogType.Exception.ToString(), jsonString);
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        #endregion

        #region "Project Settings"

        /// <summary>
        /// Lists all projects of the account as the model of the Project view.
        /// </summary>
        public ActionResult Project()
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    IEnumerable<Cyvivik.eContracts365.TableEntities.ProjectEntity> lstResult = null;
                    ProjectManager.ProjectManager projectmanager = new ProjectManager.ProjectManager();
                    lstResult = projectmanager.GetProjectAll(Convert.ToString(Session["AccountID"]));
                    return View(lstResult);
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog errorLoghandler = new eContracts365ErrorLog();
                    errorLoghandler.LogError(ex, "SettingsController : Project", Convert.ToString(Session["AccountID"]), LogPriority.Critical.ToString(), ModuleType.ProjectSettings.ToString(), LogType.Exception.ToString());
                    // On failure a JSON string is returned in place of the view, so the browser
                    // receives the exception message as plain content.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // Without an account in session, the view is rendered with no model.
                return View();
            }
        }

        /// <summary>
        /// Renders the import view only; no session check or data load happens here.
        /// </summary>
        public ActionResult ProjectImport()
        {
            return View();
        }

        /// <summary>
        /// Creates a project when no RowKey is posted and updates the project with that RowKey
        /// otherwise. It then queues background updates for contracts linked to the project.
        /// </summary>
        [AntiForgeryToken]
        [HttpPost]
        public ActionResult SaveProject(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // tenantId holds the account key once, so the create path, the contract
                    // updates and the queue messages all share the same value.
                    string tenantId = Convert.ToString(Session["AccountID"]);
                    ProjectManager.ProjectManager projectmanager = new ProjectManager.ProjectManager();
                    ProjectEntity project = new ProjectEntity();
                    project.ProjectID = collection["ProjectID"];
                    project.ProjectName = collection["ProjectName"];
                    project.Description = collection["Description"];
                    project.Status = collection["Status"];
                    // A missing StartDate gives null, which passes this test, and
                    // Convert.ToDateTime(null) yields DateTime.MinValue. Only an empty string
                    // leaves the date unset.
                    if (collection["StartDate"] != "")
                    {
                        project.StartDate = Convert.ToDateTime(collection["StartDate"]);
                    }
                    if (collection["EndDate"] != "")
                    {
                        project.EndDate = Convert.ToDateTime(collection["EndDate"]);
                    }
                    project.SubAccount = collection["SubAccount"];
                    project.ProjectManager = collection["ProjectManager"];
                    project.BusinessManager = collection["BusinessManager"];
                    project.ContractManager = collection["ContractManager"];
                    project.RelatedContractNumber = collection["RelatedContractNumber"];
                    project.USAIDContractNumber = collection["USAIDContractNumber"];
                    project.CustomerID = collection["CustomerID"];
                    project.Country = collection["Country"];
                    project.Division = collection["Division"];
                    project.PracticeArea = collection["PracticeArea"];
                    //tracking entry
                    project.Modified = DateTime.UtcNow;
                    project.ModifiedBy = HttpUtility.UrlDecode(System.Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                    // An empty or absent RowKey marks a new project.
                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        project.Created = DateTime.UtcNow;
                        project.CreatedBy = HttpUtility.UrlDecode(System.Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        projectmanager.AddProject(tenantId, project);

                        // Only a new project is attached to contracts here; the update path does
                        // not process related contract numbers.
                        if (!string.IsNullOrEmpty(project.RelatedContractNumber))
                        {
                            Cyvivik.eContracts365.ContractManager.ContractManager contractManager = new ContractManager.ContractManager();
                            // Related contract numbers arrive as one semicolon-separated string.
                            // Each piece is looked up by contract number, and numbers that match
                            // no contract are skipped.
                            String[] contractNumberList = project.RelatedContractNumber.Split(';');
                            foreach (String contractNumber in contractNumberList)
                            {
                                ContractsEntity contract = contractManager.GetContractDetails(tenantId, "", "", "", contractNumber);
                                if (contract != null)
                                {
                                    // The contract's Project field is itself a semicolon-separated
                                    // list. Example: a contract already on "Alpha" that is linked
                                    // to the new project "Beta" ends up with "Alpha;Beta".
                                    if (string.IsNullOrEmpty(contract.Project))
                                    {
                                        contract.Project = project.ProjectName;
                                    }
                                    else
                                    {
                                        contract.Project = contract.Project + ";" + project.ProjectName;
                                    }
                                    contractManager.UpdateContract(tenantId, contract.RowKey, contract, true);

                                    // One XML message is queued per updated contract. Tenant and
                                    // contract IDs are passed through SecurityElement.Escape so
                                    // characters such as < or & cannot break the markup.
                                    string projectMessage = "";
                                    projectMessage = projectMessage + "<Message>";
                                    projectMessage = projectMessage + "<TenantID>" + System.Security.SecurityElement.Escape(tenantId) + "</TenantID>";
                                    projectMessage = projectMessage + "<ContractID>" + System.Security.SecurityElement.Escape(contract.RowKey) + "</ContractID>";
                                    projectMessage = projectMessage + "<RelationalData>ContractLabelAutoUpdate</RelationalData>";
                                    projectMessage = projectMessage + "</Message>";
                                    // Messages go to the queue named "relationaldata", and the
                                    // RelationalData element names the job, here
                                    // ContractLabelAutoUpdate.
                                    QueueStorageHandler queueHandler = new QueueStorageHandler("relationaldata");
                                    queueHandler.InsertMessage(projectMessage);
                                }
                            }
                        }
                    }
                    else
                    {

                        ProjectManager.ProjectManager _projectmanager = new ProjectManager.ProjectManager();
                        // The stored project is read before the update so its previous name and
                        // manager are still available for the comparison and the message below.
                        var projectEntity = _projectmanager.GetProjectDetails(tenantId, collection["RowKey"]);
                        projectmanager.UpdateProject(Convert.ToString(Session["AccountID"]), collection["RowKey"], project);

                        // A queue message is sent only when the name or the project manager
                        // changed; edits to other fields touch no contracts.
                        if (projectEntity.ProjectName != project.ProjectName || projectEntity.ProjectManager != project.ProjectManager)
                        {
                            string projectMessage = "";
                            projectMessage = projectMessage + "<Message>";
                            projectMessage = projectMessage + "<TenantID>" + System.Security.SecurityElement.Escape(tenantId) + "</TenantID>";
                            // The message carries the row key, name and manager from the entity
                            // read before the update, that is, the old values rather than the
                            // posted ones.
                            projectMessage = projectMessage + "<Rowkey>" + System.Security.SecurityElement.Escape(projectEntity.RowKey) + "</Rowkey>";
                            projectMessage = projectMessage + "<ProjectName>" + System.Security.SecurityElement.Escape(projectEntity.ProjectName) + "</ProjectName>";
                            projectMessage = projectMessage + "<ProjectManager>" + System.Security.SecurityElement.Escape(projectEntity.ProjectManager) + "</ProjectManager>";
                            projectMessage = projectMessage + "<RelationalData>UpdateContractByProject</RelationalData>";
                            projectMessage = projectMessage + "</Message>";
                            QueueStorageHandler queueHandler = new QueueStorageHandler("relationaldata");
                            queueHandler.InsertMessage(projectMessage);
                        }
                    }


                    // Both paths end with the same "Saved" reply, including when no contract was
                    // linked and no message was queued.
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    new ErrorLogManager.eContracts365ErrorLog().LogError(ex, "SettingsController : SaveProject", Convert.ToString(Session["AccountID"]), ErrorLogManager.LogPriority.Critical.ToString(), ErrorLogManager.ModuleType.ProjectSettings.ToString(), ErrorLogManager.LogType.Exception.ToString());
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        /// <summary>
        /// Deletes a project and, only when that delete reports success, every task listed under
        /// the same project ID.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteProject(string projectId)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    string accountId = Convert.ToString(Session["AccountID"]);
                    ProjectManager.ProjectManager projectmanager = new ProjectManager.ProjectManager();
                    // The manager reports whether a project was removed; tasks are touched only
                    // when it returns true.
                    bool isProjectDeleted = projectmanager.DeleteProject(accountId, projectId);
                    if (isProjectDeleted)
                    {
                        // Tasks are listed by the same projectId that was just deleted; a null
                        // result means there is nothing to remove.
                        var projectTaskResult = projectmanager.GetProjectTasks(accountId, projectId);
                        if (projectTaskResult != null)
                        {
                            foreach (ProjectTaskEntity projectTask in projectTaskResult)
                            {
                                projectmanager.DeleteProjectTask(accountId, projectTask.RowKey);
                            }
                        }
                    }
                    // The reply is "Project Deleted" even when the manager reported that nothing
                    // was deleted.
                    return Json("Project Deleted");
                }
                catch (Exception ex)
                {
                    new ErrorLogManager.eContracts365ErrorLog().LogError(ex, "SettingsController : DeleteProject", Convert.ToString(Session["AccountID"]), ErrorLogManager.LogPriority.Critical.ToString(), ErrorLogManager.ModuleType.ProjectSettings.ToString(), ErrorLogManager.LogType.Exception.ToString());
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        #endregion

        #region "Project Task Management"

        /// <summary>
        /// Looks up a project by its name, loads its tasks and the account's date format into the
        /// ViewBag, and renders the view without a model.
        /// </summary>
        public ActionResult ProjectTasks(string projectname)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    ProjectManager.ProjectManager projectmanager = new ProjectManager.ProjectManager();
                    IEnumerable<ProjectTaskEntity> lstProjectTasks = null;
                    // The project is found by name, not by key, and its RowKey is then used for
                    // the task lookup.
                    var projectEntity = projectmanager.GetProjectDetailsByProjectName(Convert.ToString(Session["AccountID"]), projectname);

                    // MM/dd/yyyy is the default; it is replaced only when account settings exist.
                    ViewBag.DateFormat = "MM/dd/yyyy";
                    var accountSettingEntity = new AccountManager.AccountManager().GetAccountSettingDetails(Convert.ToString(Session["AccountID"]));
                    if (accountSettingEntity != null)
                    {
                        // Maps the account's display setting to a .NET format string: "DD/MM/YYYY"
                        // gives "dd/MM/yyyy", and any other value falls back to "MM/dd/yyyy".
                        ViewBag.DateFormat = accountSettingEntity.DateFormat == "DD/MM/YYYY" ? "dd/MM/yyyy" : "MM/dd/yyyy";
                    }

                    // An unknown project name leaves the task list null, which the next check
                    // treats the same as an empty list.
                    if (projectEntity != null)
                    {
                        lstProjectTasks = projectmanager.GetProjectTasks(Convert.ToString(Session["AccountID"]), projectEntity.RowKey);
                    }
                    // The view receives null rather than an empty sequence when there are no
                    // tasks, so it has only one case to test.
                    if (lstProjectTasks == null || lstProjectTasks.Count() == 0)
                    {
                        ViewBag.ProjectTasks = null;
                    }
                    else
                    {
                        ViewBag.ProjectTasks = lstProjectTasks;
                    }
                }

                catch (Exception ex)
                {
                    // The exception is only logged. Execution falls through to the same view, with
                    // whatever ViewBag values were set before the failure.
                    new ErrorLogManager.eContracts365ErrorLog().LogError(ex, "SettingsController : ProjectTasks", Convert.ToString(Session["AccountID"]), ErrorLogManager.LogPriority.Critical.ToString(), ErrorLogManager.ModuleType.ProjectSettings.ToString(), ErrorLogManager.LogType.Exception.ToString());
                }
                return View();
            }
            else
            {
                return View();
            }
        }

        /// <summary>
        /// Adds a task when no RowKey is posted and updates the task with that key otherwise,
        /// writing a user-activity entry in either case.
        /// </summary>
        [AntiForgeryToken]
        [HttpPost]
        public ActionResult SaveProjectTask(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    ProjectManager.ProjectManager projectmanager = new ProjectManager.ProjectManager();
                    ProjectTaskEntity projecttask = new ProjectTaskEntity();
                    projecttask.TaskID = collection["TaskID"];
                    // ProjectRowKey is taken from the form as posted and is the only link this
                    // method stores between the task and its project.
                    projecttask.ProjectRowKey = collection["ProjectRowKey"];
                    projecttask.TaskDescription = collection["TaskDescription"];
                    projecttask.Manager = collection["Manager"];
                    // Same rule as for projects: a missing date becomes DateTime.MinValue, and an
                    // empty string leaves the date unset.
                    if (collection["StartDate"] != "")
                    {
                        projecttask.StartDate = Convert.ToDateTime(collection["StartDate"]);
                    }
                    if (collection["EndDate"] != "")
                    {
                        projecttask.EndDate = Convert.ToDateTime(collection["EndDate"]);
                    }
                    projecttask.Modified = DateTime.UtcNow;
                    projecttask.ModifiedBy = HttpUtility.UrlDecode(System.Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));

                    if (string.IsNullOrEmpty(collection["RowKey"]))
                    {
                        projecttask.Created = DateTime.UtcNow;
                        projecttask.CreatedBy = HttpUtility.UrlDecode(System.Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        // New tasks get their creation stamps here; updates carry only the
                        // Modified stamps set above.
                        projectmanager.AddProjectTask(Convert.ToString(Session["AccountID"]), projecttask);

                        // To set User's Activity Tracking Environment
                        UserActivityEntity userActivityentity = new UserActivityEntity();
                        userActivityentity.ActionType = "Create";
                        // The activity text appends the posted Manager value to the action, giving
                        // "Create Project:" followed by that name.
                        userActivityentity.Activity = "Create Project:" + projecttask.Manager;
                        userActivityentity.Object = " Project Task";
                        userActivityentity.ObjectID = projecttask.RowKey;
                        userActivityentity.ParentObject = "Settings";
                        userActivityentity.ParentObjectID = "";
                        userActivityentity.UserID = HttpUtility.UrlDecode(System.Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityentity);

                    }
                    else
                    {
                        // On update, the posted RowKey selects the stored task, and the newly
                        // built entity supplies all field values.
                        projectmanager.UpdateProjectTask(Convert.ToString(Session["AccountID"]), collection["RowKey"], projecttask);

                        // To set User's Activity Tracking Environment
                        UserActivityEntity userActivityentity = new UserActivityEntity();
                        userActivityentity.ActionType = "Update";
                        userActivityentity.Activity = "Edit Project:" + projecttask.Manager;
                        userActivityentity.Object = "Project Task";
                        userActivityentity.ObjectID = projecttask.RowKey;
                        userActivityentity.ParentObject = "Settings";
                        userActivityentity.ParentObjectID = "";
                        userActivityentity.UserID = HttpUtility.UrlDecode(System.Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivityentity);

                    }
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    new ErrorLogManager.eContracts365ErrorLog().LogError(ex, "SettingsController : SaveProjectTask", Convert.ToString(Session["AccountID"]), ErrorLogManager.LogPriority.Critical.ToString(), ErrorLogManager.ModuleType.ProjectSettings.ToString(), ErrorLogManager.LogType.Exception.ToString());
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteProjectTask(string taskrowkey)
        {

            if (Session["AccountID"] != null)
            {
                try
                {
                    ProjectManager.ProjectManager projectmanager = new ProjectManager.ProjectManager();
                    // Removes one task by its row key; the reply is "Task Deleted" whenever this
                    // call returns without throwing.
                    projectmanager.DeleteProjectTask(Convert.ToString(Session["AccountID"]), taskrowkey);
                    return Json("Task Deleted");
                }
                catch (Exception ex)
                {
                    new ErrorLogManager.eContracts365ErrorLog().LogError(ex, "SettingsController : DeleteProjectTask", Convert.ToString(Session["AccountID"]), ErrorLogManager.LogPriority.Critical.ToString(), ErrorLogManager.ModuleType.ProjectSettings.ToString(), ErrorLogManager.LogType.Exception.ToString());
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                return Json("Account ID Not Available");
            }
        }

        #endregion

        #region "LookUp Settings"
        /// <summary>
        /// Shows the account's custom lookup values. The manager is created before the try block,
        /// so its construction is outside the error handling.
        /// </summary>
        public ActionResult LookUp()
        {
            
            if (Session["AccountID"] != null)
            {
                LookupValuesManager _lkpManager = new LookupValuesManager();

                try
                {
                    // Only custom lookup values for the session account are requested, and the
                    // result is passed straight to the view as its model.
                    var lstResults = _lkpManager.GetCustomLookupValues(Convert.ToString(Session["AccountID"]));
                    return View(lstResults);
                }
                catch (Exception ex)
                {
                    new ErrorLogManager.eContracts365ErrorLog().LogError(ex, "SettingsController : LookUp", Convert.ToString(Session["AccountID"]), ErrorLogManager.LogPriority.Medium.ToString(), ErrorLogManager.ModuleType.LookupValue.ToString(), ErrorLogManager.LogType.Exception.ToString());
                    // A failed load is logged at medium priority and the view is rendered with no
                    // model, so the page opens empty instead of showing an error.
                    return View();
                }
               
            }
            else
            {
                return View();
            }
            
        }
        #endregion

       
    }
}
