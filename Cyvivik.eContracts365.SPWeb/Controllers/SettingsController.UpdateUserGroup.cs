/*
 * Applies an edit to one user group of the session's tenant and passes the change on to every
 * member account that the group's permissions govern. The action loads all users and groups once,
 * finds the group by the posted RowKey, and decodes its stored member list. For each qualifying
 * member it merges business-area access from the member's other groups, the member's own record
 * and the posted form. It then recomputes the member's user type, saves the member and queues
 * messages to the "relationaldata" queue. Last, it queues one group-level message, overwrites the
 * group's own record from the form and logs the activity.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using System.Collections.Generic;
using System;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.TableEntities;
using System.Linq;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    [HandleError(View = "Error")]
    public partial class SettingsController : Controller
    {
        /// <summary>
        /// Returns JSON in each case. A missing session account gives Successful = false. A
        /// completed run gives Successful = true, and so does a posted RowKey that matches no
        /// entry, in which case nothing is written. Any exception is logged and only its message
        /// string is returned. Fields read from the form are RowKey, UserName, UserType, IsEnabled,
        /// BusinessArea, BusinessAreaContribute, BusinessAreaRead, OwnerOfBusinessAreas,
        /// OwnerOfContractAreas, PermOnCounterparty and PermOnDocuments.
        /// </summary>
        [AntiForgeryToken]
        [HttpPut]
        public ActionResult UpdateUserGroup(FormCollection collection)
        {
            // Every store call below is scoped to this tenant ID, so the work runs only when the
            // session carries one. The catch block can therefore read Session["AccountID"] with
            // ToString without a null check.
            if (Session["AccountID"] != null)
            {
                // Member records are written one by one inside this try. If an exception stops the
                // loop partway, the members already saved and queued stay changed, and the group
                // record itself is not updated.
                try
                {
                    //log the activity for update user
                    UserActivityManager uam = new UserActivityManager();

                    // One AccountManager instance serves the initial read and every UpdateUser
                    // call, for members and for the group.
                    AccountManager.AccountManager am = new AccountManager.AccountManager();
                    // RowKey identifies the group being edited. It is matched against the RowKey
                    // of every loaded entry, users and groups alike.
                    string userID = Convert.ToString(collection["RowKey"]);
                    // The posted full-access area list is read once here because both the member
                    // merge and the final group update use it.
                    string strBusinessAreaFull = Convert.ToString(collection["BusinessArea"]);
                    #region GroupProcessing
                    // The tenant's users and groups are loaded in a single call. All later lookups
                    // (group, members, other groups) filter this same sequence in memory, not the
                    // store.
                    IEnumerable<UsersEntity> entity = am.GetUsersAndGroups(Convert.ToString(Session["AccountID"]));

                    // Holds only entries whose IsGroup is not "Yes", so member names from the
                    // group are resolved against user accounts and never against other groups.
                    List<UsersEntity> entitysTmp = entity.Where(u => u.IsGroup != "Yes").ToList();

                    // The lookup does not check IsGroup; any entry whose RowKey equals the posted
                    // value is treated as the group. If none matches, the whole region is skipped
                    // and the action still reports success.
                    UsersEntity Group = entity.Where(u => u.RowKey == userID).FirstOrDefault();
                    if (Group != null)
                    {
                        // Compares the group's stored UserType with the posted one for "Global
                        // Contract Owner". The result is "Removed" when the group had it and the
                        // form drops it, "Added" when the form introduces it, and otherwise
                        // "None". Contains is a substring check on the whole type string.
                        string objusertype = "None";
                        if (Group.UserType.Contains("Global Contract Owner"))//Removed
                        {
                            if (!Convert.ToString(collection["UserType"]).Contains("Global Contract Owner"))
                            {
                                objusertype = "Removed";
                            }
                        }
                        else //Added
                        {
                            if (Convert.ToString(collection["UserType"]).Contains("Global Contract Owner"))
                            {
                                objusertype = "Added";
                            }
                        }


                        // Group membership is stored as bytes. It is decoded as UTF-8 into one
                        // ';'-separated string of user names.
                        byte[] groupUsersInBytes = Group.GroupUsersInBytes;
                        // A null byte array becomes an empty string, so a group without stored
                        // members skips all per-member work and the group-level queue message.
                        var groupUsers = groupUsersInBytes != null ? System.Text.Encoding.UTF8.GetString(groupUsersInBytes) : "";


                        // Only when members exist are the member updates and the
                        // UpdateUserTypeByUserGroup message produced. The group record itself is
                        // still updated further down either way.
                        if (!string.IsNullOrEmpty(groupUsers))
                        {
                            // Each name is trimmed so that "alice; bob" and "alice;bob" yield the
                            // same members. An empty segment, such as one from a trailing ';',
                            // matches no user name unless a user's trimmed name is empty.
                            var lstgroupUsers = groupUsers.Split(';').Select(p => p.Trim()).ToList();

                            //assigned users of group
                            var usersAssignedtoGroup = "<Message>";
                            // This XML message collects every processed member as "name~type;"
                            // inside UserDetails and is finished and queued once after the loop.
                            // The tenant ID is inserted without escaping.
                            usersAssignedtoGroup = usersAssignedtoGroup + "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>" + "<UserDetails>";
                            // Members are processed one after another. Each pass reads its own
                            // member record, and later passes do not see earlier passes' results
                            // because only the member itself is changed and saved.
                            foreach (var groupuser in lstgroupUsers)
                            {
                                // A member is processed only if a non-group account has that
                                // trimmed user name and that account's IsPermissionCustomised is
                                // not "Yes". Accounts with customised permissions are left
                                // untouched by group edits.
                                if (entitysTmp.Where(u => u.UserName.Trim() == groupuser.Trim()).FirstOrDefault() != null && entitysTmp.Where(u => u.UserName.Trim() == groupuser.Trim()).FirstOrDefault().IsPermissionCustomised != "Yes")
                                {
                                    bool isGCOCustomusertype = false;

                                    // The Global Contract Owner decision is reset for each member
                                    // and recomputed below from that member's other groups and
                                    // current type. The group-level value computed earlier is
                                    // overwritten before any use here.
                                    objusertype = "None";
                                    // The member's email is used as the key for a second lookup
                                    // over all entries. userTmp is the record that will be
                                    // modified and saved.
                                    string userEmail = entitysTmp.Where(u => u.UserName.Trim() == groupuser.Trim()).FirstOrDefault().O365EmailID;
                                    UsersEntity userTmp = entity.Where(u => u.O365EmailID == userEmail).FirstOrDefault();

                                    // This repeats the customisation check on the email match and
                                    // also skips accounts whose IsEnabled is "No". Disabled
                                    // members are neither changed nor listed in the group message.
                                    if (userTmp != null && userTmp.IsPermissionCustomised != "Yes" && userTmp.IsEnabled != "No")
                                    {
                                        // The flag starts true. Enabled other groups only set it
                                        // true again, so the member is written back with IsEnabled
                                        // = "Yes".
                                        var hasActiveUser = false;
                                        hasActiveUser = true;
                                        // These four accumulators gather, across the member's
                                        // other groups, the areas each level grants: ownership,
                                        // full access, contribute and read. They are later added
                                        // on top of the member's merged values.
                                        string businessAreaFull = string.Empty;
                                        string businessAreaContribute = string.Empty;
                                        string ownerOfBusinessArea = string.Empty;
                                        string businessAreaRead = string.Empty;
                                        // Collects the UserType strings of the member's other
                                        // groups, joined with "; ". It is the start of the
                                        // member's recomputed type list.
                                        string _updatedUserTypeList = "";
                                        // GroupNames is the member's ';'-separated list of group
                                        // names. Each name is trimmed before it is compared or
                                        // looked up.
                                        foreach (string oUserGroupName in userTmp.GroupNames.Split(';').Select(x => x.Trim()).ToArray())
                                        {
                                            // The group being edited is skipped by name, so its
                                            // stored (old) permissions never enter the
                                            // accumulators. Its new permissions come from the
                                            // posted form instead.
                                            if (!string.IsNullOrEmpty(oUserGroupName) && oUserGroupName != Group.UserName)
                                            {

                                                // The group is looked up by UserName in the full
                                                // entry list. Names with no matching entry are
                                                // ignored.
                                                UsersEntity _currentuser = entity.Where(u => u.UserName == oUserGroupName).FirstOrDefault();
                                                if (_currentuser != null)
                                                {   //active group or user account change
                                                    // The same pattern repeats for each of the four area
                                                    // fields. The other group's list is trimmed and
                                                    // re-joined, then either starts the accumulator or
                                                    // is appended after a ';'. Duplicates are kept here
                                                    // and removed after the loop. Example: groups
                                                    // granting "A; B" and "B;C" give "A;B;B;C".
                                                    if (!string.IsNullOrEmpty(_currentuser.OwnerOfBusinessAreas))
                                                    {
                                                        if (string.IsNullOrEmpty(ownerOfBusinessArea))
                                                        {
                                                            ownerOfBusinessArea = string.Join(";", _currentuser.OwnerOfBusinessAreas.Split(';').Select(x => x.Trim()).ToArray());
                                                        }
                                                        else
                                                        {
                                                            ownerOfBusinessArea = ownerOfBusinessArea + ";" + string.Join(";", _currentuser.OwnerOfBusinessAreas.Split(';').Select(x => x.Trim()).ToArray());
                                                        }
                                                    }

                                                    if (!string.IsNullOrEmpty(_currentuser.BusinessArea))
                                                    {
                                                        if (string.IsNullOrEmpty(businessAreaFull))
                                                        {
                                                            businessAreaFull = string.Join(";", _currentuser.BusinessArea.Split(';').Select(x => x.Trim()).ToArray());
                                                        }
                                                        else
                                                        {
                                                            businessAreaFull = businessAreaFull + ";" + string.Join(";", _currentuser.BusinessArea.Split(';').Select(x => x.Trim()).ToArray());
                                                        }
                                                    }

                                                    if (!string.IsNullOrEmpty(_currentuser.BusinessAreaContribute))
                                                    {
                                                        if (string.IsNullOrEmpty(businessAreaContribute))
                                                        {
                                                            businessAreaContribute = string.Join(";", _currentuser.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray());
                                                        }
                                                        else
                                                        {
                                                            businessAreaContribute = businessAreaContribute + ";" + string.Join(";", _currentuser.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray());
                                                        }
                                                    }

                                                    if (!string.IsNullOrEmpty(_currentuser.BusinessAreaRead))
                                                    {
                                                        if (string.IsNullOrEmpty(businessAreaRead))
                                                        {
                                                            businessAreaRead = string.Join(";", _currentuser.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray());
                                                        }
                                                        else
                                                        {
                                                            businessAreaRead = businessAreaRead + ";" + string.Join(";", _currentuser.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray());
                                                        }
                                                    }

                                                    // User types are concatenated with "; " without
                                                    // trimming or dedup. Example: "Business User" and
                                                    // "Global Contract Owner" give "Business User;
                                                    // Global Contract Owner".
                                                    if (_updatedUserTypeList == "")
                                                    {
                                                        _updatedUserTypeList = _currentuser.UserType;
                                                    }
                                                    else
                                                    {
                                                        _updatedUserTypeList = _updatedUserTypeList + "; " + _currentuser.UserType;
                                                    }

                                                    // Records that another group already grants Global
                                                    // Contract Owner. In that case the member keeps the
                                                    // role even if this group loses it, and is not
                                                    // reported as newly added when this group gains it.
                                                    if (_currentuser.UserType.Contains("Global Contract Owner"))
                                                    {
                                                        isGCOCustomusertype = true;
                                                    }
                                                    if (_currentuser.IsEnabled == "Yes")
                                                    {
                                                        hasActiveUser = true;
                                                    }
                                                }
                                            }
                                        }
                                        {
                                            // Per-member decision. The result is "Removed" only if
                                            // this group had the role, the form drops it and no
                                            // other group grants it. It is "Added" only if the
                                            // form grants it, no other group grants it and the
                                            // member's own type lacks it. In every other case the
                                            // value stays "None".
                                            if (Group.UserType.Contains("Global Contract Owner"))//Removed
                                            {
                                                if (!Convert.ToString(collection["UserType"]).Contains("Global Contract Owner"))
                                                {
                                                    if (!isGCOCustomusertype)
                                                    {
                                                        objusertype = "Removed";
                                                    }
                                                }

                                            }
                                            else //Added
                                            {
                                                if (Convert.ToString(collection["UserType"]).Contains("Global Contract Owner") && (!isGCOCustomusertype) && (!userTmp.UserType.Contains("Global Contract Owner"))
                                                    )
                                                {
                                                    objusertype = "Added";
                                                }
                                            }

                                            // The four accumulators are deduplicated after
                                            // trimming. Example: "A;B;B;C" becomes "A;B;C". Empty
                                            // input stays "".
                                            businessAreaContribute = !string.IsNullOrEmpty(businessAreaContribute) ? string.Join(";", businessAreaContribute.Split(';').Select(x => x.Trim()).ToArray().Distinct().ToArray()) : "";
                                            ownerOfBusinessArea = !string.IsNullOrEmpty(ownerOfBusinessArea) ? string.Join(";", ownerOfBusinessArea.Split(';').Select(x => x.Trim()).ToArray().Distinct().ToArray()) : "";
                                            businessAreaFull = !string.IsNullOrEmpty(businessAreaFull) ? string.Join(";", businessAreaFull.Split(';').Select(x => x.Trim()).ToArray().Distinct().ToArray()) : "";
                                            businessAreaRead = !string.IsNullOrEmpty(businessAreaRead) ? string.Join(";", businessAreaRead.Split(';').Select(x => x.Trim()).ToArray().Distinct().ToArray()) : "";


                                            // These hold the member's currently stored area lists,
                                            // trimmed and deduplicated. They are merged with the
                                            // group's old and new permissions below.
                                            string tbusinessAreaContribute = string.Empty;
                                            string towner = string.Empty;
                                            string tbusinessArea = string.Empty;
                                            string tbusinessAreaRead = string.Empty;
                                            if (!string.IsNullOrEmpty(userTmp.OwnerOfBusinessAreas))
                                            {
                                                towner = string.Join(";", userTmp.OwnerOfBusinessAreas.Split(';').Select(x => x.Trim()).ToArray().Distinct().ToArray());
                                            }

                                            if (!string.IsNullOrEmpty(userTmp.BusinessArea))
                                            {
                                                tbusinessArea = string.Join(";", userTmp.BusinessArea.Split(';').Select(x => x.Trim()).ToArray().Distinct().ToArray());
                                            }

                                            if (!string.IsNullOrEmpty(userTmp.BusinessAreaContribute))
                                            {
                                                tbusinessAreaContribute = string.Join(";", userTmp.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray().Distinct().ToArray());
                                            }

                                            if (!string.IsNullOrEmpty(userTmp.BusinessAreaRead))
                                            {
                                                tbusinessAreaRead = string.Join(";", userTmp.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray().Distinct().ToArray());
                                            }

                                            // Ownership merge. Areas the member holds that also
                                            // appear in the group's old owner list are treated as
                                            // coming from the group and dropped; the posted owner
                                            // list is then added. Example: member "A;B;C", group
                                            // "B;C", form "C;D": the overlap is B and C, the
                                            // remainder is A, and the result is "A;C;D".
                                            if (!string.IsNullOrEmpty(towner))
                                            {


                                                if (!string.IsNullOrEmpty(Group.OwnerOfBusinessAreas))
                                                {

                                                    List<string> oUserOwnerOfBusinessAreas = towner.Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();
                                                    List<string> ltOwnerOfBusinessAreas = Group.OwnerOfBusinessAreas.Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();


                                                    // resultset is the overlap between the group's old
                                                    // areas and the member's areas. The following Where
                                                    // keeps only the member's areas that are not in that
                                                    // overlap.
                                                    List<string> resultset = ltOwnerOfBusinessAreas.SelectMany(x => oUserOwnerOfBusinessAreas.Where(y => y == x)).ToList();
                                                    oUserOwnerOfBusinessAreas = oUserOwnerOfBusinessAreas.Where(e => resultset.All(r2 => e != r2)).ToList();

                                                    // If every member area came from the group, the
                                                    // result is just the posted list. Otherwise the
                                                    // remaining areas are kept and the posted ones are
                                                    // appended, deduplicated.
                                                    if (oUserOwnerOfBusinessAreas.Count() > 0)
                                                    {
                                                        var ltobjUserBusinessAreaFullArr = oUserOwnerOfBusinessAreas.Concat(Convert.ToString(collection["OwnerOfBusinessAreas"]).Split(';').Select(x => x.Trim()).ToList().Distinct().ToList()).Distinct().ToList();
                                                        towner = string.Join(";", ltobjUserBusinessAreaFullArr.ToArray());
                                                    }
                                                    else
                                                    {
                                                        var ltobjUserBusinessAreaFullArr2 = Convert.ToString(collection["OwnerOfBusinessAreas"]).Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();
                                                        towner = string.Join(";", ltobjUserBusinessAreaFullArr2.ToArray());
                                                    }
                                                }
                                                else
                                                {
                                                    // When the group had no owner areas, nothing is
                                                    // subtracted. The member's areas and the posted ones
                                                    // are unioned, and empty entries are dropped.
                                                    towner = string.Join(";", (towner + ";" + Convert.ToString(collection["OwnerOfBusinessAreas"])).Split(';').Select(x => x.Trim()).ToList().Distinct().Where(CX => !string.IsNullOrEmpty(CX)).ToList());
                                                }
                                            }
                                            else
                                            {
                                                // A member with no owner areas simply receives the
                                                // posted value as it stands.
                                                towner = Convert.ToString(collection["OwnerOfBusinessAreas"]);
                                            }

                                            // Full-access merge, using the same subtract-then-add
                                            // rule as ownership. It compares against the group's
                                            // old BusinessArea and adds the posted BusinessArea
                                            // held in strBusinessAreaFull.
                                            if (!string.IsNullOrEmpty(tbusinessArea))
                                            {
                                                if (!string.IsNullOrEmpty(Group.BusinessArea))
                                                {
                                                    List<string> oUserbusinessAreaFull = tbusinessArea.Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();
                                                    List<string> ltobjUserBusinessAreaFul = Group.BusinessArea.Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();


                                                    List<string> resultset = ltobjUserBusinessAreaFul.SelectMany(x => oUserbusinessAreaFull.Where(y => y == x)).ToList();
                                                    oUserbusinessAreaFull = oUserbusinessAreaFull.Where(e => resultset.All(r2 => e != r2)).ToList();


                                                    if (oUserbusinessAreaFull.Count() > 0)
                                                    {
                                                        var ltobjUserBusinessAreaFullArr = oUserbusinessAreaFull.Concat(strBusinessAreaFull.Split(';').Select(x => x.Trim()).ToList().Distinct().ToList()).Distinct().ToList();
                                                        tbusinessArea = string.Join(";", ltobjUserBusinessAreaFullArr.ToArray());
                                                    }
                                                    else
                                                    {
                                                        var ltobjUserBusinessAreaFullArr2 = strBusinessAreaFull.Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();
                                                        tbusinessArea = string.Join(";", ltobjUserBusinessAreaFullArr2.ToArray());
                                                    }
                                                }
                                                else
                                                {
                                                    tbusinessArea = string.Join(";", (tbusinessArea + ";" + strBusinessAreaFull).Split(';').Select(x => x.Trim()).ToList().Distinct().Where(CX => !string.IsNullOrEmpty(CX)).ToList());
                                                }
                                            }
                                            else
                                            {
                                                tbusinessArea = strBusinessAreaFull;
                                            }

                                            // Contribute merge with the same rule. The member's
                                            // areas shared with the group's old
                                            // BusinessAreaContribute are dropped and the posted
                                            // BusinessAreaContribute is added.
                                            if (!string.IsNullOrEmpty(tbusinessAreaContribute))
                                            {
                                                if (!string.IsNullOrEmpty(Group.BusinessAreaContribute))
                                                {
                                                    List<string> oUserBusinessAreaContribute = tbusinessAreaContribute.Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();
                                                    List<string> ltBusinessAreaContribute = Group.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();


                                                    List<string> resultset = ltBusinessAreaContribute.SelectMany(x => oUserBusinessAreaContribute.Where(y => y == x)).ToList();
                                                    oUserBusinessAreaContribute = oUserBusinessAreaContribute.Where(e => resultset.All(r2 => e != r2)).ToList();

                                                    if (oUserBusinessAreaContribute.Count() > 0)
                                                    {
                                                        var ltobjUserBusinessAreaFullArr = oUserBusinessAreaContribute.Concat(Convert.ToString(collection["BusinessAreaContribute"]).Split(';').Select(x => x.Trim()).ToList().Distinct().ToList()).Distinct().ToList();
                                                        tbusinessAreaContribute = string.Join(";", ltobjUserBusinessAreaFullArr.ToArray());
                                                    }
                                                    else
                                                    {
                                                        var ltobjUserBusinessAreaFullArr2 = Convert.ToString(collection["BusinessAreaContribute"]).Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();
                                                        tbusinessAreaContribute = string.Join(";", ltobjUserBusinessAreaFullArr2.ToArray());
                                                    }
                                                }
                                                else
                                                {
                                                    tbusinessAreaContribute = string.Join(";", (tbusinessAreaContribute + ";" + Convert.ToString(collection["BusinessAreaContribute"])).Split(';').Select(x => x.Trim()).ToList().Distinct().Where(CX => !string.IsNullOrEmpty(CX)).ToList());

                                                }
                                            }
                                            else
                                            {
                                                tbusinessAreaContribute = Convert.ToString(collection["BusinessAreaContribute"]);
                                            }

                                            // Read merge with the same rule. The member's areas
                                            // shared with the group's old BusinessAreaRead are
                                            // dropped and the posted BusinessAreaRead is added.
                                            if (!string.IsNullOrEmpty(tbusinessAreaRead))
                                            {
                                                if (!string.IsNullOrEmpty(Group.BusinessAreaRead))
                                                {
                                                    List<string> oUserBusinessAreaRead = tbusinessAreaRead.Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();
                                                    List<string> ltUserBusinessAreaRead = Group.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();


                                                    List<string> resultset = ltUserBusinessAreaRead.SelectMany(x => oUserBusinessAreaRead.Where(y => y == x)).ToList();
                                                    oUserBusinessAreaRead = oUserBusinessAreaRead.Where(e => resultset.All(r2 => e != r2)).ToList();

                                                    if (oUserBusinessAreaRead.Count() > 0)
                                                    {
                                                        var ltobjUserBusinessAreaFullArr = oUserBusinessAreaRead.Concat(Convert.ToString(collection["BusinessAreaRead"]).Split(';').Select(x => x.Trim()).ToList().Distinct().ToList()).Distinct().ToList();
                                                        tbusinessAreaRead = string.Join(";", ltobjUserBusinessAreaFullArr.ToArray());
                                                    }
                                                    else
                                                    {
                                                        var ltobjUserBusinessAreaFullArr2 = Convert.ToString(collection["BusinessAreaRead"]).Split(';').Select(x => x.Trim()).ToList().Distinct().ToList();
                                                        tbusinessAreaRead = string.Join(";", ltobjUserBusinessAreaFullArr2.ToArray());
                                                    }

                                                }
                                                else
                                                {
                                                    tbusinessAreaRead = string.Join(";", (tbusinessAreaRead + ";" + Convert.ToString(collection["BusinessAreaRead"])).Split(';').Select(x => x.Trim()).ToList().Distinct().Where(CX => !string.IsNullOrEmpty(CX)).ToList());

                                                }

                                            }
                                            else
                                            {
                                                tbusinessAreaRead = Convert.ToString(collection["BusinessAreaRead"]);
                                            }

                                            // Removes from the member's type every type the
                                            // group's old UserType granted, except "Business
                                            // User". The posted type is added back later, so the
                                            // member ends with the group's new types. Example:
                                            // member "Business User; Global Contract Owner; X"
                                            // with group "Global Contract Owner" gives "Business
                                            // User; X".
                                            if (!string.IsNullOrEmpty(userTmp.UserType))
                                            {
                                                var _updatedUserTypeList2 = userTmp.UserType;
                                                foreach (var xtype2 in Group.UserType.Split(';').Select(x => x.Trim()))
                                                {
                                                    if (!string.IsNullOrEmpty(xtype2) && xtype2 != "Business User")
                                                    {
                                                        // The list is deduplicated before List.Remove
                                                        // because Remove deletes only the first occurrence.
                                                        // After dedup that single removal clears the type
                                                        // completely.
                                                        _updatedUserTypeList2 = string.Join("; ", _updatedUserTypeList2.Split(';').Select(x => x.Trim()).ToArray().Distinct().ToArray());
                                                        var _updatedUserTypeListArr2 = _updatedUserTypeList2.Split(';').Select(x => x.Trim()).ToList();
                                                        _updatedUserTypeListArr2.Remove(xtype2);
                                                        _updatedUserTypeList2 = string.Join("; ", _updatedUserTypeListArr2.ToArray().Distinct().ToArray());
                                                    }
                                                }

                                                userTmp.UserType = _updatedUserTypeList2;
                                            }


                                            //check if any owner business area, remove duplicate
                                            if (!string.IsNullOrEmpty(towner))
                                            {
                                                // Areas granted by the member's other groups are
                                                // added to each merged list, with empties dropped
                                                // and duplicates removed. If the merged list is
                                                // empty, the other groups' list is used as is.
                                                towner = towner + ";" + ownerOfBusinessArea;
                                                towner = string.Join(";", towner.Split(';').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList().ToArray());
                                            }
                                            else
                                            {
                                                towner = ownerOfBusinessArea;
                                            }

                                            //check if any business area full, remove duplicate
                                            if (!string.IsNullOrEmpty(tbusinessArea))
                                            {
                                                tbusinessArea = tbusinessArea + ";" + businessAreaFull;
                                                tbusinessArea = string.Join(";", tbusinessArea.Split(';').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList().ToArray());
                                            }
                                            else
                                            {
                                                tbusinessArea = businessAreaFull;
                                            }

                                            //check if any Buiness Area Contribute, remove duplicate
                                            if (!string.IsNullOrEmpty(tbusinessAreaContribute))
                                            {
                                                tbusinessAreaContribute = tbusinessAreaContribute + ";" + businessAreaContribute;
                                                tbusinessAreaContribute = string.Join(";", tbusinessAreaContribute.Split(';').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList().ToArray());
                                            }
                                            else
                                            {
                                                tbusinessAreaContribute = businessAreaContribute;
                                            }


                                            //check if any Buiness Area Read, remove duplicate
                                            if (!string.IsNullOrEmpty(tbusinessAreaRead))
                                            {
                                                tbusinessAreaRead = tbusinessAreaRead + ";" + businessAreaRead;
                                                tbusinessAreaRead = string.Join(";", tbusinessAreaRead.Split(';').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList().ToArray());
                                            }
                                            else
                                            {
                                                tbusinessAreaRead = businessAreaRead;
                                            }

                                            // A further trim-and-dedupe pass. Unlike the lines
                                            // above, it does not drop empty entries, so an empty
                                            // segment from posted input can survive here.
                                            towner = !string.IsNullOrEmpty(towner) ? string.Join(";", towner.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";
                                            tbusinessArea = !string.IsNullOrEmpty(tbusinessArea) ? string.Join(";", tbusinessArea.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";
                                            tbusinessAreaContribute = !string.IsNullOrEmpty(tbusinessAreaContribute) ? string.Join(";", tbusinessAreaContribute.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";
                                            tbusinessAreaRead = !string.IsNullOrEmpty(tbusinessAreaRead) ? string.Join(";", tbusinessAreaRead.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";


                                            // Precedence pass. An area keeps only its highest
                                            // level, in the order owner, full, contribute, read.
                                            // Example: owner "A", full "A;B", contribute "B;C",
                                            // read "A;C;D" give full "B", contribute "C" and read
                                            // "D". The list grows level by level with the areas
                                            // already assigned.
                                            List<string> tmpallbusinessAreaContributeFull = !string.IsNullOrEmpty(towner) ? towner.Split(';').ToList() : null;

                                            if (!string.IsNullOrEmpty(tbusinessArea))
                                            {
                                                if (tmpallbusinessAreaContributeFull != null && tmpallbusinessAreaContributeFull.Count() > 0)
                                                {
                                                    List<string> ltbusinessAreaFull = tbusinessArea.Split(';').ToList();

                                                    List<string> resultset = tmpallbusinessAreaContributeFull.SelectMany(x => ltbusinessAreaFull.Where(y => y == x)).ToList();
                                                    ltbusinessAreaFull = ltbusinessAreaFull.Where(e => resultset.All(r2 => e != r2)).ToList();

                                                    // If every full-access area is already owned, full
                                                    // access becomes "" and the running list stays
                                                    // unchanged. Otherwise the surviving areas are
                                                    // appended so that lower levels exclude them.
                                                    tbusinessArea = ltbusinessAreaFull.Count() > 0 ? string.Join(";", ltbusinessAreaFull.ToArray()) : "";
                                                    tmpallbusinessAreaContributeFull = ltbusinessAreaFull.Count() > 0 ? tmpallbusinessAreaContributeFull.Concat(ltbusinessAreaFull).ToList() : tmpallbusinessAreaContributeFull;
                                                }
                                                else
                                                {
                                                    // With no owner areas there is nothing to subtract,
                                                    // so the running list starts from the full-access
                                                    // areas alone.
                                                    tmpallbusinessAreaContributeFull = !string.IsNullOrEmpty(tbusinessArea) ? tbusinessArea.Split(';').ToList() : null;
                                                }
                                            }


                                            // The variable is reassigned rather than mutated.
                                            // Concat(...).ToList() builds a new list, so the
                                            // earlier variable keeps its own contents.
                                            List<string> tmpallbusinessAreaContribute = tmpallbusinessAreaContributeFull;



                                            // Contribute areas already held at owner or full level
                                            // are removed. The survivors join the running list
                                            // used for the read level.
                                            if (!string.IsNullOrEmpty(tbusinessAreaContribute))
                                            {

                                                if (tmpallbusinessAreaContribute != null && tmpallbusinessAreaContribute.Count() > 0)
                                                {
                                                    List<string> ltBusinessAreaContribute = tbusinessAreaContribute.Split(';').ToList();

                                                    List<string> resultset = tmpallbusinessAreaContribute.SelectMany(x => ltBusinessAreaContribute.Where(y => y == x)).ToList();
                                                    ltBusinessAreaContribute = ltBusinessAreaContribute.Where(e => resultset.All(r2 => e != r2)).ToList();

                                                    tbusinessAreaContribute = ltBusinessAreaContribute.Count() > 0 ? string.Join(";", ltBusinessAreaContribute.ToArray()) : "";
                                                    tmpallbusinessAreaContribute = ltBusinessAreaContribute.Count() > 0 ? tmpallbusinessAreaContribute.Concat(ltBusinessAreaContribute).ToList() : tmpallbusinessAreaContribute;
                                                }
                                                else
                                                {
                                                    tmpallbusinessAreaContribute = !string.IsNullOrEmpty(tbusinessAreaContribute) ? tbusinessAreaContribute.Split(';').ToList() : null;
                                                }
                                            }


                                            List<string> tmpallbusinessAreaContributeReadOnly = tmpallbusinessAreaContribute;


                                            // Read areas already held at any higher level are
                                            // removed. This is the last level, so the extended
                                            // list is not used afterwards.
                                            if (!string.IsNullOrEmpty(tbusinessAreaRead))
                                            {

                                                if (tmpallbusinessAreaContributeReadOnly != null && tmpallbusinessAreaContributeReadOnly.Count() > 0)
                                                {
                                                    List<string> ltUserBusinessAreaRead = tbusinessAreaRead.Split(';').ToList();

                                                    List<string> resultset = tmpallbusinessAreaContributeReadOnly.SelectMany(x => ltUserBusinessAreaRead.Where(y => y == x)).ToList();
                                                    ltUserBusinessAreaRead = ltUserBusinessAreaRead.Where(e => resultset.All(r2 => e != r2)).ToList();

                                                    tbusinessAreaRead = ltUserBusinessAreaRead.Count() > 0 ? string.Join(";", ltUserBusinessAreaRead.ToArray()) : "";
                                                    tmpallbusinessAreaContributeReadOnly = ltUserBusinessAreaRead.Count() > 0 ? tmpallbusinessAreaContributeReadOnly.Concat(ltUserBusinessAreaRead).ToList() : tmpallbusinessAreaContributeReadOnly;
                                                }
                                                else
                                                {
                                                    tmpallbusinessAreaContributeReadOnly = !string.IsNullOrEmpty(tbusinessAreaRead) ? tbusinessAreaRead.Split(';').ToList() : null;
                                                }
                                            }



                                            // The member's new type list combines the other
                                            // groups' types, the member's type after stripping the
                                            // group's old types, and the posted UserType.
                                            // Ownership of any area adds "Business Area Owner".
                                            _updatedUserTypeList = _updatedUserTypeList + "; " + userTmp.UserType + "; " + Convert.ToString(collection["UserType"]);
                                            if (!string.IsNullOrEmpty(towner))
                                            {
                                                _updatedUserTypeList = _updatedUserTypeList + "; " + "Business Area Owner";
                                            }

                                            // "Added" appends Global Contract Owner. "Removed"
                                            // deletes it once after dedup, which removes it
                                            // entirely even if it came in through the member's own
                                            // type or the posted type. "None" leaves the list as
                                            // merged.
                                            if (objusertype == "Added")
                                            {
                                                _updatedUserTypeList = _updatedUserTypeList + "; " + "Global Contract Owner";


                                                _updatedUserTypeList = string.Join("; ", _updatedUserTypeList.Split(';').Select(x => x.Trim()).Distinct().ToArray());
                                            }
                                            else if (objusertype == "Removed")
                                            {
                                                _updatedUserTypeList = string.Join("; ", _updatedUserTypeList.Split(';').Select(x => x.Trim()).Distinct().ToArray());
                                                var _updatedUserTypeListArr = _updatedUserTypeList.Split(';').Select(x => x.Trim()).ToList();
                                                _updatedUserTypeListArr.Remove("Global Contract Owner");
                                                _updatedUserTypeList = string.Join("; ", _updatedUserTypeListArr.ToArray().Distinct().ToArray());

                                            }
                                            else
                                            {
                                                _updatedUserTypeList = string.Join("; ", _updatedUserTypeList.Split(';').Select(x => x.Trim()).Distinct().ToArray());
                                            }

                                            // The final normalisation trims, drops empty entries
                                            // and deduplicates. The "; " separator is kept, so
                                            // stored types look like "Business User; Business Area
                                            // Owner".
                                            _updatedUserTypeList = string.Join("; ", _updatedUserTypeList.Split(';').Select(x => x.Trim()).Where(CX => !string.IsNullOrEmpty(CX)).Distinct().ToArray());




                                            // The area-access message is built before the
                                            // assignments below. At this point userTmp still holds
                                            // the old lists, which fill the Prev* elements, while
                                            // the merged lists fill the Cur* elements. Moving this
                                            // after the assignments would make both sets equal.
                                            QueueStorageHandler bqsh0 = new QueueStorageHandler("relationaldata");
                                            string areaAccessMessage = "";
                                            areaAccessMessage = areaAccessMessage + "<Message>";
                                            areaAccessMessage = areaAccessMessage + "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                            // SecurityElement.Escape turns characters such as '&'
                                            // and '<' into XML entities so that names and area
                                            // lists do not break the message.
                                            areaAccessMessage = areaAccessMessage + "<UserName>" + System.Security.SecurityElement.Escape(userTmp.UserName) + "</UserName>";
                                            areaAccessMessage = areaAccessMessage + "<PrevBAOwner>" + System.Security.SecurityElement.Escape(userTmp.OwnerOfBusinessAreas) + "</PrevBAOwner>";
                                            areaAccessMessage = areaAccessMessage + "<CurBAOwner>" + System.Security.SecurityElement.Escape(towner) + "</CurBAOwner>";
                                            areaAccessMessage = areaAccessMessage + "<PrevBAFull>" + System.Security.SecurityElement.Escape(userTmp.BusinessArea) + "</PrevBAFull>";
                                            areaAccessMessage = areaAccessMessage + "<CurBAFull>" + System.Security.SecurityElement.Escape(tbusinessArea) + "</CurBAFull>";
                                            areaAccessMessage = areaAccessMessage + "<PrevBACont>" + System.Security.SecurityElement.Escape(userTmp.BusinessAreaContribute) + "</PrevBACont>";
                                            areaAccessMessage = areaAccessMessage + "<CurBACont>" + System.Security.SecurityElement.Escape(tbusinessAreaContribute) + "</CurBACont>";
                                            areaAccessMessage = areaAccessMessage + "<PrevBARead>" + System.Security.SecurityElement.Escape(userTmp.BusinessAreaRead) + "</PrevBARead>";
                                            areaAccessMessage = areaAccessMessage + "<CurBARead>" + System.Security.SecurityElement.Escape(tbusinessAreaRead) + "</CurBARead>";
                                            areaAccessMessage = areaAccessMessage + "<RelationalData>UserAreaAccessUpdated</RelationalData>";
                                            areaAccessMessage = areaAccessMessage + "</Message>";

                                            userTmp.OwnerOfBusinessAreas = towner;
                                            userTmp.BusinessArea = tbusinessArea;
                                            userTmp.BusinessAreaContribute = tbusinessAreaContribute;
                                            userTmp.BusinessAreaRead = tbusinessAreaRead;
                                            // A member left with no types at all is stored as
                                            // "Business User".
                                            if (string.IsNullOrEmpty(_updatedUserTypeList))
                                            {
                                                _updatedUserTypeList = "Business User";
                                            }
                                            userTmp.UserType = _updatedUserTypeList;
                                            // IsEnabled is written from the flag, which was set
                                            // true for every member that reached this point.
                                            if (hasActiveUser)
                                            {
                                                userTmp.IsEnabled = "Yes";
                                            }
                                            else
                                            {
                                                userTmp.IsEnabled = "No";
                                            }

                                            // Each processed member adds "name~type;" to the group
                                            // message. The whole pair is escaped together, and the
                                            // '~' and ';' separators are not affected by the
                                            // escaping.
                                            usersAssignedtoGroup = usersAssignedtoGroup + System.Security.SecurityElement.Escape(userTmp.UserName + "~" + userTmp.UserType) + ";";

                                            // The core-user message carries the member's final
                                            // enabled state and the per-member Global Contract
                                            // Owner decision ("Added", "Removed" or "None").
                                            QueueStorageHandler usrqsh0 = new QueueStorageHandler("relationaldata");
                                            string coreUserMessage = "";
                                            coreUserMessage += "<Message>";
                                            coreUserMessage = coreUserMessage + "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                            coreUserMessage = coreUserMessage + "<UserName>" + System.Security.SecurityElement.Escape(userTmp.UserName) + "</UserName>";
                                            coreUserMessage = coreUserMessage + "<EmailID>" + userTmp.O365EmailID + "</EmailID>";
                                            coreUserMessage = coreUserMessage + "<IsEnabled>" + userTmp.IsEnabled + "</IsEnabled>";
                                            coreUserMessage = coreUserMessage + "<UserID>" + userTmp.RowKey + "</UserID>";
                                            coreUserMessage = coreUserMessage + "<GlobalContractOwner>" + objusertype + "</GlobalContractOwner>";
                                            coreUserMessage += "<RelationalData>UpdateCoreUser</RelationalData>";
                                            coreUserMessage += "</Message>";

                                            // The member record is saved before either message is
                                            // queued, so messages are sent only for a saved
                                            // update. If a queue insert throws, the saved record
                                            // stays as written.
                                            am.UpdateUser(Convert.ToString(Session["AccountID"]), userTmp.RowKey, userTmp);
                                            usrqsh0.InsertMessage(coreUserMessage);
                                            bqsh0.InsertMessage(areaAccessMessage);

                                            //log the activity for update user
                                            UserActivityEntity useractivity2 = new UserActivityEntity();
                                            useractivity2.ActionType = "Update";
                                            useractivity2.Activity = "Edit user:" + userTmp.UserName;
                                            useractivity2.Object = "User";
                                            useractivity2.ObjectID = userTmp.RowKey;
                                            useractivity2.ParentObject = "Settings";
                                            useractivity2.ParentObjectID = "";
                                            // The acting user's name is read from the session and
                                            // decoded twice: percent-escapes first, then URL
                                            // decoding, which also turns '+' into a space.
                                            useractivity2.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                            uam.CreateUserActivity(Convert.ToString(Session["AccountID"]), useractivity2);

                                        }
                                    }
                                }
                            }

                            //update ocontract usertypes by users in group string


                            usersAssignedtoGroup = usersAssignedtoGroup + "</UserDetails><RelationalData>UpdateUserTypeByUserGroup</RelationalData></Message>";
                            // The group-level message is queued once after all members. If no
                            // member qualified, its UserDetails element is empty but it is still
                            // sent.
                            QueueStorageHandler bqsh = new QueueStorageHandler("relationaldata");
                            bqsh.InsertMessage(usersAssignedtoGroup);

                        }



                        // This uses the same RowKey lookup as Group, so the branch is reached only
                        // when that entry was found. The group record is then overwritten from the
                        // form.
                        UsersEntity user = entity.Where(u => u.RowKey == userID).FirstOrDefault();
                        user.UserName = Convert.ToString(collection["UserName"]);
                        user.BusinessArea = strBusinessAreaFull;
                        user.OwnerOfBusinessAreas = Convert.ToString(collection["OwnerOfBusinessAreas"]);
                        user.OwnerOfContractAreas = Convert.ToString(collection["OwnerOfContractAreas"]);
                        user.BusinessAreaContribute = Convert.ToString(collection["BusinessAreaContribute"]);
                        user.BusinessAreaRead = Convert.ToString(collection["BusinessAreaRead"]);
                        user.PermOnCounterparty = Convert.ToString(collection["PermOnCounterparty"]);
                        user.PermOnDocuments = Convert.ToString(collection["PermOnDocuments"]);
                        // The group's own UserType is replaced with the posted value. Member
                        // records were already adjusted from the old value, which is why the old
                        // value had to be read from Group before this point.
                        user.UserType = Convert.ToString(collection["UserType"]);
                        // Modified is set in UTC. ModifiedBy uses the same double-decoded session
                        // name as the activity entries.
                        user.Modified = DateTime.UtcNow;
                        user.ModifiedBy = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        user.IsEnabled = Convert.ToString(collection["IsEnabled"]);
                        // The group record is saved under the posted RowKey after all member
                        // records, and its activity entry is written last.
                        am.UpdateUser(Convert.ToString(Session["AccountID"]), userID, user);
                        UserActivityEntity useractivity = new UserActivityEntity();
                        useractivity.ActionType = "Update";
                        useractivity.Activity = "Edit user group:" + user.UserName;
                        useractivity.Object = "User";
                        useractivity.ObjectID = userID;
                        useractivity.ParentObject = "Settings";
                        useractivity.ParentObjectID = "";
                        useractivity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                        uam.CreateUserActivity(Convert.ToString(Session["AccountID"]), useractivity);

                    }
                    #endregion
                    // This result is also returned when no entry matched the posted RowKey.
                    return Json(new { Successful = true, Message = "Saved" });
                }
                catch (Exception ex)
                {
                    eContracts365ErrorLog el = new eContracts365ErrorLog();
                    // The error is logged at high priority under the general module.
                    // Session["AccountID"] is known to be non-null because this code runs only
                    // inside the session check.
                    el.LogError(ex, "SettingsController : UpdateUserGroup", Session["AccountID"].ToString(), LogPriority.HIGH.ToString(), ModuleType.GENERAL.ToString(), LogType.CATCH.ToString());
                    // On failure only the exception message is serialised, not the
                    // Successful/Message object used elsewhere. GET is allowed on this JSON
                    // response.
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }
            }
            else
            {
                // Without a tenant ID nothing is read or written.
                return Json(new { Successful = false, Message = "Account ID Not Available" });
            }
        }
    }
}
