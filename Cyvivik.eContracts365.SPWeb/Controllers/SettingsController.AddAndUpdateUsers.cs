#region Header

/*
 Title		: Settings controller
 Description : Controller class for Settings
 */

#endregion Header

#region vNext using

using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.General;
using System.Web;
using Cyvivik.eContracts365.StorageHandler;
using System.Text;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Security;

#endregion vNext using

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        
        /// <summary>
        /// Imports directory groups into an account's user table and edits single users, backed by
        /// AccountManager, table storage and the "relationaldata" queue. AddUserGroups stores one
        /// group row per posted group and builds two lists of member rows: new members to insert
        /// and stored members whose group names need merging. It writes both lists in bulk, then
        /// queues a NewCoreUser message naming only the new members. GetUserDetail returns one
        /// stored user as JSON. UpdateUser overwrites a stored user from form fields, then queues
        /// two messages: one for the enabled and global-owner changes, one for the business-area
        /// access changes. It also records a user activity.
        /// </summary>
        [HttpPost]
        #region Add User Groups

        //This function will be used to add User groups 
        [AntiForgeryToken]
        public ActionResult AddUserGroups(IEnumerable<O365UserGroupsEntity> oADUserGroups)
        {
            // Every action requires an AccountID in session; it is the partition passed to every
            // storage and manager call below.
            if (Session["AccountID"] != null)
            {
                try
                {
                    AccountManager.AccountManager accountManager = new AccountManager.AccountManager();
                    // Only individual users are kept; group rows are filtered out so that a member
                    // email is never matched against a group's O365EmailID.
                    IEnumerable<UsersEntity> users = accountManager.GetUsersAndGroups(Convert.ToString(Session["AccountID"]));
                    users = users.Where(u => u.IsGroup != "Yes");
                    // notExistingUsers collects rows to insert and existingUsers collects stored
                    // rows to merge; both are written only after all groups are processed.
                    List<UsersEntity> notExistingUsers = new List<UsersEntity>();
                    List<UsersEntity> existingUsers = new List<UsersEntity>();
                    // Collects the O365 email of each newly created member, each followed by ";",
                    // for the queue message at the end.
                    string userIdsToSendMessage = "";

                    QueueStorageHandler qSHandler = new QueueStorageHandler("relationaldata");
                    TableStorageHandler tableStroageHandler = new TableStorageHandler();
                    foreach (O365UserGroupsEntity oADUserGroup in oADUserGroups)
                    {
                        // A group is stored as a UsersEntity row with IsGroup "Yes", and its name
                        // is used as its user name, O365 email and O365 user ID.
                        UsersEntity group = new UsersEntity();

                        group.UserName = oADUserGroup.GroupName;
                        group.EmailID = "";
                        group.O365EmailID = oADUserGroup.GroupName;
                        group.O365UserID = oADUserGroup.GroupName;
                        group.UserType = "Business User";
                        group.IsEnabled = "Yes";
                        group.IsProfileCreated = "Yes";

                        group.Created = DateTime.UtcNow;
                        group.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        group.Modified = DateTime.UtcNow;
                        group.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        group.IsGroup = "Yes";
                        group.IsPermissionCustomised = "No";
                        // Holds the user names of every posted member, new or already stored,
                        // joined by ";".
                        string usersList = "";
                        if (oADUserGroup.Users != null && oADUserGroup.Users.Count() > 0)
                        {
                            foreach (O365UsersEntity oUser in oADUserGroup.Users)
                            {
                                usersList = usersList + oUser.UserName + ";";
                                // A member counts as new only if its email matches neither a
                                // stored user nor a member already queued for insert. Matching
                                // uses string ==, so it is exact and case-sensitive.
                                if (users.Where(u => u.O365EmailID == oUser.EmailID).FirstOrDefault() == null && notExistingUsers.Where(u => u.O365EmailID == oUser.EmailID).FirstOrDefault() == null)
                                {
                                    // A new member starts with this group as its only group name
                                    // and IsProfileCreated "No", unlike the group row, which is
                                    // created with "Yes".
                                    UsersEntity newUser = new UsersEntity();
                                    newUser.UserName = oUser.UserName;
                                    newUser.EmailID = oUser.EmailID;
                                    newUser.O365EmailID = oUser.EmailID;
                                    newUser.O365UserID = oUser.O365UserID;
                                    newUser.UserType = "Business User";
                                    newUser.IsEnabled = "Yes";
                                    newUser.IsProfileCreated = "No";

                                    newUser.Created = DateTime.UtcNow;
                                    newUser.CreatedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    newUser.Modified = DateTime.UtcNow;
                                    newUser.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                    newUser.IsGroup = "No";
                                    newUser.IsPermissionCustomised = "No";
                                    newUser.GroupNames = group.UserName;
                                    // Only members created here are added to the message list;
                                    // stored members that merely gain a group are not.
                                    userIdsToSendMessage = userIdsToSendMessage + newUser.O365EmailID + ";";

                                    notExistingUsers.Add(newUser);
                                }
                                else
                                {
                                    // The three branches are checked in this order: already picked
                                    // up from an earlier group in this request, stored and not yet
                                    // picked up, or queued as new by an earlier group.
                                    if (existingUsers.Where(u => u.O365EmailID == oUser.EmailID).FirstOrDefault() != null)
                                    {
                                        UsersEntity existingUser = existingUsers.Where(u => u.O365EmailID == oUser.EmailID).FirstOrDefault();
                                        if (existingUser != null)
                                        {
                                            // The row is removed and added back after its group
                                            // names are updated, so each email appears in
                                            // existingUsers once.
                                            existingUsers.Remove(existingUser);
                                            if (!string.IsNullOrEmpty(existingUser.GroupNames))
                                            {
                                                // Appending and then taking Distinct keeps group
                                                // names unique. For example, "Legal;Sales" plus
                                                // "Sales" gives "Legal;Sales;Sales", which becomes
                                                // "Legal;Sales".
                                                existingUser.GroupNames = existingUser.GroupNames + ";" + group.UserName;
                                                List<string> groupNames = existingUser.GroupNames.Split(';').ToList<string>();
                                                existingUser.GroupNames = string.Join(";", groupNames.Distinct().ToArray());
                                            }
                                            else
                                            {
                                                existingUser.GroupNames = group.UserName;
                                            }
                                            existingUser.Modified = DateTime.UtcNow;
                                            existingUser.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                            existingUsers.Add(existingUser);
                                        }

                                    }
                                    else if (users.Where(u => u.O365EmailID == oUser.EmailID).FirstOrDefault() != null)
                                    {
                                        UsersEntity existingUser = users.Where(u => u.O365EmailID == oUser.EmailID).FirstOrDefault();

                                        // A stored user whose permissions are customised is left
                                        // untouched. It is not added to existingUsers, so a later
                                        // group cannot pick it up through the first branch either.
                                        if (existingUser != null && existingUser.IsPermissionCustomised != "Yes")
                                        {
                                            if (!string.IsNullOrEmpty(existingUser.GroupNames))
                                            {
                                                existingUser.GroupNames = existingUser.GroupNames + ";" + group.UserName;
                                                List<string> groupNames = existingUser.GroupNames.Split(';').ToList<string>();
                                                existingUser.GroupNames = string.Join(";", groupNames.Distinct().ToArray());
                                            }
                                            else
                                            {
                                                existingUser.GroupNames = group.UserName;
                                            }
                                            existingUser.Modified = DateTime.UtcNow;
                                            existingUser.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                            existingUsers.Add(existingUser);
                                        }
                                    }
                                    else if (notExistingUsers.Where(u => u.O365EmailID == oUser.EmailID).FirstOrDefault() != null)
                                    {
                                        UsersEntity pendingUser = notExistingUsers.Where(u => u.O365EmailID == oUser.EmailID).FirstOrDefault();
                                        // The new member's GroupNames is never empty here, because
                                        // it was set on creation, so the append and Distinct step
                                        // can run without a null check.
                                        List<string> groupNames = (pendingUser.GroupNames + ";" + group.UserName).Split(';').ToList<string>();
                                        pendingUser.GroupNames = string.Join(";", groupNames.Distinct().ToArray());
                                    }
                                }
                            }
                        }
                        // Removes the trailing separator, for example "Ann;Bob;" becomes
                        // "Ann;Bob". A group with no members gets an empty list.
                        usersList = usersList.TrimEnd(';');
                        group.GroupUsers = usersList;
                        // The member list is stored as UTF-8 bytes in GroupUsersInBytes, and the
                        // string property is cleared before saving, so only the byte field holds
                        // it.
                        group.GroupUsersInBytes = Encoding.UTF8.GetBytes(Convert.ToString(group.GroupUsers != null ? group.GroupUsers : ""));
                        group.GroupUsers = "";
                        // Each group row is saved as soon as it is built, before any member rows
                        // are written. If a later step fails, the groups already saved remain.
                        accountManager.AddUser(Convert.ToString(Session["AccountID"]), group);
                    }

                    // New members go through insert-or-merge and stored members through merge, so
                    // a stored row is only updated and never created here.
                    tableStroageHandler.InsertOrMergeBulk("Users", notExistingUsers.AsEnumerable(), true);
                    tableStroageHandler.MergeBulk("Users", existingUsers.AsEnumerable(), true);

                    // The message is sent only when at least one member was new. Its EmailID holds
                    // all their emails, separated by ";" and ending with a trailing ";".
                    if (!string.IsNullOrEmpty(userIdsToSendMessage))
                    {
                        string xmldata = "";
                        xmldata += "<Message>";
                        xmldata += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                        xmldata += "<EmailID>" + userIdsToSendMessage + "</EmailID>";
                        xmldata += "<RelationalData>NewCoreUser</RelationalData>";
                        xmldata += "</Message>";
                        qSHandler.InsertMessage(xmldata);
                    }                

                    // On success the caller gets the plain string "Saved". On failure it gets the
                    // exception message, and without a session it gets an object with Success
                    // false, so clients must handle three response shapes.
                    return Json("Saved");
                }
                catch (Exception ex)
                {
                    // The error is logged against the session's account before the exception
                    // message is returned as the JSON body.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : AddUserGroups", Session["AccountID"].ToString(), LogPriority.Error.ToString(), ModuleType.Web.ToString(),
                                                           LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(new { Success = false, Message = "Account ID Not Available" });
            }
        }
        #endregion Add User Groups

        [HttpGet]
        #region Get User

        //This function will be used to get user
        public ActionResult GetUserDetail(string userID)
        {
            // Without a session the caller receives the string "Not Found" rather than a user
            // object.
            if (Session["AccountID"] != null)
            {
                AccountManager.AccountManager accountManager = new AccountManager.AccountManager();
                UsersEntity user = null;
                try
                {
                    // The user is looked up by ID within the session's account; the two remaining
                    // arguments are passed as empty strings.
                    user = accountManager.GetUserDetails(Convert.ToString(Session["AccountID"]), userID, "", "");
                }
                catch (Exception ex)
                {
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : GetUserDetail", Session["AccountID"].ToString(), LogPriority.Error.ToString(), ModuleType.Web.ToString(),
                                                           LogType.Error.ToString());
                    // A lookup failure is logged and its message returned as the JSON body in
                    // place of a user.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }

                return Json(user, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
        }
        #endregion Get User

        [HttpPut]
        #region Update User

        //This function will be used to update user
        [AntiForgeryToken]
        public ActionResult UpdateUser(FormCollection collection)
        {
            if (Session["AccountID"] != null)
            {
                try
                {
                    AccountManager.AccountManager accountManager = new AccountManager.AccountManager();

                    // RowKey from the form identifies the stored user to load and later to update.
                    string userID = Convert.ToString(collection["RowKey"]);
                    string businessArea = Convert.ToString(collection["BusinessArea"]);
                    UsersEntity user = accountManager.GetUserDetails(Convert.ToString(Session["AccountID"]), userID, "", "");

                    // The previous access values are captured before the form overwrites them,
                    // with null changed to "", so the access-change message can carry before and
                    // after values for each level.
                    string prevOwnerOfBA = "";
                    if (!string.IsNullOrEmpty(user.OwnerOfBusinessAreas))
                    {
                        prevOwnerOfBA = user.OwnerOfBusinessAreas;
                    }

                    string prevFullControlBA = "";
                    if (!string.IsNullOrEmpty(user.BusinessArea))
                    {
                        prevFullControlBA = user.BusinessArea;
                    }

                    string prevContributeBA = "";
                    if (!string.IsNullOrEmpty(user.BusinessAreaContribute))
                    {
                        prevContributeBA = user.BusinessAreaContribute;
                    }

                    string prevReadBA = "";
                    if (!string.IsNullOrEmpty(user.BusinessAreaRead))
                    {
                        prevReadBA = user.BusinessAreaRead;
                    }

                    // The previous user type is kept to detect whether the global contract owner
                    // role was added or removed.
                    string prevUserType = Convert.ToString(user.UserType);
                    UsersEntity updatedUser = new UsersEntity();
                    // From here user and updatedUser are the same object. Later reads of user,
                    // such as UserName in the first message, therefore see the form values;
                    // O365EmailID is not set from the form and keeps its stored value.
                    updatedUser = user;
                    // Every property assigned below is replaced by the form value. A field missing
                    // from the form becomes null, because Convert.ToString on a null string
                    // returns null.
                    updatedUser.UserName = Convert.ToString(collection["UserName"]);
                    updatedUser.BusinessArea = businessArea;

                    updatedUser.OwnerOfBusinessAreas = Convert.ToString(collection["OwnerOfBusinessAreas"]);
                    updatedUser.BusinessAreaContribute = Convert.ToString(collection["BusinessAreaContribute"]);
                    updatedUser.BusinessAreaRead = Convert.ToString(collection["BusinessAreaRead"]);
                    updatedUser.PermOnCounterparty = Convert.ToString(collection["PermOnCounterparty"]);
                    updatedUser.PermOnDocuments = Convert.ToString(collection["PermOnDocuments"]);

                    updatedUser.Designation = Convert.ToString(collection["Designation"]);
                    updatedUser.ReportsTo = Convert.ToString(collection["ReportsTo"]);
                    updatedUser.AddressLine1 = Convert.ToString(collection["AddressLine1"]);
                    updatedUser.AddressLine2 = Convert.ToString(collection["AddressLine2"]);
                    updatedUser.City = Convert.ToString(collection["City"]);
                    updatedUser.Country = Convert.ToString(collection["Country"]);
                    updatedUser.UserRoleSetting = Convert.ToString(collection["UserRoleSetting"]);
                    updatedUser.EmailID = Convert.ToString(collection["EmailID"]);
                    updatedUser.PhoneNo1 = Convert.ToString(collection["PhoneNo1"]);
                    updatedUser.PhoneNo2 = Convert.ToString(collection["PhoneNo2"]);
                    updatedUser.Assignment = Convert.ToString(collection["Assignment"]);
                    updatedUser.Role = Convert.ToString(collection["Role"]);
                    updatedUser.UserType = Convert.ToString(collection["UserType"]);
                    updatedUser.Modified = DateTime.UtcNow;
                    updatedUser.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    updatedUser.IsEnabled = Convert.ToString(collection["IsEnabled"]);

                    // The user record is saved before the queue messages and the activity entry.
                    // If a later step throws, the update stays saved while the caller still
                    // receives an error message.
                    accountManager.UpdateUser(Convert.ToString(Session["AccountID"]), userID, updatedUser);

                    string globalContractOwnerChanged = "None";
                    // The role is detected by substring search on UserType, so UserType must be
                    // present in the form. For example, "Global Contract Owner" before and
                    // "Business User" after gives "Removed"; the reverse gives "Added"; anything
                    // else stays "None".
                    if (prevUserType.Contains("Global Contract Owner") && !updatedUser.UserType.Contains("Global Contract Owner"))
                    {
                        globalContractOwnerChanged = "Removed";
                    }
                    else if (!prevUserType.Contains("Global Contract Owner") && updatedUser.UserType.Contains("Global Contract Owner"))
                    {
                        globalContractOwnerChanged = "Added";
                    }

                    //If user enabled status changes, account will get updated
                    QueueStorageHandler qSHandler = new QueueStorageHandler("relationaldata");
                    string xmldata = "";
                    xmldata += "<Message>";
                    xmldata += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                    // Free-text values are passed through SecurityElement.Escape so characters
                    // such as "&" or "<" do not break the hand-built XML. A null value produces an
                    // empty element.
                    xmldata += "<UserName>" + SecurityElement.Escape(user.UserName) + "</UserName>";
                    xmldata += "<EmailID>" + user.O365EmailID + "</EmailID>";
                    // IsEnabled and the global owner flag are both sent in this message, so a
                    // consumer can apply either change from it.
                    xmldata += "<IsEnabled>" + updatedUser.IsEnabled + "</IsEnabled>";
                    xmldata += "<UserID>" + updatedUser.RowKey + "</UserID>";
                    xmldata += "<GlobalContractOwner>" + globalContractOwnerChanged + "</GlobalContractOwner>";
                    xmldata += "<RelationalData>UpdateCoreUser</RelationalData>";
                    xmldata += "</Message>";
                    qSHandler.InsertMessage(xmldata);


                    //If user accountsBusinessArea changes, accountsAssignment will get updated
                    QueueStorageHandler qSHandler1 = new QueueStorageHandler("relationaldata");
                    string xmldata1 = "";
                    xmldata1 += "<Message>";
                    xmldata1 += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                    xmldata1 += "<UserName>" + SecurityElement.Escape(updatedUser.UserName) + "</UserName>";
                    // Each access level is sent as a Prev and Cur pair: owner, full control,
                    // contribute and read.
                    xmldata1 += "<PrevBAOwner>" + SecurityElement.Escape(prevOwnerOfBA) + "</PrevBAOwner>";
                    xmldata1 += "<CurBAOwner>" + SecurityElement.Escape(updatedUser.OwnerOfBusinessAreas) +"</CurBAOwner>";
                    xmldata1 += "<PrevBAFull>" + SecurityElement.Escape(prevFullControlBA) + "</PrevBAFull>";
                    xmldata1 += "<CurBAFull>" + SecurityElement.Escape(updatedUser.BusinessArea) + "</CurBAFull>";
                    xmldata1 += "<PrevBACont>" + SecurityElement.Escape(prevContributeBA) + "</PrevBACont>";
                    xmldata1 += "<CurBACont>" + SecurityElement.Escape(updatedUser.BusinessAreaContribute) + "</CurBACont>";
                    xmldata1 += "<PrevBARead>" + SecurityElement.Escape(prevReadBA) + "</PrevBARead>";
                    xmldata1 += "<CurBARead>" + SecurityElement.Escape(updatedUser.BusinessAreaRead) + "</CurBARead>";
                    xmldata1 += "<RelationalData>UserAreaAccessUpdated</RelationalData>";
                    xmldata1 += "</Message>";
                    qSHandler1.InsertMessage(xmldata1);

                    // An activity entry is written against the session's account for the user that
                    // made the edit. It is written last, after both messages are queued.
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Update";
                    userActivity.Activity = "Edit user:" + updatedUser.UserName;
                    userActivity.Object = "User";
                    userActivity.ObjectID = updatedUser.RowKey;
                    userActivity.ParentObject = "Settings";
                    userActivity.ParentObjectID = "";
                    userActivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    new UserActivityManager().CreateUserActivity(Convert.ToString(Session["AccountID"]), userActivity);

                    // Success returns an object with Success true; a failure returns only the
                    // exception message, and a missing session returns Success false.
                    return Json(new { Success = true, Message = "Saved" });
                }
                catch (Exception ex)
                {
                    // Errors from loading, saving, queueing or logging the activity all end here,
                    // are logged, and their message is returned to the caller.
                    new eContracts365ErrorLog().LogError(ex, "SettingsController : UpdateUser", Session["AccountID"].ToString(), LogPriority.Error.ToString(), ModuleType.Web.ToString(),
                                                           LogType.Error.ToString());
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                return Json(new { Success = false, Message = "Account ID Not Available" });
            }
        }
        #endregion Update User
    }
}
