/*
 * Deletes the users or groups whose row keys are passed in. Before deleting a group, it takes back
 * the rights that group gave to each member whose permissions are not customised. For each such
 * member it rebuilds the four area lists (owner, full, contribute, read) and the user-type roles,
 * saves the user and queues two XML messages on the "relationaldata" queue. If the group owned
 * business or contract areas, those members are then taken off each area's owner list, unless
 * another owning group still includes them. Finally the row is deleted, an activity is logged, and
 * JSON reports success, a missing session or the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {

        /// <summary>
        /// To delete users / group
        /// </summary>
        /// <param name="userID"></param>
        /// <returns>JSON object with status</returns>
        [HttpDelete]
        [AntiForgeryToken]
        public ActionResult DeleteUserGroup(string userID)
        {
            // Everything depends on an AccountID in the session; it is the tenant key passed to
            // every storage call below. Without it nothing is read or changed, and the else branch
            // returns a "Not Found" JSON with status false.
            if (Session["AccountID"] != null)
            {
                // One try block covers all IDs. An exception on any ID stops the rest of the loop,
                // but whatever was already written for earlier IDs or earlier members stays
                // written, because nothing is undone. The catch then logs the error and returns
                // only its message.
                try
                {
                    string[] tempUserID = userID.Split(';').Where(u => !string.IsNullOrEmpty(u)).Select(uu => uu.Trim()).ToArray();
                    for (int i = 0; i < tempUserID.Length; i++)
                    {
                        // Each trimmed key is handled on its own pass, so one request can delete
                        // several groups or users in sequence.
                        string struser = tempUserID[i];
                        if (!string.IsNullOrEmpty(struser))
                        {
                            // The helpers and the full user-and-group list are created inside the
                            // loop, so the list is fetched again for every ID rather than shared
                            // across the passes.
                            General.General objGeneral = new General.General();
                            AccountManager.AccountManager oUser = new AccountManager.AccountManager();
                            // The returned list mixes ordinary users and groups; it is the source
                            // for every lookup below: members by name, members by email, other
                            // groups by name, and groups that own areas.
                            IEnumerable<UsersEntity> userList = oUser.GetUsersAndGroups(Convert.ToString(Session["AccountID"]));
                            // Any entry whose IsGroup is not exactly "Yes" counts as a user here,
                            // including a null value. Member names from the group's byte list are
                            // resolved against this list only.
                            var coreUserList = userList.Where(g => g.IsGroup != "Yes").ToList();
                            // The row to delete is matched by RowKey, not by name. It can be a
                            // plain user as well as a group: a user has no member bytes, so the
                            // member step is skipped, but the row is still deleted. If no entry
                            // matches, the ID is skipped silently and nothing is deleted.
                            var Group = userList.Where(u => u.RowKey == struser).FirstOrDefault();
                            // Every group, including the one being deleted. The area cleanup below
                            // excludes that group by UserName when it looks for other owners.
                            var groupList = userList.Where(g => g.IsGroup == "Yes").ToList();
                            if (Group != null)
                            {
                                // Collects the names (not row keys) of members whose inherited
                                // rights were recalculated. Only these names are later taken off
                                // area owner lists, so customised users never lose area ownership
                                // through this method.
                                List<string> oUsersRemoveinBA = new List<string>();
                                General.UserActivityManager objUserActivity = new General.UserActivityManager();
                                // The group's members are stored as UTF-8 text of
                                // semicolon-separated user names. When the bytes are null the text
                                // is empty: member processing is skipped, but the group is still
                                // deleted below.
                                byte[] userInBytes = Group.GroupUsersInBytes;
                                string userIDs = (userInBytes != null) ? System.Text.Encoding.UTF8.GetString(userInBytes) : "";
                                if (!string.IsNullOrEmpty(userIDs))
                                {
                                    // Each member name is trimmed before lookup. An empty piece,
                                    // for example from a trailing semicolon, goes through the same
                                    // check and is ignored unless some user has an empty name.
                                    foreach (string oUserID in userIDs.Split(';').Select(p => p.Trim()).ToList())
                                    {


                                        // A member is processed only if it resolves by trimmed
                                        // UserName to a non-group entry whose
                                        // IsPermissionCustomised is not "Yes". When two users
                                        // share a name, the first match decides. Members with
                                        // customised permissions keep every right they have and
                                        // are not added to the removal list.
                                        if (coreUserList.Where(u => u.UserName.Trim() == oUserID.Trim()).FirstOrDefault() != null && coreUserList.Where(u => u.UserName.Trim() == oUserID.Trim()).FirstOrDefault().IsPermissionCustomised != "Yes")
                                        {
                                            // The name is recorded before the user's record is
                                            // even found by email, so the area cleanup can still
                                            // remove this name from owner lists even if the email
                                            // lookup on the next lines finds nothing.
                                            oUsersRemoveinBA.Add(oUserID.Trim());
                                            // The record that is changed and saved is located
                                            // again by O365EmailID, in the full list that includes
                                            // groups. The first entry with that email wins, and it
                                            // can differ from the entry matched by name above.
                                            string o365EmailID = coreUserList.Where(u => u.UserName.Trim() == oUserID.Trim()).FirstOrDefault().O365EmailID;
                                            var oUser2 = userList.Where(u => u.O365EmailID == o365EmailID).FirstOrDefault();
                                            if (oUser2 != null)
                                            {
                                                // gcsaddstatus starts as "None" and becomes
                                                // "Removed" only when the deleted group carried
                                                // Global Contract Owner and none of the user's other
                                                // groups does. It decides the role handling below
                                                // and is sent unchanged in the UpdateCoreUser
                                                // message.
                                                string gcsaddstatus = "None";
                                                bool Gcs = false;
                                                // Repeats the customised-permission check on the
                                                // email-matched record, because it may not be the
                                                // same entry as the one checked by name.
                                                if (oUser2.IsPermissionCustomised != "Yes")
                                                {

                                                    // Accumulators for the area rights the user still
                                                    // gets from the groups it keeps: bownss holds owner
                                                    // areas, bfulls full access, bcntrbs contribute and
                                                    // breads read. Each is a semicolon-joined string
                                                    // with duplicates allowed until they are normalised
                                                    // later.
                                                    string bownss = string.Empty, bfulls = string.Empty, bcntrbs = string.Empty, breads = string.Empty;
                                                    // GroupNames is the user's semicolon list of group
                                                    // names. Split is called on it directly, so it must
                                                    // not be null. Entries are trimmed so they match
                                                    // group UserName values exactly.
                                                    var groups = oUser2.GroupNames.Split(';').Select(x => x.Trim()).ToArray();
                                                    // Collects the UserType of every other group the
                                                    // user belongs to, joined with "; ". Later it is
                                                    // merged with the user's own roles to form the new
                                                    // UserType.
                                                    string userType = "";
                                                    foreach (string oUserGroupName in groups)
                                                    {
                                                        if (!string.IsNullOrEmpty(oUserGroupName))
                                                        {
                                                            // The group being deleted is skipped, so its rights
                                                            // are not counted among those the user keeps. The
                                                            // comparison is exact and case-sensitive against the
                                                            // untrimmed Group.UserName.
                                                            if (oUserGroupName != Group.UserName)
                                                            {
                                                                // The group name is resolved by exact UserName
                                                                // match. Names that match no entry add nothing, so a
                                                                // stale group name in GroupNames has no effect on
                                                                // the rights rebuilt here.
                                                                var userArea = userList.Where(u => u.UserName == oUserGroupName).FirstOrDefault();
                                                                if (userArea != null)
                                                                {
                                                                    if (!string.IsNullOrEmpty(userArea.OwnerOfBusinessAreas))
                                                                    {
                                                                        if (string.IsNullOrEmpty(bownss))
                                                                        {
                                                                            bownss = string.Join(";", userArea.OwnerOfBusinessAreas.Split(';').Select(x => x.Trim()).ToArray());
                                                                        }
                                                                        else
                                                                        {
                                                                            bownss += ";" + string.Join(";", userArea.OwnerOfBusinessAreas.Split(';').Select(x => x.Trim()).ToArray());
                                                                        }
                                                                    }
                                                                    // Same pattern for full access, taken from the other
                                                                    // group's BusinessArea list.
                                                                    if (!string.IsNullOrEmpty(userArea.BusinessArea))
                                                                    {
                                                                        if (string.IsNullOrEmpty(bfulls))
                                                                        {
                                                                            bfulls = string.Join(";", userArea.BusinessArea.Split(';').Select(x => x.Trim()).ToArray());
                                                                        }
                                                                        else
                                                                        {
                                                                            bfulls += ";" + string.Join(";", userArea.BusinessArea.Split(';').Select(x => x.Trim()).ToArray());
                                                                        }
                                                                    }
                                                                    // Same pattern for contribute access, taken from
                                                                    // BusinessAreaContribute.
                                                                    if (!string.IsNullOrEmpty(userArea.BusinessAreaContribute))
                                                                    {
                                                                        if (string.IsNullOrEmpty(bcntrbs))
                                                                        {
                                                                            bcntrbs = string.Join(";", userArea.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray());
                                                                        }
                                                                        else
                                                                        {
                                                                            bcntrbs += ";" + string.Join(";", userArea.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray());
                                                                        }
                                                                    }
                                                                    // Same pattern for read access, taken from
                                                                    // BusinessAreaRead.
                                                                    if (!string.IsNullOrEmpty(userArea.BusinessAreaRead))
                                                                    {
                                                                        if (string.IsNullOrEmpty(breads))
                                                                        {
                                                                            breads = string.Join(";", userArea.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray());
                                                                        }
                                                                        else
                                                                        {
                                                                            breads += ";" + string.Join(";", userArea.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray());
                                                                        }
                                                                    }
                                                                    // Roles of each kept group are chained in visiting
                                                                    // order. Repeated roles are removed later, when the
                                                                    // final UserType is normalised.
                                                                    if (userType == "")
                                                                    {
                                                                        userType = userArea.UserType;
                                                                    }
                                                                    else
                                                                    {
                                                                        userType = userType + "; " + userArea.UserType;
                                                                    }
                                                                    // This is a substring test on the other group's
                                                                    // UserType. Any kept group whose role text contains
                                                                    // "Global Contract Owner" keeps the user in that
                                                                    // role.
                                                                    if (userArea.UserType.Contains("Global Contract Owner"))
                                                                    {
                                                                        Gcs = true;

                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Example: the deleted group's UserType contains
                                                    // "Global Contract Owner" and the kept groups have
                                                    // only "Role1", so Gcs stays false and the status
                                                    // becomes "Removed". If any kept group had that
                                                    // role, the status would stay "None".
                                                    if (Group.UserType.Contains("Global Contract Owner") && !Gcs)
                                                    {
                                                        gcsaddstatus = "Removed";
                                                    }
                                                    // The four accumulators are trimmed and
                                                    // deduplicated. Distinct keeps the first occurrence
                                                    // and its order, so "X;Y;X" becomes "X;Y". An empty
                                                    // accumulator stays "".
                                                    bownss = (!string.IsNullOrEmpty(bownss)) ? string.Join(";", bownss.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";
                                                    bcntrbs = (!string.IsNullOrEmpty(bcntrbs)) ? string.Join(";", bcntrbs.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";
                                                    bfulls = (!string.IsNullOrEmpty(bfulls)) ? string.Join(";", bfulls.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";
                                                    breads = (!string.IsNullOrEmpty(breads)) ? string.Join(";", breads.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";

                                                    ///Start to remove 
                                                    string obowns = string.Empty, obfulls = string.Empty, obcntrbs = string.Empty, obreads = string.Empty;

                                                    //if there is anything for owners
                                                    if (!string.IsNullOrEmpty(oUser2.OwnerOfBusinessAreas))
                                                    {
                                                        // The ob* strings start as the user's currently
                                                        // stored rights, trimmed and deduplicated. They are
                                                        // edited in three steps: first the group's entries
                                                        // are removed, then the kept groups' entries are
                                                        // added back, then each area is kept only at its
                                                        // highest level.
                                                        obowns = string.Join(";", oUser2.OwnerOfBusinessAreas.Split(';').Select(x => x.Trim()).Distinct().ToArray());
                                                    }
                                                    if (!string.IsNullOrEmpty(oUser2.BusinessArea))
                                                    {
                                                        obfulls = string.Join(";", oUser2.BusinessArea.Split(';').Select(x => x.Trim()).Distinct().ToArray());
                                                    }
                                                    if (!string.IsNullOrEmpty(oUser2.BusinessAreaContribute))
                                                    {
                                                        obcntrbs = string.Join(";", oUser2.BusinessAreaContribute.Split(';').Select(x => x.Trim()).Distinct().ToArray());
                                                    }
                                                    if (!string.IsNullOrEmpty(oUser2.BusinessAreaRead))
                                                    {
                                                        obreads = string.Join(";", oUser2.BusinessAreaRead.Split(';').Select(x => x.Trim()).Distinct().ToArray());
                                                    }

                                                    ///remove owners
                                                    if (!string.IsNullOrEmpty(obowns))
                                                    {
                                                        // If the deleted group owns nothing, the user's
                                                        // owner list passes through unchanged. Otherwise the
                                                        // group's entries are subtracted from it. resultset
                                                        // is the intersection, and the filter keeps user
                                                        // entries that are not in it. Example: user "A;B;C",
                                                        // group "B;D": resultset is "B", so obowns becomes
                                                        // "A;C".
                                                        if (!string.IsNullOrEmpty(Group.OwnerOfBusinessAreas))
                                                        {
                                                            List<string> oUserOwnerOfBusinessAreas = obowns.Split(';').Select(x => x.Trim()).Distinct().ToList();
                                                            List<string> oGroupOwnerOfBusinessAreas = Group.OwnerOfBusinessAreas.Split(';').Select(x => x.Trim()).Distinct().ToList();
                                                            List<string> resultset = oGroupOwnerOfBusinessAreas.SelectMany(
                                                                                    x => oUserOwnerOfBusinessAreas.Where(y => y == x)).ToList();
                                                            oUserOwnerOfBusinessAreas = oUserOwnerOfBusinessAreas.Where(
                                                                                        e => resultset.All(r2 => e != r2)).ToList();
                                                            // If every entry the user owned came from the group,
                                                            // the list ends up empty instead of being joined.
                                                            if (oUserOwnerOfBusinessAreas.Count() > 0)
                                                            {
                                                                List<string> FinaloUserOwnerOfBusinessAreas = oUserOwnerOfBusinessAreas.Select(x => x.Trim()).Distinct().ToList();
                                                                obowns = string.Join(";", FinaloUserOwnerOfBusinessAreas.ToArray());
                                                            }
                                                            else
                                                            {
                                                                obowns = string.Empty;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        obowns = string.Empty;
                                                    }


                                                    //remove For Full
                                                    if (!string.IsNullOrEmpty(obfulls))
                                                    {
                                                        // Full access is subtracted the same way. Example:
                                                        // user "P;Q" and group "Q" give obfulls "P". When
                                                        // the group has no full list, the user's list is
                                                        // left as it is.
                                                        if (!string.IsNullOrEmpty(Group.BusinessArea))
                                                        {
                                                            List<string> oUserbusinessAreaFull = obfulls.Split(';').Select(x => x.Trim()).Distinct().ToList();
                                                            List<string> oGrouobusinessAreaFull = Group.BusinessArea.Split(';').Select(x => x.Trim()).Distinct().ToList();
                                                            List<string> resultset = oGrouobusinessAreaFull.SelectMany(
                                                                                   x => oUserbusinessAreaFull.Where(y => y == x)).ToList();
                                                            oUserbusinessAreaFull = oUserbusinessAreaFull.Where(
                                                                                      e => resultset.All(r2 => e != r2)).ToList();
                                                            if (oUserbusinessAreaFull.Count() > 0)
                                                            {
                                                                List<string> FinaloUserbusinessAreaFull = oUserbusinessAreaFull.Select(x => x.Trim()).Distinct().ToList(); ;
                                                                obfulls = string.Join(";", FinaloUserbusinessAreaFull.ToArray());
                                                            }
                                                            else
                                                            {
                                                                obfulls = string.Empty;
                                                            }
                                                        }


                                                    }
                                                    else
                                                    {
                                                        obfulls = string.Empty;
                                                    }
                                                    //remove for contribute
                                                    if (!string.IsNullOrEmpty(obcntrbs))
                                                    {
                                                        // Contribute access is subtracted the same way as
                                                        // the owner and full lists.
                                                        if (!string.IsNullOrEmpty(Group.BusinessAreaContribute))
                                                        {
                                                            List<string> oUserBusinessAreaContribute = obcntrbs.Split(';').Select(x => x.Trim()).Distinct().ToList();
                                                            List<string> oGroupBusinessAreaContribute = Group.BusinessAreaContribute.Split(';').Select(x => x.Trim()).Distinct().ToList();
                                                            List<string> resultset = oGroupBusinessAreaContribute.SelectMany(
                                                                                   x => oUserBusinessAreaContribute.Where(y => y == x)).ToList();
                                                            oUserBusinessAreaContribute = oUserBusinessAreaContribute.Where(
                                                                                      e => resultset.All(r2 => e != r2)).ToList();
                                                            if (oUserBusinessAreaContribute.Count() > 0)
                                                            {
                                                                List<string> FinaloUserBusinessAreaContribute = oUserBusinessAreaContribute.Select(x => x.Trim()).Distinct().ToList();
                                                                obcntrbs = string.Join(";", FinaloUserBusinessAreaContribute.ToArray());
                                                            }
                                                            else
                                                            {
                                                                obcntrbs = string.Empty;
                                                            }


                                                        }
                                                    }
                                                    else
                                                    {
                                                        obcntrbs = string.Empty;
                                                    }

                                                    //remove for read
                                                    if (!string.IsNullOrEmpty(obreads))
                                                    {
                                                        // Read access is subtracted the same way. An empty
                                                        // user list or an empty group list leaves the result
                                                        // as computed above.
                                                        if (!string.IsNullOrEmpty(Group.BusinessAreaRead))
                                                        {
                                                            List<string> oUserBusinessAreaRead = obreads.Split(';').Select(x => x.Trim()).Distinct().ToList();
                                                            List<string> oGroupBusinessAreaRead = Group.BusinessAreaRead.Split(';').Select(x => x.Trim()).Distinct().ToList();
                                                            List<string> resultset = oGroupBusinessAreaRead.SelectMany(
                                                                                   x => oUserBusinessAreaRead.Where(y => y == x)).ToList();
                                                            oUserBusinessAreaRead = oUserBusinessAreaRead.Where(
                                                                                      e => resultset.All(r2 => e != r2)).ToList();
                                                            if (oUserBusinessAreaRead.Count() > 0)
                                                            {
                                                                List<string> FinaloUserBusinessAreaRead = oUserBusinessAreaRead.Select(x => x.Trim()).Distinct().ToList();
                                                                obreads = string.Join(";", FinaloUserBusinessAreaRead.ToArray());
                                                            }
                                                            else
                                                            {
                                                                obreads = string.Empty;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        obreads = string.Empty;
                                                    }


                                                    // Rights the user still gets from kept groups are
                                                    // added back, so an area the deleted group shared
                                                    // with another group is not lost. Example: obowns
                                                    // "A;C" after subtraction and bownss "B;C" give
                                                    // "A;C;B;C", which becomes "A;C;B" after empties are
                                                    // dropped and duplicates removed.
                                                    if (!string.IsNullOrEmpty(obowns))
                                                    {
                                                        obowns = obowns + ";" + bownss;
                                                        obowns = string.Join(";", obowns.Split(';').Select(x => x.Trim()).Where(x => !String.IsNullOrEmpty(x)).Distinct().ToList().ToArray());
                                                    }
                                                    else
                                                    {
                                                        obowns = bownss;
                                                    }


                                                    // Full access is restored the same way from bfulls.
                                                    if (!string.IsNullOrEmpty(obfulls))
                                                    {
                                                        obfulls = obfulls + ";" + bfulls;
                                                        obfulls = string.Join(";", obfulls.Split(';').Select(x => x.Trim()).Where(x => !String.IsNullOrEmpty(x)).Distinct().ToList().ToArray());
                                                    }
                                                    else
                                                    {
                                                        obfulls = bfulls;
                                                    }

                                                    // Contribute access is restored the same way from
                                                    // bcntrbs.
                                                    if (!string.IsNullOrEmpty(obcntrbs))
                                                    {
                                                        obcntrbs = obcntrbs + ";" + bcntrbs;
                                                        obcntrbs = string.Join(";", obcntrbs.Split(';').Select(x => x.Trim()).Where(x => !String.IsNullOrEmpty(x)).Distinct().ToList().ToArray());
                                                    }
                                                    else
                                                    {
                                                        obcntrbs = bcntrbs;
                                                    }

                                                    // Read access is restored the same way from breads.
                                                    if (!string.IsNullOrEmpty(obreads))
                                                    {
                                                        obreads = obreads + ";" + breads;
                                                        obreads = string.Join(";", obreads.Split(';').Select(x => x.Trim()).Where(x => !String.IsNullOrEmpty(x)).Distinct().ToList().ToArray());
                                                    }
                                                    else
                                                    {
                                                        obreads = breads;
                                                    }

                                                    // A last trim and distinct pass over all four lists,
                                                    // so the lists that were taken over from the
                                                    // accumulators have the same shape as the merged
                                                    // ones.
                                                    obowns = (!string.IsNullOrEmpty(obowns)) ? string.Join(";", obowns.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";
                                                    obfulls = (!string.IsNullOrEmpty(obfulls)) ? string.Join(";", obfulls.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";
                                                    obcntrbs = (!string.IsNullOrEmpty(obcntrbs)) ? string.Join(";", obcntrbs.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";
                                                    obreads = (!string.IsNullOrEmpty(obreads)) ? string.Join(";", obreads.Split(';').Select(x => x.Trim()).Distinct().ToArray()) : "";

                                                    ///remove owners from area if they exist
                                                    List<string> lstbusinessAreaOwners;
                                                    // Keeps each area at its highest level only: owner,
                                                    // then full, then contribute, then read. This list
                                                    // gathers the areas already placed at a higher
                                                    // level. Example: owner "A", full "A;B", contribute
                                                    // "B;C", read "C;D" become full "B", contribute "C"
                                                    // and read "D", and the list grows to A, B, C.
                                                    lstbusinessAreaOwners = !string.IsNullOrEmpty(obowns) ? obowns.Split(';').ToList() : null;
                                                    if (!string.IsNullOrEmpty(obfulls))
                                                    {
                                                        if (lstbusinessAreaOwners != null && lstbusinessAreaOwners.Count() > 0)
                                                        {
                                                            List<string> ltbusinessAreaFull = obfulls.Split(';').ToList();
                                                            List<string> resultset = lstbusinessAreaOwners.SelectMany(
                                                                                 x => ltbusinessAreaFull.Where(y => y == x)).ToList();
                                                            ltbusinessAreaFull = ltbusinessAreaFull.Where(
                                                                                      e => resultset.All(r2 => e != r2)).ToList();
                                                            obfulls = (ltbusinessAreaFull.Count() > 0) ? string.Join(";", ltbusinessAreaFull.ToArray()) : "";
                                                            // Areas that remain at this level are added to the
                                                            // higher-level list, so the levels below cannot
                                                            // repeat them. If none remain, the list is kept as
                                                            // it was.
                                                            lstbusinessAreaOwners = (ltbusinessAreaFull.Count() > 0) ? lstbusinessAreaOwners.Concat(ltbusinessAreaFull).ToList() : lstbusinessAreaOwners;

                                                        }
                                                        else
                                                        {
                                                            // With no owner areas, the full list itself becomes
                                                            // the higher-level list for the contribute and read
                                                            // steps.
                                                            lstbusinessAreaOwners = !string.IsNullOrEmpty(obfulls) ? obfulls.Split(';').ToList() : null;
                                                        }
                                                    }

                                                    ///remove contributor from area if they exist
                                                    if (!string.IsNullOrEmpty(obcntrbs))
                                                    {
                                                        // Contribute entries already present as owner or
                                                        // full access are removed. Any that remain extend
                                                        // the list for the read step.
                                                        if (lstbusinessAreaOwners != null && lstbusinessAreaOwners.Count() > 0)
                                                        {
                                                            List<string> ltBusinessAreaContribute = obcntrbs.Split(';').ToList();
                                                            List<string> resultset = lstbusinessAreaOwners.SelectMany(
                                                                                   x => ltBusinessAreaContribute.Where(y => y == x)).ToList();
                                                            ltBusinessAreaContribute = ltBusinessAreaContribute.Where(
                                                                                      e => resultset.All(r2 => e != r2)).ToList();
                                                            obcntrbs = (ltBusinessAreaContribute.Count() > 0) ? string.Join(";", ltBusinessAreaContribute.ToArray()) : "";
                                                            lstbusinessAreaOwners = (ltBusinessAreaContribute.Count() > 0) ? lstbusinessAreaOwners.Concat(ltBusinessAreaContribute).ToList() : lstbusinessAreaOwners;
                                                        }
                                                        else
                                                        {
                                                            // With no owner or full areas, the contribute
                                                            // entries alone become the list that read access is
                                                            // checked against.
                                                            lstbusinessAreaOwners = !string.IsNullOrEmpty(obcntrbs) ? obcntrbs.Split(';').ToList() : null;
                                                        }
                                                    }

                                                    ///remove reader from area if they exist
                                                    if (!string.IsNullOrEmpty(obreads))
                                                    {
                                                        // Read entries covered by any higher level are
                                                        // removed. The list grows once more, although no
                                                        // later step reads it.
                                                        if (lstbusinessAreaOwners != null && lstbusinessAreaOwners.Count() > 0)
                                                        {
                                                            List<string> ltUserBusinessAreaRead = obreads.Split(';').ToList();
                                                            List<string> resultset = lstbusinessAreaOwners.SelectMany(
                                                                                   x => ltUserBusinessAreaRead.Where(y => y == x)).ToList();
                                                            ltUserBusinessAreaRead = ltUserBusinessAreaRead.Where(
                                                                                      e => resultset.All(r2 => e != r2)).ToList();
                                                            obreads = (ltUserBusinessAreaRead.Count() > 0) ? string.Join(";", ltUserBusinessAreaRead.ToArray()) : "";
                                                            lstbusinessAreaOwners = (ltUserBusinessAreaRead.Count() > 0) ? lstbusinessAreaOwners.Concat(ltUserBusinessAreaRead).ToList() : lstbusinessAreaOwners;
                                                        }
                                                        else
                                                        {
                                                            lstbusinessAreaOwners = !string.IsNullOrEmpty(obreads) ? obreads.Split(';').ToList() : null;
                                                        }
                                                    }
                                                    //////End here for removing areas

                                                    //////remove core user roles and groups
                                                    ///corerole
                                                    string coreuserRole = oUser2.UserType;
                                                    // Each role of the deleted group, except "Business
                                                    // User", is taken out of the user's own UserType.
                                                    // Example: user "Business User; Role1; Role2" and
                                                    // group "Business User; Role1" give "Business User;
                                                    // Role2". Group.UserType is split directly, so it
                                                    // must not be null.
                                                    foreach (string oCoreUserRole in Group.UserType.Split(';').Select(x => x.Trim()).ToArray())
                                                    {
                                                        if (!string.IsNullOrEmpty(oCoreUserRole))
                                                        {
                                                            if (oCoreUserRole != "Business User")
                                                            {
                                                                // The user's roles are trimmed and deduplicated
                                                                // before the removal, because List.Remove drops only
                                                                // the first matching entry; a duplicated role would
                                                                // otherwise survive.
                                                                coreuserRole = string.Join("; ", coreuserRole.Split(';').Select(x => x.Trim()).ToArray().Distinct().ToArray());
                                                                List<string> oDelcoreUserRoles = coreuserRole.Split(';').Select(x => x.Trim()).ToList();
                                                                oDelcoreUserRoles.Remove(oCoreUserRole);
                                                                coreuserRole = string.Join("; ", oDelcoreUserRoles.Select(x => x.Trim()).ToArray().Distinct().ToArray());
                                                            }
                                                        }
                                                    }
                                                    ///groups
                                                    userType = userType + "; " + coreuserRole;
                                                    // Owning any area after the rebuild adds the
                                                    // "Business Area Owner" role, whatever the group
                                                    // gave.
                                                    if (!string.IsNullOrEmpty(obowns))
                                                    {
                                                        userType += "; Business Area Owner";
                                                    }
                                                    // Each branch leaves userType trimmed, deduplicated
                                                    // and joined with "; ". The removal branch also
                                                    // drops "Global Contract Owner", which may have come
                                                    // from the user's own roles as well as from the
                                                    // group.
                                                    if (gcsaddstatus == "Added")
                                                    {
                                                        userType += "; Global Contract Owner";
                                                        userType = string.Join("; ", userType.Split(';').Select(x => x.Trim()).Distinct().ToArray());
                                                    }
                                                    else if (gcsaddstatus == "Removed")
                                                    {
                                                        // Roles are deduplicated first, so the single Remove
                                                        // call clears every copy of "Global Contract Owner".
                                                        userType = string.Join("; ", userType.Split(';').Select(x => x.Trim()).Distinct().ToArray());
                                                        List<string> oUserGroup = userType.Split(';').Select(x => x.Trim()).ToList();
                                                        oUserGroup.Remove("Global Contract Owner");
                                                        userType = string.Join("; ", oUserGroup.Select(x => x.Trim()).ToArray().Distinct().ToArray());
                                                    }
                                                    else
                                                    {
                                                        // Here no Global Contract Owner change is needed, so
                                                        // the roles are only trimmed and deduplicated.
                                                        userType = string.Join("; ", userType.Split(';').Select(x => x.Trim()).Distinct().ToArray());
                                                    }


                                                    //Removing Empty Elements
                                                    userType = string.Join("; ", userType.Split(';').Select(x => x.Trim()).Where(CX => !string.IsNullOrEmpty(CX)).Distinct().ToArray());
                                                    QueueStorageHandler queueStorageHelper = new QueueStorageHandler("relationaldata");
                                                    string relationalMsg2 = "";
                                                    relationalMsg2 = "";
                                                    relationalMsg2 += "<Message>";
                                                    relationalMsg2 += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                                    // User name and area lists go through
                                                    // SecurityElement.Escape, so characters such as '<'
                                                    // and '&' cannot break the XML text.
                                                    relationalMsg2 += "<UserName>" + System.Security.SecurityElement.Escape(oUser2.UserName) + "</UserName>";
                                                    relationalMsg2 += "<PrevBAOwner>" + System.Security.SecurityElement.Escape(oUser2.OwnerOfBusinessAreas) + "</PrevBAOwner>";
                                                    relationalMsg2 += "<CurBAOwner>" + System.Security.SecurityElement.Escape(obowns) + "</CurBAOwner>";
                                                    relationalMsg2 += "<PrevBAFull>" + System.Security.SecurityElement.Escape(oUser2.BusinessArea) + "</PrevBAFull>";
                                                    relationalMsg2 += "<CurBAFull>" + System.Security.SecurityElement.Escape(obfulls) + "</CurBAFull>";
                                                    relationalMsg2 += "<PrevBACont>" + System.Security.SecurityElement.Escape(oUser2.BusinessAreaContribute) + "</PrevBACont>";
                                                    relationalMsg2 += "<CurBACont>" + System.Security.SecurityElement.Escape(obcntrbs) + "</CurBACont>";
                                                    relationalMsg2 += "<PrevBARead>" + System.Security.SecurityElement.Escape(oUser2.BusinessAreaRead) + "</PrevBARead>";
                                                    relationalMsg2 += "<CurBARead>" + System.Security.SecurityElement.Escape(obreads) + "</CurBARead>";
                                                    relationalMsg2 += "<RelationalData>UserAreaAccessUpdated</RelationalData>";
                                                    relationalMsg2 += "</Message>";
                                                    oUser2.OwnerOfBusinessAreas = obowns;
                                                    oUser2.BusinessArea = obfulls;
                                                    oUser2.BusinessAreaContribute = obcntrbs;
                                                    oUser2.BusinessAreaRead = obreads;
                                                    // IndexOf tests for the group name as a substring
                                                    // anywhere in GroupNames. The list removal then
                                                    // drops only the first element that equals the name
                                                    // exactly, and the rest is rejoined with "; " after
                                                    // trimming and removing duplicates.
                                                    if (oUser2.GroupNames.IndexOf(Group.UserName) >= 0)
                                                    {
                                                        List<string> oUserGroup = oUser2.GroupNames.Split(';').Select(x => x.Trim()).ToList();
                                                        oUserGroup.Remove(Group.UserName);
                                                        oUser2.GroupNames = string.Join("; ", oUserGroup.Select(x => x.Trim()).ToArray().Distinct().ToArray());
                                                    }
                                                    // A user left with no roles falls back to "Business
                                                    // User", so UserType is never saved empty from this
                                                    // path.
                                                    if (string.IsNullOrEmpty(userType))
                                                    {
                                                        userType = "Business User";
                                                    }
                                                    oUser2.UserType = userType;
                                                    // The second message describes the user after the
                                                    // change (email, enabled flag, row key), plus the
                                                    // Global Contract Owner status worked out above, so
                                                    // a consumer can tell whether that role was
                                                    // withdrawn.
                                                    QueueStorageHandler queueStorageHelperComp = new QueueStorageHandler("relationaldata");
                                                    string relationalMsg3 = "";
                                                    relationalMsg3 = "";
                                                    relationalMsg3 += "<Message>";
                                                    relationalMsg3 += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                                    relationalMsg3 += "<UserName>" + System.Security.SecurityElement.Escape(oUser2.UserName) + "</UserName>";
                                                    relationalMsg3 += "<EmailID>" + oUser2.O365EmailID + "</EmailID>";
                                                    relationalMsg3 += "<IsEnabled>" + oUser2.IsEnabled + "</IsEnabled>";
                                                    relationalMsg3 += "<UserID>" + oUser2.RowKey + "</UserID>";
                                                    relationalMsg3 += "<GlobalContractOwner>" + gcsaddstatus + "</GlobalContractOwner>";
                                                    relationalMsg3 += "<RelationalData>UpdateCoreUser</RelationalData>";
                                                    relationalMsg3 += "</Message>";
                                                    // The user is saved before either message is queued.
                                                    // If the save throws, no message is sent for this
                                                    // member. The UpdateCoreUser message goes out before
                                                    // the area-access message.
                                                    oUser.UpdateUser(Convert.ToString(Session["AccountID"]), oUser2.RowKey, oUser2);
                                                    queueStorageHelperComp.InsertMessage(relationalMsg3);
                                                    queueStorageHelper.InsertMessage(relationalMsg2);
                                                    // One "Update" activity entry is written for every
                                                    // member recalculated. It is credited to the session
                                                    // user, whose stored name is first URI-unescaped and
                                                    // then URL-decoded.
                                                    UserActivityEntity objUserActivityCore = new UserActivityEntity();
                                                    objUserActivityCore.ActionType = "Update";
                                                    objUserActivityCore.Activity = "Edit user:" + oUser2.UserName;
                                                    objUserActivityCore.Object = "User";
                                                    objUserActivityCore.ObjectID = oUser2.RowKey;
                                                    objUserActivityCore.ParentObject = "Settings";
                                                    objUserActivityCore.ParentObjectID = "";
                                                    // URL decoding also turns '+' into a space, after
                                                    // the URI unescape has run.
                                                    objUserActivityCore.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                                    objUserActivity.CreateUserActivity(Convert.ToString(Session["AccountID"]), objUserActivityCore);


                                                }

                                            }
                                        }
                                    }
                                }
                                // Area ownership is cleaned up only when the deleted group owned
                                // business or contract areas, and only after every member was
                                // rebuilt. If no member was collected, the area list is fetched
                                // but nothing changes.
                                if (!string.IsNullOrEmpty(Group.OwnerOfBusinessAreas) || !string.IsNullOrEmpty(Group.OwnerOfContractAreas))
                                {
                                    IEnumerable<BusinessAreasEntity> areaList = null;
                                    // Area records for the tenant are read once per deleted ID.
                                    // The same list serves both loops: entries whose
                                    // ParentBusinessAreaID is "0" go to the contract-area loop,
                                    // all others to the business-area loop.
                                    areaList = objGeneral.GetBusinessAreas(Convert.ToString(Session["AccountID"]));
                                    if (oUsersRemoveinBA.Count() > 0)
                                    {
                                        // A member listed twice in the group's bytes would appear
                                        // twice; distinct keeps the owner filtering simple.
                                        oUsersRemoveinBA = oUsersRemoveinBA.Distinct().ToList();
                                        if (areaList.Count() > 0)
                                        {
                                            if (!string.IsNullOrEmpty(Group.OwnerOfBusinessAreas))
                                            {
                                                foreach (var businessArea in areaList.Where(a => a.ParentBusinessAreaID != "0"))
                                                {
                                                    // Only areas whose Owner list names at least one
                                                    // affected member are touched. Owner is split
                                                    // directly, so it must not be null for these
                                                    // entries.
                                                    if (businessArea.Owner.Split(';').Select(x => x.Trim()).Any(x => oUsersRemoveinBA.Contains(x)))
                                                    {
                                                        // Starts from all affected members for this area.
                                                        // Members still covered by another group that owns
                                                        // the same area are taken out of this copy, so they
                                                        // keep ownership.
                                                        List<string> tempBAUU = new List<string>(oUsersRemoveinBA);
                                                        BusinessAreasEntity objBusinessArea;
                                                        // The area details and its location path are read
                                                        // fresh. The path is the value compared with the
                                                        // groups' owner lists; Prev owner is captured before
                                                        // any change.
                                                        objBusinessArea = objGeneral.GetBusinessAreaDetails(Convert.ToString(Session["AccountID"]), businessArea.RowKey);
                                                        string strOldPath = objGeneral.GetBusinessAreaLocation(Convert.ToString(Session["AccountID"]), objBusinessArea.RowKey);
                                                        string strPrevOwner = objBusinessArea.Owner;
                                                        // Finds the other groups (not the deleted one) whose
                                                        // owner list contains this area's path, compared
                                                        // after trimming the list entries.
                                                        var GroupList = groupList.Where(x => (x.UserName != Group.UserName && !string.IsNullOrEmpty(x.OwnerOfBusinessAreas) && x.OwnerOfBusinessAreas.Split(';').Select(y => y.Trim()).Contains(strOldPath))).ToList();
                                                        // When another group owns the area, its members that
                                                        // are non-customised users are spared. Example:
                                                        // affected u1 and u2, other group members "u2;u3":
                                                        // tempBAUU becomes u1, and owners "u1;u2;u4" become
                                                        // "u2;u4".
                                                        if (GroupList.Count() > 0)
                                                        {
                                                            foreach (UsersEntity groupObj in GroupList)
                                                            {
                                                                byte[] groupUserInBytes = groupObj.GroupUsersInBytes;
                                                                if (!string.IsNullOrEmpty(((groupUserInBytes != null) ? System.Text.Encoding.UTF8.GetString(groupUserInBytes) : "")))
                                                                {

                                                                    // The member bytes are decoded a second time here,
                                                                    // trimmed, and checked with the same non-customised
                                                                    // rule as the deleted group's members.
                                                                    foreach (string sUserID in System.Text.Encoding.UTF8.GetString(groupUserInBytes).Split(';').Select(p => p.Trim()).ToList())
                                                                    {
                                                                        if (coreUserList.Where(u => u.UserName.Trim() == sUserID.Trim()).FirstOrDefault() != null && coreUserList.Where(u => u.UserName.Trim() == sUserID.Trim()).FirstOrDefault().IsPermissionCustomised != "Yes")
                                                                        {
                                                                            if (tempBAUU.Contains(sUserID.Trim()))
                                                                            {
                                                                                tempBAUU.Remove(sUserID.Trim());
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            List<string> tempBAUU2 = new List<string>();
                                                            // The area's stored owners are filtered, keeping
                                                            // their order. When tempBAUU is empty, every owner
                                                            // is kept; the area is still saved and a message
                                                            // still queued, with previous and current owners
                                                            // equal.
                                                            foreach (string strBAOldOwners in businessArea.Owner.Split(';'))
                                                            {
                                                                if (tempBAUU.Count() > 0)
                                                                {
                                                                    if (!tempBAUU.Contains(strBAOldOwners))
                                                                    {
                                                                        tempBAUU2.Add(strBAOldOwners);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    tempBAUU2.Add(strBAOldOwners);
                                                                }
                                                            }
                                                            // Owners are joined back with ";" and no spaces. An
                                                            // empty result leaves Owner as an empty string.
                                                            string tempBAUU3 = "";
                                                            foreach (string strBAOldOwnerIDs in tempBAUU2)
                                                            {
                                                                if (tempBAUU3 == "")
                                                                {
                                                                    tempBAUU3 = strBAOldOwnerIDs;
                                                                }
                                                                else
                                                                {
                                                                    tempBAUU3 = tempBAUU3 + ";" + strBAOldOwnerIDs;
                                                                }
                                                            }

                                                            // The owner list is saved before the message is
                                                            // queued. The message sends the same path as new and
                                                            // old area, and the same contract type as previous
                                                            // and current, so only ownership changes.
                                                            objBusinessArea.Owner = tempBAUU3;
                                                            objGeneral.UpdateBusinessArea(Convert.ToString(Session["AccountID"]), objBusinessArea.RowKey, objBusinessArea);
                                                            QueueStorageHandler queueStorageHelper1 = new QueueStorageHandler("relationaldata");
                                                            string relationalMsg1 = "";
                                                            relationalMsg1 = "";
                                                            relationalMsg1 += "<Message>";
                                                            relationalMsg1 += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                                            relationalMsg1 += "<BusinessAreaID>" + objBusinessArea.RowKey + "</BusinessAreaID>";
                                                            relationalMsg1 += "<NewBusinessArea>" + strOldPath + "</NewBusinessArea>";
                                                            relationalMsg1 += "<OldBusinessArea>" + strOldPath + "</OldBusinessArea>";
                                                            relationalMsg1 += "<PrevOwner>" + strPrevOwner + "</PrevOwner>";
                                                            relationalMsg1 += "<CurOwner>" + objBusinessArea.Owner + "</CurOwner>";
                                                            relationalMsg1 += "<PrevContractType>" + System.Security.SecurityElement.Escape(objBusinessArea.ContractType) + "</PrevContractType>";
                                                            relationalMsg1 += "<CurContractType>" + System.Security.SecurityElement.Escape(objBusinessArea.ContractType) + "</CurContractType>";
                                                            relationalMsg1 += "<RelationalData>BusinessArea</RelationalData>";
                                                            relationalMsg1 += "<Operation>UpdateOwnership</Operation>";
                                                            relationalMsg1 += "</Message>";
                                                            queueStorageHelper1.InsertMessage(relationalMsg1);
                                                        }
                                                        else if (Group.OwnerOfBusinessAreas.Split(';').Select(y => y.Trim()).Contains(strOldPath))
                                                        {
                                                            // Reached when no other group owns the area but the
                                                            // deleted group's owner list holds its path. All
                                                            // affected members are then dropped from the owners.
                                                            // If neither case applies, for example when members
                                                            // owned the area directly, the area is left
                                                            // unchanged.
                                                            List<string> tempBAUU2 = new List<string>();
                                                            foreach (string strBAOldOwners in businessArea.Owner.Split(';'))
                                                            {
                                                                if (tempBAUU.Count() > 0)
                                                                {
                                                                    if (!tempBAUU.Contains(strBAOldOwners))
                                                                    {
                                                                        tempBAUU2.Add(strBAOldOwners);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    tempBAUU2.Add(strBAOldOwners);
                                                                }
                                                            }
                                                            // Joined back with ";" exactly as in the branch
                                                            // above.
                                                            string tempBAUU3 = "";
                                                            foreach (string strBAOldOwnerIDs in tempBAUU2)
                                                            {
                                                                if (tempBAUU3 == "")
                                                                {
                                                                    tempBAUU3 = strBAOldOwnerIDs;
                                                                }
                                                                else
                                                                {
                                                                    tempBAUU3 = tempBAUU3 + ";" + strBAOldOwnerIDs;
                                                                }
                                                            }

                                                            // Save, then queue, with the same message layout as
                                                            // the branch above.
                                                            objBusinessArea.Owner = tempBAUU3;
                                                            objGeneral.UpdateBusinessArea(Convert.ToString(Session["AccountID"]), objBusinessArea.RowKey, objBusinessArea);
                                                            QueueStorageHandler queueStorageHelper1 = new QueueStorageHandler("relationaldata");
                                                            string relationalMsg1 = "";
                                                            relationalMsg1 = "";
                                                            relationalMsg1 += "<Message>";
                                                            relationalMsg1 += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                                            relationalMsg1 += "<BusinessAreaID>" + objBusinessArea.RowKey + "</BusinessAreaID>";
                                                            relationalMsg1 += "<NewBusinessArea>" + strOldPath + "</NewBusinessArea>";
                                                            relationalMsg1 += "<OldBusinessArea>" + strOldPath + "</OldBusinessArea>";
                                                            relationalMsg1 += "<PrevOwner>" + strPrevOwner + "</PrevOwner>";
                                                            relationalMsg1 += "<CurOwner>" + objBusinessArea.Owner + "</CurOwner>";
                                                            relationalMsg1 += "<PrevContractType>" + System.Security.SecurityElement.Escape(objBusinessArea.ContractType) + "</PrevContractType>";
                                                            relationalMsg1 += "<CurContractType>" + System.Security.SecurityElement.Escape(objBusinessArea.ContractType) + "</CurContractType>";
                                                            relationalMsg1 += "<RelationalData>BusinessArea</RelationalData>";
                                                            relationalMsg1 += "<Operation>UpdateOwnership</Operation>";
                                                            relationalMsg1 += "</Message>";
                                                            queueStorageHelper1.InsertMessage(relationalMsg1);
                                                        }
                                                    }
                                                }
                                            }
                                            // Contract areas are handled like business areas, but
                                            // matched against the groups' OwnerOfContractAreas
                                            // lists.
                                            if (!string.IsNullOrEmpty(Group.OwnerOfContractAreas))
                                            {
                                                foreach (var contractarea in areaList.Where(a => a.ParentBusinessAreaID == "0"))
                                                {
                                                    // As above, only contract areas whose owners include
                                                    // an affected member are touched.
                                                    if (contractarea.Owner.Split(';').Select(x => x.Trim()).Any(x => oUsersRemoveinBA.Contains(x)))
                                                    {
                                                        List<string> tempBAUU = new List<string>(oUsersRemoveinBA);
                                                        BusinessAreasEntity objBusinessArea;
                                                        objBusinessArea = objGeneral.GetBusinessAreaDetails(Convert.ToString(Session["AccountID"]), contractarea.RowKey);
                                                        string strOldPath = objGeneral.GetBusinessAreaLocation(Convert.ToString(Session["AccountID"]), objBusinessArea.RowKey);
                                                        string strPrevOwner = objBusinessArea.Owner;
                                                        groupList = userList.Where(g => g.IsGroup == "Yes").ToList();
                                                        // Here the area path is trimmed before comparison;
                                                        // the following else-if compares it untrimmed.
                                                        var GroupList = groupList.Where(x => (x.UserName != Group.UserName && !string.IsNullOrEmpty(x.OwnerOfContractAreas) && x.OwnerOfContractAreas.Split(';').Select(y => y.Trim()).Contains(strOldPath.Trim()))).ToList();
                                                        if (GroupList.Count() > 0)
                                                        {
                                                            foreach (UsersEntity objOwnerGroup in GroupList)
                                                            {
                                                                byte[] groupUserInBytes = objOwnerGroup.GroupUsersInBytes;
                                                                if (!string.IsNullOrEmpty(((groupUserInBytes != null) ? System.Text.Encoding.UTF8.GetString(groupUserInBytes) : "")))
                                                                {

                                                                    // Members of another owning group who are
                                                                    // non-customised users keep ownership of this
                                                                    // contract area.
                                                                    foreach (string intUserID in System.Text.Encoding.UTF8.GetString(groupUserInBytes).Split(';').Select(p => p.Trim()).ToList())
                                                                    {
                                                                        if (coreUserList.Where(u => u.UserName.Trim() == intUserID.Trim()).FirstOrDefault() != null && coreUserList.Where(u => u.UserName.Trim() == intUserID.Trim()).FirstOrDefault().IsPermissionCustomised != "Yes")
                                                                        {
                                                                            if (tempBAUU.Contains(intUserID.Trim()))
                                                                            {
                                                                                tempBAUU.Remove(intUserID.Trim());
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            // Owner filtering, joining, saving and queueing
                                                            // follow the same steps as the business-area branch.
                                                            List<string> tempBAUU2 = new List<string>();
                                                            foreach (string strBAOldOwners in contractarea.Owner.Split(';'))
                                                            {
                                                                if (tempBAUU.Count() > 0)
                                                                {
                                                                    if (!tempBAUU.Contains(strBAOldOwners))
                                                                    {
                                                                        tempBAUU2.Add(strBAOldOwners);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    tempBAUU2.Add(strBAOldOwners);
                                                                }
                                                            }
                                                            string tempBAUU3 = "";
                                                            foreach (string strBAOldOwnerIDs in tempBAUU2)
                                                            {
                                                                if (tempBAUU3 == "")
                                                                {
                                                                    tempBAUU3 = strBAOldOwnerIDs;
                                                                }
                                                                else
                                                                {
                                                                    tempBAUU3 = tempBAUU3 + ";" + strBAOldOwnerIDs;
                                                                }
                                                            }

                                                            // Saved, then an UpdateOwnership message is queued
                                                            // with identical new and old paths.
                                                            objBusinessArea.Owner = tempBAUU3;
                                                            objGeneral.UpdateBusinessArea(Convert.ToString(Session["AccountID"]), objBusinessArea.RowKey, objBusinessArea);
                                                            QueueStorageHandler queueStorageHelper1 = new QueueStorageHandler("relationaldata");
                                                            string relationalMsg1 = "";
                                                            relationalMsg1 = "";
                                                            relationalMsg1 += "<Message>";
                                                            relationalMsg1 += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                                            relationalMsg1 += "<BusinessAreaID>" + objBusinessArea.RowKey + "</BusinessAreaID>";
                                                            relationalMsg1 += "<NewBusinessArea>" + strOldPath + "</NewBusinessArea>";
                                                            relationalMsg1 += "<OldBusinessArea>" + strOldPath + "</OldBusinessArea>";
                                                            relationalMsg1 += "<PrevOwner>" + strPrevOwner + "</PrevOwner>";
                                                            relationalMsg1 += "<CurOwner>" + objBusinessArea.Owner + "</CurOwner>";
                                                            relationalMsg1 += "<PrevContractType>" + System.Security.SecurityElement.Escape(objBusinessArea.ContractType) + "</PrevContractType>";
                                                            relationalMsg1 += "<CurContractType>" + System.Security.SecurityElement.Escape(objBusinessArea.ContractType) + "</CurContractType>";
                                                            relationalMsg1 += "<RelationalData>BusinessArea</RelationalData>";
                                                            relationalMsg1 += "<Operation>UpdateOwnership</Operation>";
                                                            relationalMsg1 += "</Message>";
                                                            queueStorageHelper1.InsertMessage(relationalMsg1);
                                                        }
                                                        else if (Group.OwnerOfContractAreas.Split(';').Select(y => y.Trim()).Contains(strOldPath))
                                                        {
                                                            // No other group owns this contract area, but the
                                                            // deleted group does, so all affected members are
                                                            // removed from its owners.
                                                            List<string> tempBAUU2 = new List<string>();
                                                            foreach (string strBAOldOwners in contractarea.Owner.Split(';'))
                                                            {
                                                                if (tempBAUU.Count() > 0)
                                                                {
                                                                    if (!tempBAUU.Contains(strBAOldOwners))
                                                                    {
                                                                        tempBAUU2.Add(strBAOldOwners);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    tempBAUU2.Add(strBAOldOwners);
                                                                }
                                                            }
                                                            string tempBAUU3 = "";
                                                            foreach (string strBAOldOwnerIDs in tempBAUU2)
                                                            {
                                                                if (tempBAUU3 == "")
                                                                {
                                                                    tempBAUU3 = strBAOldOwnerIDs;
                                                                }
                                                                else
                                                                {
                                                                    tempBAUU3 = tempBAUU3 + ";" + strBAOldOwnerIDs;
                                                                }
                                                            }

                                                            // Saved and announced with the same message layout
                                                            // as the other three ownership branches.
                                                            objBusinessArea.Owner = tempBAUU3;
                                                            objGeneral.UpdateBusinessArea(Convert.ToString(Session["AccountID"]), objBusinessArea.RowKey, objBusinessArea);
                                                            QueueStorageHandler queueStorageHelper1 = new QueueStorageHandler("relationaldata");
                                                            string relationalMsg1 = "";
                                                            relationalMsg1 = "";
                                                            relationalMsg1 += "<Message>";
                                                            relationalMsg1 += "<TenantID>" + Convert.ToString(Session["AccountID"]) + "</TenantID>";
                                                            relationalMsg1 += "<BusinessAreaID>" + objBusinessArea.RowKey + "</BusinessAreaID>";
                                                            relationalMsg1 += "<NewBusinessArea>" + strOldPath + "</NewBusinessArea>";
                                                            relationalMsg1 += "<OldBusinessArea>" + strOldPath + "</OldBusinessArea>";
                                                            relationalMsg1 += "<PrevOwner>" + strPrevOwner + "</PrevOwner>";
                                                            relationalMsg1 += "<CurOwner>" + objBusinessArea.Owner + "</CurOwner>";
                                                            relationalMsg1 += "<PrevContractType>" + System.Security.SecurityElement.Escape(objBusinessArea.ContractType) + "</PrevContractType>";
                                                            relationalMsg1 += "<CurContractType>" + System.Security.SecurityElement.Escape(objBusinessArea.ContractType) + "</CurContractType>";
                                                            relationalMsg1 += "<RelationalData>BusinessArea</RelationalData>";
                                                            relationalMsg1 += "<Operation>UpdateOwnership</Operation>";
                                                            relationalMsg1 += "</Message>";
                                                            queueStorageHelper1.InsertMessage(relationalMsg1);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }


                                // The row is deleted only after its members and areas were
                                // updated. If any earlier step throws, the row stays and the catch
                                // returns the error.
                                oUser.DeleteUser(Convert.ToString(Session["AccountID"]), struser);

                                // One "Delete" activity entry per deleted row, using the name and
                                // row key read before deletion and credited to the session user.
                                UserActivityEntity objUserActivityEntity = new UserActivityEntity(); objUserActivityEntity.ActionType = "Delete";
                                objUserActivityEntity.Activity = "User Group Deleted:" + Group.UserName;
                                objUserActivityEntity.Object = "Users Group";
                                objUserActivityEntity.ObjectID = Group.RowKey;
                                objUserActivityEntity.ParentObject = "Settings";
                                objUserActivityEntity.ParentObjectID = "";
                                objUserActivityEntity.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                                objUserActivity.CreateUserActivity(Convert.ToString(Session["AccountID"]), objUserActivityEntity);


                            }
                        }
                    }
                    // Success is reported even when some IDs matched no row and were skipped.
                    return Json(new { status = true, message = "Saved" }, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    // The error is logged with Low priority under the Users module, with the
                    // session account, which is known to be set because of the outer check.
                    eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "SettingsController : DeleteUserGroup", Session["AccountID"].ToString(), LogPriority.Low.ToString(), ModuleType.Users.ToString(), LogType.Backend.ToString());
                    // Only the exception message goes back, as a bare JSON string, not the status
                    // object. DenyGet blocks JSON results only for GET requests, so it does not
                    // affect this DELETE action.
                    return Json(ex.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                // No account in session: no storage is touched and a status-false "Not Found"
                // object is returned.
                return Json(new { status = false, message = "Not Found" }, JsonRequestBehavior.AllowGet);
            }
        }
    }
}
