/*
 * Settings actions that manage global contract owners, delete users, edit role permissions and
 * read or update custom reports, each scoped by the "AccountID" held in session.
 * UpdateGlobalContractOwners compares the submitted owner list with the previous one. It grants
 * library permissions to newly added owners and revokes them from removed ones. Both paths write
 * user activity records, and the removal path also queues XML messages on the "relationaldata"
 * queue. Most actions return JSON with either a success value or the exception message, and log
 * failures through eContracts365ErrorLog with the action's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ErrorLogManager;

using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.oAuthManager;

using System.Net.Mail;
using Cyvivik.eContracts365.SecurityManager;
using System.Web.Security;
using Cyvivik.eContracts365.StorageHandler;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {
        #region "Update Global Contract Owner"
        /// <summary>
        /// Syncs the "Global Contract Owner" role with the semicolon-separated
        /// "GlobalContractOwners" form value. Entries not yet holding the role gain it, together
        /// with Contribute permission on the tenant's document libraries. Entries found only in
        /// "PreviousGlobalContractOwners" lose the role, their library permissions and their
        /// business-area ownership data, which is re-sent through queue messages. After both passes
        /// the document manager is asked to refresh global users. The response is JSON: a success
        /// object, or the exception message as a plain string.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult UpdateGlobalContractOwners(FormCollection collection)
        {
            // Every lookup, update and log below is keyed by the tenant in session, so without it
            // nothing is touched.
            if (Session["AccountID"] != null)
            {
                try
                {
                    // One user manager and one token manager serve both the add pass and the
                    // remove pass below.
                    AccountManager.AccountManager _userManager = new AccountManager.AccountManager();
                    oAuthManager.oAuthManager _tokenManager = new oAuthManager.oAuthManager("");

                    string curGlobalContractOwners = Convert.ToString(collection["GlobalContractOwners"]);

                    // Add pass: each entry is used exactly as split, without trimming, so a
                    // trailing ";" only produces an empty entry, which is skipped.
                    foreach (string c in curGlobalContractOwners.Split(';'))
                    {
                        if (!String.IsNullOrEmpty(c))
                        {
                            UsersEntity user = new UsersEntity();
                            // The entry is passed as the fourth lookup argument, with the second
                            // and third left empty; a null result means no matching user and the
                            // entry is skipped.
                            user = _userManager.GetUserDetails(Convert.ToString(Session["AccountID"]), "", "", c);
                            // Contains is a substring test on the whole UserType string, so users
                            // already carrying the role anywhere in the list are left unchanged
                            // and get no new permissions or log entries.
                            if (user != null && user.UserType.Contains("Global Contract Owner") == false)
                            {
                                // Appends with the "; " separator that the remove pass splits on
                                // later, e.g. "Business User" becomes "Business User; Global
                                // Contract Owner".
                                user.UserType = user.UserType + "; " + "Global Contract Owner";
                                _userManager.UpdateUser(Convert.ToString(Session["AccountID"]), user.RowKey, user);

                                UserActivityEntity activity = new UserActivityEntity();
                                activity.ActionType = "Update";
                                activity.Activity = "Edit Contract Area:" + user.UserName;
                                activity.Object = "User Contract Area";
                                activity.ObjectID = user.RowKey;
                                activity.ParentObject = "Settings";
                                activity.ParentObjectID = "";
                                // The session user name is unescaped and then URL-decoded before
                                // it is stored as the acting user; the same decoding is used for
                                // every activity record in this file.
                                activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                UserActivityManager _activityManger = new UserActivityManager();
                                _activityManger.CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);

                                General.General _general = new General.General();
                                // The library list for the grant is built from contract areas plus
                                // business areas, so permission covers every area library the
                                // tenant has.
                                IEnumerable<BusinessAreasEntity> contractAreas = _general.GetContractAreas(Convert.ToString(Session["AccountID"]));
                                IEnumerable<BusinessAreasEntity> businessAreas = _general.GetBusinessAreas(Convert.ToString(Session["AccountID"]));
                                // Business areas with RowKey "0", with ParentBusinessAreaID "0" or
                                // with a blank DocEntityName are dropped before their library
                                // names are taken.
                                businessAreas = businessAreas.Where(b => b.RowKey != "0" && b.ParentBusinessAreaID != "0" && string.IsNullOrEmpty(b.DocEntityName.Trim()) == false);
                                // Only contract areas whose DocLibCreation is not "BusinessArea"
                                // contribute libraries here; empty names are removed and the rest
                                // trimmed.
                                List<string> libraries = contractAreas.Where(ca => ca.DocLibCreation != "BusinessArea").Select(CDL => CDL.DocLibName).Where(CX => string.IsNullOrEmpty(CX) == false).Select(CT => CT.Trim()).ToList();
                                // Two fixed libraries are always included in the grant, whatever
                                // contract areas exist.
                                libraries.Add("Contract Documents");
                                libraries.Add("Help Documents");
                                libraries.AddRange(businessAreas.Select(b => b.DocLibName).ToList());
                                // Duplicates are removed so each library is granted once, e.g. a
                                // contract-area library also named "Contract Documents" appears a
                                // single time.
                                libraries = libraries.ToArray().Distinct().ToList();

                                // Permission is granted by the user's O365 email, not by the user
                                // name used in the role list.
                                _tokenManager.AddUserPermissionToDocLibrary(Convert.ToString(Session["AccountID"]), libraries, user.O365EmailID, PermissionType.Contribute);

                                UserActivityEntity activityEntry = new UserActivityEntity();
                                activityEntry.ActionType = "Create";
                                activityEntry.Activity = "Create User Permission:" + user.UserName;
                                activityEntry.Object = "Permission Type";
                                activityEntry.ObjectID = user.RowKey;
                                activityEntry.ParentObject = "Settings";
                                activityEntry.ParentObjectID = "";
                                activityEntry.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                UserActivityManager _activityManger1 = new UserActivityManager();
                                _activityManger1.CreateUserActivity(Convert.ToString(Session["AccountID"]), activityEntry);
                            }
                        }
                    }

                    // Remove pass: both lists are split after stripping trailing semicolons and
                    // trimming each entry, so spacing differences don't count as changes. For
                    // example, previous "a@x; b@x;" and current "b@x;" give ["a@x","b@x"] and
                    // ["b@x"], and Except yields only "a@x".
                    string[] prevGlobalContractOwners = Array.ConvertAll(Convert.ToString(collection["PreviousGlobalContractOwners"]).TrimEnd(';').Split(';'), p => p.Trim());
                    string[] curntGlobalContractOwners = Array.ConvertAll(curGlobalContractOwners.TrimEnd(';').Split(';'), p => p.Trim());
                    // Except is evaluated lazily inside the foreach and also drops duplicates, so
                    // a name listed twice in the previous value is processed once.
                    IEnumerable<string> deleteGlobalContractOwners = prevGlobalContractOwners.Except(curntGlobalContractOwners);

                    foreach (string c in deleteGlobalContractOwners)
                    {
                        if (c != "")
                        {
                            UsersEntity user = new UsersEntity();
                            user = _userManager.GetUserDetails(Convert.ToString(Session["AccountID"]), "", "", c);
                            // Only users whose UserType still contains the role are changed;
                            // anyone else named in the difference is skipped.
                            if (user != null && user.UserType.Contains("Global Contract Owner") == true)
                            {
                                // Splits and trims the roles, removes the exact "Global Contract
                                // Owner" entry and rejoins with "; ". For example, "Business User;
                                // Global Contract Owner" becomes "Business User".
                                List<string> userType = user.UserType.Split(';').Select(p => p.Trim()).ToList();
                                userType.Remove("Global Contract Owner");
                                user.UserType = string.Join("; ", userType);
                                _userManager.UpdateUser(Convert.ToString(Session["AccountID"]), user.RowKey, user);

                                UserActivityEntity activity = new UserActivityEntity();
                                activity.ActionType = "Update";
                                activity.Activity = "Edit Global Contract Area:" + user.UserName;
                                activity.Object = "User Contract Area";
                                activity.ObjectID = user.RowKey;
                                activity.ParentObject = "Settings";
                                activity.ParentObjectID = "";
                                activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                UserActivityManager _activityManger = new UserActivityManager();
                                _activityManger.CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);

                                General.General _general = new General.General();

                                // The revoke list takes every contract-area library, without the
                                // DocLibCreation filter used when granting, and adds only
                                // "Contract Documents". Business-area libraries and "Help
                                // Documents" are not in this list.
                                List<string> contractAreas = _general.GetContractAreas(Convert.ToString(Session["AccountID"])).Select(CDL => CDL.DocLibName).Where(CX => string.IsNullOrEmpty(CX) == false).Select(CT => CT.Trim()).ToList();
                                contractAreas.Add("Contract Documents");

                                _tokenManager.RemoveUserPermissionFromDocLibrary(Convert.ToString(Session["AccountID"]), contractAreas, user.O365EmailID);

                                // Queues a UserAreaAccessUpdated message with the Prev fields
                                // empty and the Cur fields set to the user's current business-area
                                // values. User values go through SecurityElement.Escape so
                                // characters such as "<" and "&" cannot break the hand-built XML.
                                QueueStorageHandler _queue = new QueueStorageHandler("relationaldata");
                                string message = "";
                                message += "<Message>";
                                message += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                message += "<UserName>" + System.Security.SecurityElement.Escape(user.UserName) + "</UserName>";
                                message += "<PrevBAOwner></PrevBAOwner>";
                                message += "<CurBAOwner>" + System.Security.SecurityElement.Escape(user.OwnerOfBusinessAreas) + "</CurBAOwner>";
                                message += "<PrevBAFull></PrevBAFull>";
                                message += "<CurBAFull>" + System.Security.SecurityElement.Escape(user.BusinessArea) + "</CurBAFull>";
                                message += "<PrevBACont></PrevBACont>";
                                message += "<CurBACont>" + System.Security.SecurityElement.Escape(user.BusinessAreaContribute) + "</CurBACont>";
                                message += "<PrevBARead></PrevBARead>";
                                message += "<CurBARead>" + System.Security.SecurityElement.Escape(user.BusinessAreaRead) + "</CurBARead>";
                                message += "<RelationalData>UserAreaAccessUpdated</RelationalData>";
                                message += "</Message>";
                                _queue.InsertMessage(message);

                                IEnumerable<BusinessAreasEntity> businessAreas = null;
                                // Fetches the business areas returned for ID "0" and then keeps
                                // those where the removed user is listed as an owner.
                                businessAreas = _general.GetChildBusinessAreaByID(Convert.ToString(Session["AccountID"]), "0");

                                if (businessAreas.Count() > 0)
                                {
                                    // Owner is a semicolon-separated list that is split, stripped
                                    // of empty parts and trimmed before the exact-match test. For
                                    // example, "alice; bob;" gives ["alice","bob"], so "bob"
                                    // matches but "bo" does not.
                                    businessAreas = businessAreas.Where(BAOWN => (BAOWN.Owner.Split(';').Where(FBAOWN => !string.IsNullOrEmpty(FBAOWN)).Select(FBAOWN => FBAOWN.Trim())).Contains(user.UserName)).ToArray();
                                    if (businessAreas.Count() > 0)
                                    {
                                        // One UpdateOwnership message is queued per owned area,
                                        // with the old and new name, owner and contract type set
                                        // to the same current values. Only ContractType is escaped
                                        // here; name and owner are inserted as stored.
                                        foreach (BusinessAreasEntity area in businessAreas)
                                        {
                                            QueueStorageHandler _queueSecond = new QueueStorageHandler("relationaldata");
                                            string messageSecond = "";
                                            messageSecond += "<Message>";
                                            messageSecond += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                            messageSecond += "<BusinessAreaID>" + area.RowKey + "</BusinessAreaID>";
                                            messageSecond += "<NewBusinessArea>" + area.BusinessAreaName + "</NewBusinessArea>";
                                            messageSecond += "<OldBusinessArea>" + area.BusinessAreaName + "</OldBusinessArea>";
                                            messageSecond += "<PrevOwner>" + area.Owner + "</PrevOwner>";
                                            messageSecond += "<CurOwner>" + area.Owner + "</CurOwner>";
                                            messageSecond += "<PrevContractType>" + System.Security.SecurityElement.Escape(area.ContractType) + "</PrevContractType>";
                                            messageSecond += "<CurContractType>" + System.Security.SecurityElement.Escape(area.ContractType) + "</CurContractType>";
                                            messageSecond += "<RelationalData>BusinessArea</RelationalData>";
                                            messageSecond += "<Operation>UpdateOwnership</Operation>";
                                            messageSecond += "</Message>";
                                            _queueSecond.InsertMessage(messageSecond);
                                        }
                                    }
                                }

                                UserActivityEntity activityEntry = new UserActivityEntity();
                                activityEntry.ActionType = "Create";
                                activityEntry.Activity = "Create User Permission:" + user.UserName;
                                activityEntry.Object = "Permission Type";
                                activityEntry.ObjectID = user.RowKey;
                                activityEntry.ParentObject = "Settings";
                                activityEntry.ParentObjectID = "";
                                activityEntry.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                UserActivityManager _activityManger1 = new UserActivityManager();
                                _activityManger1.CreateUserActivity(Convert.ToString(Session["AccountID"]), activityEntry);
                            }
                        }
                    }

                    // Runs once after both passes and whether or not any user changed, so the
                    // global-user refresh always sees the final role assignments.
                    DocumentManager.DocumentManager dm = new DocumentManager.DocumentManager();
                    dm.UpdateGlobalUser(Convert.ToString(Session["AccountID"]));

                    return Json(new { IsSuccess = true, Message = "Saved" });
                }
                catch (Exception e)
                {
                    // Any failure in either pass lands here. Updates already made for earlier
                    // entries are not rolled back, so a partial save is possible.
                    eContracts365ErrorLog curLog = new eContracts365ErrorLog();
                    curLog.LogError(e, "SettingsController : UpdateGlobalContractOwners", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Server.ToString());
                    // On error the client receives the exception text as a JSON string instead of
                    // the IsSuccess object.
                    return Json(e.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(new { IsSuccess = false, Message = "Account ID Not Available" });
            }
        }
        #endregion

        #region "Delete User"
        /// <summary>
        /// Deletes one or more users given as a semicolon-separated ID list. For each user it
        /// queues a DeleteCoreUser message and records a Delete activity.
        /// </summary>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteUser(string userID)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    // Splits on ";", drops empty parts and trims the rest. For example, "id1;
                    // id2;" gives ["id1","id2"], while an entry of spaces only survives this
                    // filter and trims to "".
                    string[] users = (from u in userID.Split(';') where !String.IsNullOrEmpty(u) select u.Trim()).ToArray();
                    foreach (string c in users)
                    {
                        // Catches entries that become empty only after trimming, such as "  ", so
                        // they are never passed to the delete.
                        if (!String.IsNullOrEmpty(c))
                        {
                            AccountManager.AccountManager userManager = new AccountManager.AccountManager();
                            // The user's details are read before deletion because the queue
                            // message and activity record below still need the name, email and row
                            // key once the record is gone.
                            UsersEntity delUser = userManager.GetUserDetails(Convert.ToString(Session["AccountID"]), c, "", "");
                            // The user is deleted before the message is queued, so if queueing or
                            // logging fails, the deletion already made stays in place and the loop
                            // stops at that user.
                            userManager.DeleteUser(Convert.ToString(Session["AccountID"]), c);

                            // The message carries both user name and O365 email so the consumer of
                            // "relationaldata" can clean up related data under either identifier.
                            QueueStorageHandler _queue = new QueueStorageHandler("relationaldata");
                            string message = "";
                            message += "<Message>";
                            message += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                            message += "<UserName>" + delUser.UserName + "</UserName>";
                            message += "<EmailID>" + delUser.O365EmailID + "</EmailID>";
                            message += "<RelationalData>DeleteCoreUser</RelationalData>";
                            message += "</Message>";
                            _queue.InsertMessage(message);

                            UserActivityEntity activity = new UserActivityEntity();
                            activity.ActionType = "Delete";
                            activity.Activity = "Contract Record Deleted:" + delUser.UserName;
                            activity.Object = "Users Contract Record";
                            activity.ObjectID = delUser.RowKey;
                            activity.ParentObject = "Settings";
                            activity.ParentObjectID = "";
                            activity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                            UserActivityManager _activityManger = new UserActivityManager();
                            _activityManger.CreateUserActivity(Convert.ToString(Session["AccountID"]), activity);
                        }
                    }
                    // The success reply is refused for GET requests, unlike the error replies,
                    // which allow GET.
                    return Json("Deleted", JsonRequestBehavior.DenyGet);
                }
                catch (Exception e)
                {
                    eContracts365ErrorLog curLog = new eContracts365ErrorLog();
                    curLog.LogError(e, "SettingsController : DeleteUser", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Server.ToString());

                    return Json(e.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
        #endregion

        #region "Get Roles and Permission"
        /// <summary>
        /// Renders the roles-and-permissions page with the tenant's saved settings as the model.
        /// Without a session account, or when loading fails, the same view is rendered with no
        /// model.
        /// </summary>
        public ActionResult RolesPermissions()
        {
            RolesAndPermission rolesAndPermission = null;

            if (Session["AccountID"] != null)
            {
                SecurityManager.SecurityManager _permissionManager = new SecurityManager.SecurityManager();
                try
                {
                    // Settings are read per tenant, keyed by the session account ID.
                    rolesAndPermission = _permissionManager.GetRolePermission(Convert.ToString(Session["AccountID"]));
                    return View(rolesAndPermission);
                }
                catch (Exception e)
                {
                    eContracts365ErrorLog curLog = new eContracts365ErrorLog();
                    curLog.LogError(e, "SettingsController : RolesPermissions", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Server.ToString());
                    return View();
                }
            }
            else
            {
                return View();
            }
        }
        #endregion

        #region "Update Roles and Permission"
        /// <summary>
        /// Rebuilds the role-permission XML from posted checkbox or select fields and saves it
        /// under the posted RowKey. Unlike the other update actions here, it does not first check
        /// for a session account.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult UpdateRolePermission(FormCollection collection)
        {
            try
            {
                SecurityManager.SecurityManager _permissionManager = new SecurityManager.SecurityManager();
                String rowKey = Convert.ToString(collection["RowKey"]);
                RolesAndPermission rolesAndPermission = new RolesAndPermission();

                // Each role becomes an XML fragment whose element values are the raw form values.
                // A missing form field gives an empty element; values are not escaped.
                // Administrators have only an OverAll block, with six areas including Users.
                String administrators = "<Administrators>"
                    + "<OverAll>"
                        + "<Records>" + Convert.ToString(collection["RecordsCAAll"]) + "</Records>"
                        + "<Documents>" + Convert.ToString(collection["DocumentsCAAll"]) + "</Documents>"
                        + "<Activity>" + Convert.ToString(collection["ActivityCAAll"]) + "</Activity>"
                        + "<Counterparty>" + Convert.ToString(collection["CounterpartyCAAll"]) + "</Counterparty>"
                        + "<Users>" + Convert.ToString(collection["UsersCAAll"]) + "</Users>"
                        + "<Reports>" + Convert.ToString(collection["ReportsCAAll"]) + "</Reports>"
                    + "</OverAll>"
                + "</Administrators>";

                // Managers have both an OverAll block and a Share block, each with the same six
                // areas. The form keys must match the posted field names exactly as written,
                // including "CounterpartycM".
                String managers = "<Managers>"
                    + "<OverAll>"
                        + "<Records>" + Convert.ToString(collection["RecordsCMAll"]) + "</Records>"
                        + "<Documents>" + Convert.ToString(collection["DocumentsCMAll"]) + "</Documents>"
                        + "<Activity>" + Convert.ToString(collection["ActivityCMAll"]) + "</Activity>"
                        + "<Counterparty>" + Convert.ToString(collection["CounterpartyCMAll"]) + "</Counterparty>"
                        + "<Users>" + Convert.ToString(collection["UsersCMAll"]) + "</Users>"
                        + "<Reports>" + Convert.ToString(collection["ReportsCMAll"]) + "</Reports>"
                    + "</OverAll>"
                    + "<Share>"
                        + "<Records>" + Convert.ToString(collection["RecordsCM"]) + "</Records>"
                        + "<Documents>" + Convert.ToString(collection["DocumentsCM"]) + "</Documents>"
                        + "<Activity>" + Convert.ToString(collection["ActivityCM"]) + "</Activity>"
                        + "<Counterparty>" + Convert.ToString(collection["CounterpartycM"]) + "</Counterparty>"
                        + "<Users>" + Convert.ToString(collection["UsersCM"]) + "</Users>"
                        + "<Reports>" + Convert.ToString(collection["ReportsCM"]) + "</Reports>"
                    + "</Share>"
                + "</Managers>";

                // Business owners have OverAll and Share blocks with five areas each; Users is not
                // among them.
                String businessOwners = "<BusinessOwners>"
                    + "<OverAll>"
                        + "<Records>" + Convert.ToString(collection["RecordsBOAll"]) + "</Records>"
                        + "<Documents>" + Convert.ToString(collection["DocumentsBOAll"]) + "</Documents>"
                        + "<Activity>" + Convert.ToString(collection["ActivityBOAll"]) + "</Activity>"
                        + "<Counterparty>" + Convert.ToString(collection["CounterpartyBOAll"]) + "</Counterparty>"
                        + "<Reports>" + Convert.ToString(collection["ReportsBOAll"]) + "</Reports>"
                    + "</OverAll>"
                    + "<Share>"
                        + "<Records>" + Convert.ToString(collection["RecordsBO"]) + "</Records>"
                        + "<Documents>" + Convert.ToString(collection["DocumentsBO"]) + "</Documents>"
                        + "<Activity>" + Convert.ToString(collection["ActivityBO"]) + "</Activity>"
                        + "<Counterparty>" + Convert.ToString(collection["CounterpartyBO"]) + "</Counterparty>"
                        + "<Reports>" + Convert.ToString(collection["ReportsBO"]) + "</Reports>"
                    + "</Share>"
                + "</BusinessOwners>";

                // Approvers, business users and guests have only a Share block. Approvers and
                // business users cover Records, Documents and Activity, and guests cover Documents
                // alone.
                String approvers = "<Approvers>"
                    + "<Share>"
                        + "<Records>" + Convert.ToString(collection["RecordsAR"]) + "</Records>"
                        + "<Documents>" + Convert.ToString(collection["DocumentsAR"]) + "</Documents>"
                        + "<Activity>" + Convert.ToString(collection["ActivityAR"]) + "</Activity>"
                    + "</Share>"
                + "</Approvers>";

                String businessUsers = "<BusinessUsers>"
                    + "<Share>"
                        + "<Records>" + Convert.ToString(collection["RecordsBU"]) + "</Records>"
                        + "<Documents>" + Convert.ToString(collection["DocumentsBU"]) + "</Documents>"
                        + "<Activity>" + Convert.ToString(collection["ActivityBU"]) + "</Activity>"
                    + "</Share>"
                + "</BusinessUsers>";

                String guest = "<Guest>"
                    + "<Share>"
                        + "<Documents>" + Convert.ToString(collection["DocumentsGuest"]) + "</Documents>"
                    + "</Share>"
                + "</Guest>";

                // Each role's XML is stored as a separate string property on the entity.
                rolesAndPermission.Administartors = administrators;
                rolesAndPermission.Managers = managers;
                rolesAndPermission.BusinessOwners = businessOwners;
                rolesAndPermission.Approvers = approvers;
                rolesAndPermission.BusinessUsers = businessUsers;
                rolesAndPermission.Guest = guest;

                // Created and Modified are both set to the current UTC time on every save.
                rolesAndPermission.Created = DateTime.UtcNow;
                // CreatedBy comes from the posted "UserName" field, while ModifiedBy comes from
                // the decoded session user name.
                rolesAndPermission.CreatedBy = Convert.ToString(collection["UserName"]);
                rolesAndPermission.Modified = DateTime.UtcNow;
                rolesAndPermission.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                // Saving is keyed only by the posted RowKey; the session account ID is not passed.
                _permissionManager.SaveRolePermission(rowKey, rolesAndPermission);

                return Json(new { IsSuccess = true, Message = "Saved" });
            }
            catch (Exception e)
            {
                eContracts365ErrorLog curLog = new eContracts365ErrorLog();
                // The error log reads Session["AccountID"] directly, since this action never
                // checked the session before the try block.
                curLog.LogError(e, "SettingsController : UpdateRolePermission", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Server.ToString());

                return Json(e.Message, JsonRequestBehavior.AllowGet);
            }
        }
        #endregion

        #region "Get Report Details"
        /// <summary>
        /// Returns the reports page with no model.
        /// </summary>
        public ActionResult Reports()
        {
            return View();
        }
        #endregion

        #region "Get Report"
        /// <summary>
        /// Returns one custom report for the session tenant as JSON, with GET allowed so the page
        /// can fetch it directly. Without a session account it returns the string "Not Found"; on
        /// failure it returns the exception message. Both replies use the same JSON shape as
        /// success, so callers must tell them apart by content.
        /// </summary>
        public ActionResult GetReportDetails(string reportID)
        {
            if (Session["AccountID"] != null)
            {
                LookupValuesManager _report = new LookupValuesManager();
                ReportsEntity reports = null;

                try
                {
                    // The report is looked up by the given report ID within the session tenant, so
                    // IDs from other tenants are not read here.
                    reports = _report.GetReportDetails(Convert.ToString(Session["AccountID"]), reportID);
                    return Json(reports, JsonRequestBehavior.AllowGet);
                }
                catch (Exception e)
                {
                    eContracts365ErrorLog curLog = new eContracts365ErrorLog();
                    // Failures are logged under the Report module rather than Settings.
                    curLog.LogError(e, "SettingsController : GetReportDetails", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Report.ToString(), LogType.Server.ToString());

                    return Json(e.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
        #endregion

        #region "Update Custom Report"
        /// <summary>
        /// Updates a custom report from posted fields, identified by the posted RowKey within the
        /// session tenant.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult UpdateReport(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    LookupValuesManager _lkManager = new LookupValuesManager();
                    // A new entity is filled with only title, filters, columns and audience.
                    // Missing form fields give null values, and other report properties are left
                    // at their defaults in what is passed to UpdateReport.
                    ReportsEntity custReport = new ReportsEntity();
                    custReport.ReportTitle = collection["ReportTitle"];
                    custReport.ReportFilters = collection["ReportFilters"];
                    custReport.ReportColumns = collection["ReportColumns"];
                    custReport.Audience = collection["Audience"];
                    // The RowKey is read from the form, not from the entity, and is passed
                    // separately to the update.
                    _lkManager.UpdateReport(Convert.ToString(Session["AccountID"]), collection["RowKey"], custReport);

                    // Success is the plain JSON string "Saved", not the IsSuccess object used by
                    // UpdateGlobalContractOwners.
                    return Json("Saved");
                }
                catch (Exception e)
                {
                    eContracts365ErrorLog curLog = new eContracts365ErrorLog();
                    curLog.LogError(e, "SettingsController : UpdateReport", Session["AccountID"].ToString(), LogPriority.Medium.ToString(), ModuleType.Report.ToString(), LogType.Server.ToString());
                    return Json(e.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // Without a session account nothing is updated, and the client receives this
                // message as a JSON string.
                return Json("Account ID Not Available");
            }
        }
        #endregion
    }
}
