/*
 * Replaces one user with another across a tenant's data, driven by "Yes" flags in the submitted
 * form. Each selected section edits the owner, administrator, signatory or assignee fields in
 * contracts, business areas, milestones, obligations, legal entities, requests and global
 * settings. Running workflows are not edited here; a queue message is posted for them instead.
 * Contract edits are only gathered while the sections run, then written in one bulk update with
 * per-contract permission flags. After all sections, both user records are saved and one activity
 * entry lists every section that ran.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Cyvivik.eContracts365.SecurityManager;
using Microsoft.SharePoint.Client;
using System.Data;

using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.ProjectManager;
using Cyvivik.eContracts365.WorkflowManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ReportManager;

using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        #region "PUT METHODS"

        //
        // PUT: /Settings/ReplaceUser

        [HttpPut]
        [AntiForgeryToken]
        public ActionResult ReplaceUser(FormCollection collection)
        {
            // Starts as a summary of the two names, and each section that runs appends its own
            // clause. The final text is logged as the user activity.
            string activityDescription = "";
            try
            {
                // The tenant comes only from the session. Without an account ID, nothing is read
                // or changed and a plain message is returned.
                if (Session["AccountID"] != null)
                {
                    string tenantID = Convert.ToString(Session["AccountID"]);
                    string replaceBy = collection["ReplaceBy"];
                    string userId = collection["UserID"];
                    string userName = collection["UserName"];
                    string newUserId = collection["NewUserID"];
                    string newUserName = collection["NewUserName"];
                    activityDescription = "User Replace from " + userName + " to " + newUserName;
                    AccountManager.AccountManager accountManager = new AccountManager.AccountManager();
                    General.General general = new General.General();
                    LookupValuesManager lookupManager = new LookupValuesManager();
                    // Both user records are loaded once and edited in memory by several sections
                    // (user types, business areas, role settings). They are saved only at the end,
                    // so a later section sees the changes an earlier one made.
                    UsersEntity oldUserDetails = accountManager.GetUserDetails(tenantID, userId, "", "");
                    UsersEntity newUserDetails = accountManager.GetUserDetails(tenantID, newUserId, "", "");
                    // The business area list is shared by the Contract Area Admin and Business
                    // Area Owner sections.
                    IEnumerable<BusinessAreasEntity> baList = general.GetBusinessAreas(tenantID);
                    ContractManager.ContractManager cMngr = new ContractManager.ContractManager();
                    // Loaded lazily by the first contract-related section that needs it, then
                    // reused by the others, so contracts are fetched at most once per request.
                    IEnumerable<ContractsEntity> cmDetails = null;

                    //Ownership
                    bool ownershipFlag = false;
                    // Each contract-related section sets a flag and fills its own list. The lists
                    // are merged later so that every contract is written once, with flags that
                    // reflect every role it matched.
                    List<ContractsEntity> ownershipEntities = new List<ContractsEntity>();
                    bool contractAreaAdmin = false;
                    List<ContractsEntity> contractAreaAdminEntities = new List<ContractsEntity>();
                    bool businessAreaOwnerFlag = false;
                    List<ContractsEntity> businessAreaOwnerEntities = new List<ContractsEntity>();
                    bool renewalRemindersFlag = false;
                    List<ContractsEntity> renewalRemindersEntities = new List<ContractsEntity>();
                    List<ContractsEntity> permissionUpdateEntities = new List<ContractsEntity>();

                    // Form values must equal "Yes" exactly; any other value, or a missing key,
                    // skips the section.
                    if (collection["ContractOwnership"] == "Yes")
                    {
                        cmDetails = cMngr.GetContracts(tenantID);
                        // A contract matches when its semicolon-separated ContractManagers list
                        // has an entry equal to the old user name, ignoring case and surrounding
                        // spaces. For example, "ann; Bob" matches "Ann".
                        IEnumerable<ContractsEntity> tempList = cmDetails.Where(p => p.ContractManagers.ToLower().Split(';').Select(s => s.Trim()).Contains(userName.ToLower()));
                        ownershipFlag = true;
                        // ToList forces the Select to run at once, so the ContractManagers text is
                        // rewritten now, before later sections look at the same contracts.
                        ownershipEntities = tempList.Select(p => { p.ContractManagers = p.ContractManagers.Replace(userName, newUserName); return p; }).ToList();
                        activityDescription = activityDescription + "Contract Ownership replaced from " + userName + " to " + newUserName + ";";
                    }
                    if (collection["ContractAreaAdmin"] == "Yes")
                    {

                        // This section only acts when the old user actually has the Contract Area
                        // Administrator type. The activity text further down is still appended
                        // either way.
                        if (oldUserDetails.UserType.Contains("Contract Area Administrator"))
                        {
                            string[] tempArr = oldUserDetails.UserType.Split(new char[] { ';' });
                            // Removes the role and trims and deduplicates the rest. For example,
                            // "Viewer; Contract Area Administrator; Viewer" becomes "Viewer".
                            tempArr = tempArr.Where(r => r.Trim() != "Contract Area Administrator").Select(a => a.Trim()).Distinct().ToArray();
                            oldUserDetails.UserType = string.Join("; ", tempArr);
                            if (!newUserDetails.UserType.Contains("Contract Area Administrator"))
                            {
                                newUserDetails.UserType = newUserDetails.UserType + "; Contract Area Administrator";
                            }
                            // Finds business areas whose Owner list has the old user as an entry,
                            // using the same case-insensitive, trimmed match as the contracts.
                            IEnumerable<BusinessAreasEntity> areaList = baList.Where(b => b.Owner.ToLower().Split(';').Select(s => s.Trim()).Contains(userName.ToLower()));
                            if (areaList != null)
                            {
                                // This Select is deferred. The Owner text is rewritten only when
                                // UpdateBulk enumerates the sequence.
                                areaList = areaList.Select(b => {
                                    b.Owner = b.Owner.Replace(userName, newUserName); return b;
                                });
                                general.UpdateBulk(tenantID, areaList, "BusinessAreas");
                            }
                            // Fetches contracts only if no earlier section has already loaded
                            // them.
                            if (cmDetails == null)
                            {
                                cmDetails = cMngr.GetContracts(tenantID);
                            }
                            // Matches on the ContractAreaAdministrators field and rewrites it, in
                            // the same way as the ownership section does for ContractManagers.
                            IEnumerable<ContractsEntity> tempList = cmDetails.Where(p => p.ContractAreaAdministrators.ToLower().Split(';').Select(s => s.Trim()).Contains(userName.ToLower()));
                            contractAreaAdmin = true;
                            contractAreaAdminEntities = tempList.Select(p => { p.ContractAreaAdministrators = p.ContractAreaAdministrators.Replace(userName, newUserName); return p; }).ToList();
                        }

                        activityDescription = activityDescription + "ContractArea Admin replaced from " + userName + " to " + newUserName + ";";
                    }
                    if (collection["BusinessAreaOwner"] == "Yes")
                    {
                        string[] baArrNew = null;
                        // As with Contract Area Administrator, nothing changes unless the old user
                        // has the Business Area Owner type.
                        if (oldUserDetails.UserType.Contains("Business Area Owner"))
                        {
                            string[] tempArr = oldUserDetails.UserType.Split(new char[] { ';' });
                            tempArr = tempArr.Where(r => r.Trim() != "Business Area Owner").Select(a => a.Trim()).Distinct().ToArray();
                            oldUserDetails.UserType = string.Join("; ", tempArr);

                            // The old user's owned areas are captured before any merge. The list
                            // may be narrowed below, and it also selects the contracts whose
                            // BusinessAreaOwners get rewritten.
                            baArrNew = oldUserDetails.OwnerOfBusinessAreas.Split(new char[] { ';' });
                            // If the new user is not yet an owner, it takes over the old user's
                            // area list unchanged. Otherwise the two lists are merged.
                            if (!newUserDetails.UserType.Contains("Business Area Owner"))
                            {
                                newUserDetails.UserType = newUserDetails.UserType + "; Business Area Owner";
                                newUserDetails.OwnerOfBusinessAreas = oldUserDetails.OwnerOfBusinessAreas;
                            }
                            else
                            {
                                // Merge example: the new user owns "B;C" and the old user owns
                                // "A;B". baArrCur becomes [B, C] and baArrNew is filtered to [A],
                                // so the result is "B;C;A".
                                string[] baArrCur = newUserDetails.OwnerOfBusinessAreas.Split(new char[] { ';' });
                                baArrCur = baArrCur.Where(r => r.Trim() != "").Select(a => a.Trim()).Distinct().ToArray();
                                baArrNew = baArrNew.Where(r => !baArrCur.Contains(r.Trim())).Select(a => a.Trim()).Distinct().ToArray();
                                baArrCur = baArrCur.Concat(baArrNew).ToArray();
                                newUserDetails.OwnerOfBusinessAreas = string.Join(";", baArrCur);
                            }
                            IEnumerable<BusinessAreasEntity> areaList = baList.Where(b => b.Owner.ToLower().Split(';').Select(s => s.Trim()).Contains(userName.ToLower()));
                            if (areaList != null)
                            {
                                areaList = areaList.Select(b => {
                                    b.Owner = b.Owner.Replace(userName, newUserName); return b;
                                });
                                general.UpdateBulk(tenantID, areaList, "BusinessAreas");
                            }
                            if (cmDetails == null)
                            {
                                cmDetails = cMngr.GetContracts(tenantID);
                            }
                            // Picks contracts whose BusinessArea is one of the areas in baArrNew
                            // and rewrites the old name in their BusinessAreaOwners. The entries
                            // are compared exactly as split, without trimming.
                            businessAreaOwnerEntities = cmDetails.Where(p => baArrNew.Contains(p.BusinessArea)).Select(p => { p.BusinessAreaOwners = p.BusinessAreaOwners.Replace(userName, newUserName); return p; }).ToList();
                            businessAreaOwnerFlag = true;
                        }
                        activityDescription = activityDescription + "BusinessArea Owner replaced from " + userName + " to " + newUserName + ";";
                    }
                    if (collection["MilestoneOwnership"] == "Yes")
                    {
                        // Milestones are filtered by owner name through GetFilteredMilestones. The
                        // arguments other than tenant and user name are passed empty or zero.
                        IEnumerable<MilestonesEntity> milestoneCollection = general.GetFilteredMilestones(tenantID, "", userName, "", "", "", "", 0, 0, "No");
                        foreach (MilestonesEntity milestone in milestoneCollection.ToList())
                        {
                            // If the owner text already contains the new name, a plain replace
                            // would list the new user twice. Instead the old name is removed and
                            // the list is cleaned.
                            if (!milestone.MilestoneOwner.Contains(newUserName))
                            {
                                milestone.MilestoneOwner = milestone.MilestoneOwner.Replace(userName, newUserName);
                            }
                            else
                            {
                                // Example: "Ann; Bob", with Ann replaced by Bob, becomes "; Bob".
                                // Splitting, dropping blanks, trimming and Distinct give "Bob".
                                string[] tempMSArr = milestone.MilestoneOwner.Replace(userName, "").Split(new char[] { ';' });
                                tempMSArr = tempMSArr.Where(y => y.Trim() != "").Select(m => m.Trim()).Distinct().ToArray();
                                milestone.MilestoneOwner = string.Join("; ", tempMSArr);
                            }
                            general.UpdateMilestone(tenantID, milestone.RowKey, milestone);
                        }
                        activityDescription = activityDescription + "Milestone Ownership replaced from " + userName + " to " + newUserName + ";";
                    }
                    // ** Replace Milestone Owner

                    if (collection["ObligationOwnership"] == "Yes")
                    {
                        // Obligations follow the same pattern as milestones: filter by owner, then
                        // replace or remove the old name and save each one.
                        IEnumerable<ObligationsEntity> obligationCollection = general.GetFilteredObligations(tenantID, userName, "", "", "", "", 0, 0);
                        foreach (ObligationsEntity obligation in obligationCollection)
                        {
                            if (!obligation.ObligationOwner.Contains(newUserName))
                            {
                                obligation.ObligationOwner = obligation.ObligationOwner.Replace(userName, newUserName);
                            }
                            else
                            {
                                string[] tempOBArr = obligation.ObligationOwner.Replace(userName, "").Split(new char[] { ';' });
                                tempOBArr = tempOBArr.Where(y => y.Trim() != "").Select(m => m.Trim()).Distinct().ToArray();
                                obligation.ObligationOwner = string.Join("; ", tempOBArr);
                            }
                            general.UpdateObligation(tenantID, obligation.RowKey, obligation);
                        }
                        activityDescription = activityDescription + "Obligation Ownership replaced from " + userName + " to " + newUserName + ";";
                    }
                    // ** Replace Obligation Owner

                    if (collection["RenewalReminders"] == "Yes")
                    {
                        // Renewal reminder recipients are matched and rewritten like contract
                        // managers. These contracts later count as owner contracts when the flags
                        // are set.
                        if (cmDetails == null)
                        {
                            cmDetails = cMngr.GetContracts(tenantID);
                        }
                        IEnumerable<ContractsEntity> tempList = cmDetails.Where(p => p.SendRenewReminderTo.ToLower().Split(';').Select(s => s.Trim()).Contains(userName.ToLower()));
                        renewalRemindersFlag = true;
                        renewalRemindersEntities = tempList.Select(p => { p.SendRenewReminderTo = p.SendRenewReminderTo.Replace(userName, newUserName); return p; }).ToList();
                        activityDescription = activityDescription + "Renewal Reminders replaced from " + userName + " to " + newUserName + ";";
                    }
                    // ** Replace Renewal Reminders Notifications

                    if (collection["RunningWorkflows"] == "Yes")
                    {
                        // Running workflows are not changed in this request. A message on the
                        // "relationaldata" queue carries the tenant, both names and the
                        // ReplaceUserRunningWorkflows marker, so that code outside this controller
                        // can apply the change.
                        QueueStorageHandler queueStorageHandler = new QueueStorageHandler("relationaldata");
                        string Json = "";
                        Json += "<Message>";
                        Json += "<TenantID>" + tenantID + "</TenantID>";
                        Json += "<UserName>" + userName + "</UserName>";
                        Json += "<NewUserName>" + newUserName + "</NewUserName>";
                        Json += "<RelationalData>" + "ReplaceUserRunningWorkflows" + "</RelationalData>";
                        Json += "</Message>";
                        // The message text is XML-tagged even though the variable is named Json.
                        // It is built by string concatenation, so the names go in as given.
                        queueStorageHandler.InsertMessage(Json);

                        activityDescription = activityDescription + "Running Workflows replaced from " + userName + " to " + newUserName + ";";
                    }
                    // ** Replace Authorized Signatory

                    if (collection["AuthorizedSignatory"] == "Yes")
                    {
                        IEnumerable<LegalEntity> legalList = lookupManager.GetLegalEntities(tenantID);

                        // Keeps only legal entities that list the old user as an authorized
                        // signatory, using the same case-insensitive, trimmed entry match.
                        legalList = legalList.Where(p => p.AuthorizedSignatory.ToLower().Split(';').Select(s => s.Trim()).Contains(userName.ToLower()));
                        string[] authSigneesArr = new string[] { };
                        foreach (LegalEntity obj in legalList)
                        {
                            // Lowercases and normalises "; " to ";" so the new name can be checked
                            // as an exact entry rather than as a substring.
                            authSigneesArr = obj.AuthorizedSignatory.ToLower().Replace("; ", ";").Split(new char[] { ';' });
                            if (!authSigneesArr.Contains(newUserName.ToLower()))
                            {
                                obj.AuthorizedSignatory = obj.AuthorizedSignatory.Replace(userName, newUserName);
                            }
                            else
                            {
                                // When the new user is already a signatory, the old name is
                                // removed and the list is rebuilt without blanks or duplicates, as
                                // with milestones.
                                authSigneesArr = obj.AuthorizedSignatory.Replace(userName, "").Split(new char[] { ';' });
                                authSigneesArr = authSigneesArr.Where(y => y.Trim() != "").Select(m => m.Trim()).Distinct().ToArray();
                                obj.AuthorizedSignatory = string.Join("; ", authSigneesArr);
                            }
                            lookupManager.UpdateLegalEntity(tenantID, obj.RowKey, obj);
                        }
                        activityDescription = activityDescription + "Authorized Signatory replaced from " + userName + " to " + newUserName + ";";
                    }
                    // ** Account Owner

                    if (collection["AccountOwner"] == "Yes")
                    {
                        //split account type on ';'
                        List<string> tempOldUType = oldUserDetails.UserType.Split(new char[] { ';' }).Select(p => p.Trim()).ToList();
                        //if 'Account Owner' found in array then remove it from array
                        //join array on ';' to get back the account type string
                        if (tempOldUType.Contains("Account Owner"))
                        {
                            // List.Remove drops only the first "Account Owner" entry. The
                            // remaining types are joined back with "; ".
                            tempOldUType.Remove("Account Owner");
                            oldUserDetails.UserType = string.Join("; ", tempOldUType);
                        }

                        //split account type on ';'
                        List<string> tempNewUType = newUserDetails.UserType.Split(new char[] { ';' }).Select(p => p.Trim()).ToList();
                        //if 'Account Owner' not found in array then add it in the array
                        //join array on ';' to get back the account type string
                        if (!tempNewUType.Contains("Account Owner"))
                        {
                            // Adds the type only if it is missing, so repeating the request does
                            // not duplicate it on the new user.
                            tempNewUType.Add("Account Owner");
                            newUserDetails.UserType = string.Join("; ", tempNewUType);
                        }
                        activityDescription = activityDescription + "Account Owner replaced from " + userName + " to " + newUserName + ";";
                    }

                    #region "Request Assignment Settings"
                    //update user in Request Assignment Settings..
                    if (collection["RequestAssignmentSettings"] == "Yes")
                    {
                        // The global settings hold a tenant-wide UserRoleSetting list. When no
                        // settings exist, nothing is changed, but the activity text is still
                        // appended.
                        GlobalSettingsEntity settingsEntity = general.GetGlobalSettings(tenantID);
                        if (settingsEntity != null)
                        {
                            List<string> tempUserRoleSetting = settingsEntity.UserRoleSetting.Split(new char[] { ';' }).Select(p => p.Trim()).ToList();
                            // The match is by exact trimmed entry against the stored UserName of
                            // the old user. The new user's name is appended at the end of the list
                            // rather than placed at the old position.
                            if (tempUserRoleSetting.Contains(oldUserDetails.UserName))
                            {
                                tempUserRoleSetting.Remove(oldUserDetails.UserName);
                                tempUserRoleSetting.Add(newUserDetails.UserName);
                                settingsEntity.UserRoleSetting = string.Join("; ", tempUserRoleSetting);
                                general.InsertOrUpdateGlobalSettings(settingsEntity);
                            }
                        }
                        activityDescription = activityDescription + "Request Assignment Settings replaced from " + userName + " to " + newUserName + ";";
                    }
                    #endregion

                    #region "User Roles Settings"
                    // Unions the old user's role settings into the new user's, keeping the new
                    // user's entries first and skipping entries that are already present.
                    if (collection["UserRoles"] == "Yes")
                    {
                        List<string> tempCurrentUserRoleSetting = oldUserDetails.UserRoleSetting.Split(new char[] { ';' }).Select(p => p.Trim()).ToList();
                        List<string> tempNewUserRoleSetting = newUserDetails.UserRoleSetting.Split(new char[] { ';' }).Select(p => p.Trim()).ToList();
                        foreach (string temp in tempCurrentUserRoleSetting)
                        {
                            if (!tempNewUserRoleSetting.Contains(temp))
                            {
                                tempNewUserRoleSetting.Add(temp);
                            }
                        }
                        newUserDetails.UserRoleSetting = string.Join("; ", tempNewUserRoleSetting);
                        // The old user loses all role settings. The record is saved only at the
                        // end of the method.
                        oldUserDetails.UserRoleSetting = "";
                        activityDescription = activityDescription + "User Roles replaced from " + userName + " to " + newUserName + ";";
                    }
                    #endregion

                    #region "Requests – Assigned to"
                    //update user..
                    if (collection["RequestAssignedto"] == "Yes")
                    {
                        RequestManager.RequestManager requestManager = new RequestManager.RequestManager();
                        // Only requests whose AssignedTo list contains the old name as a trimmed,
                        // case-insensitive entry are visited.
                        IEnumerable<RequestEntity> tempRequestData = requestManager.GetRequests(tenantID).Where(p => p.AssignedTo.ToLower().Split(';').Select(s => s.Trim()).Contains(userName.ToLower()));
                        string[] arr;
                        foreach (RequestEntity entityRequest in tempRequestData)
                        {
                            // arr and listAssignedTo are split the same way, so an index found in
                            // the list refers to the same entry in arr.
                            arr = entityRequest.AssignedTo.Split(new char[] { ';' });
                            List<string> listAssignedTo = entityRequest.AssignedTo.Split(new char[] { ';' }).ToList();
                            int indexOld = listAssignedTo.FindIndex(delegate (string inputValue) { return inputValue.Trim().ToLower() == userName.Trim().ToLower(); });
                            if (indexOld >= 0)
                            {
                                int indexNew = listAssignedTo.FindIndex(delegate (string inputValue) { return inputValue.Trim().ToLower() == newUserName.Trim().ToLower(); });
                                if (indexNew < 0)
                                {
                                    // Example: AssignedTo "Ann; Cal", Ann replaced by Bob.
                                    // indexOld is 0 and indexNew is -1, so arr becomes [Bob, "
                                    // Cal"], which is saved as "Bob; Cal".
                                    arr[indexOld] = newUserName;
                                }
                                else
                                {
                                    // When the new user is already assigned, the old entry is
                                    // simply dropped. For example, "Ann; Bob" becomes "Bob".
                                    arr = arr.Where(a => a.Trim().ToLower() != userName.Trim().ToLower()).ToArray();
                                }
                            }
                            // Normalises every visited request the same way, trimming, dropping
                            // blanks and deduplicating, whichever branch ran.
                            arr = arr.Where(a => a.Trim() != "").Select(a => a.Trim()).Distinct().ToArray();
                            entityRequest.AssignedTo = string.Join("; ", arr);
                            requestManager.UpdateRequest(tenantID, entityRequest.RowKey, entityRequest);
                            // Each changed request gets an Updated message attributed to the
                            // ReplaceBy value from the form.
                            requestManager.AddRequestMessage(tenantID, entityRequest.RowKey, eContractsOperationEnums.Updated.ToString(), replaceBy);
                        }
                        activityDescription = activityDescription + "Requests Assigned to replaced " + userName + " to " + newUserName;
                    }
                    #endregion

                    #region "Update Contract"
                    // Contracts are written only if at least one contract-related section actually
                    // found work to do. The non-short-circuit | has no effect here because the
                    // operands are plain flags.
                    if (ownershipFlag | contractAreaAdmin | businessAreaOwnerFlag | renewalRemindersFlag)
                    {
                        permissionUpdateEntities.AddRange(ownershipEntities);
                        permissionUpdateEntities.AddRange(contractAreaAdminEntities);
                        permissionUpdateEntities.AddRange(businessAreaOwnerEntities);
                        permissionUpdateEntities.AddRange(renewalRemindersEntities);

                        List<string> ownership_RKOnly = new List<string>();
                        // Ownership and renewal reminder contracts share one key list, because
                        // both set IsContractOwner below.
                        ownership_RKOnly.AddRange(ownershipEntities.Select(p => p.RowKey).Distinct().ToList());
                        ownership_RKOnly.AddRange(renewalRemindersEntities.Select(p => p.RowKey).Distinct().ToList());
                        ownership_RKOnly = ownership_RKOnly.Distinct().ToList();

                        // Keeps one entity per RowKey, taking the first in the order ownership,
                        // area admin, business area owner, renewal. Field edits made to a
                        // different object with the same key are kept only if the entities are the
                        // same instances.
                        permissionUpdateEntities = permissionUpdateEntities.GroupBy(p => p.RowKey).Select(g => g.FirstOrDefault()).ToList();
                        permissionUpdateEntities = permissionUpdateEntities.Select(ce =>
                        {
                            // IsContractOwner is set true if the contract's key is in the
                            // ownership or renewal list and false otherwise, so every written
                            // contract gets an explicit value.
                            var keyFilter = (from temp in ownership_RKOnly
                                             where temp == ce.RowKey
                                             select temp).ToList();
                            if (keyFilter.Count > 0)
                            {
                                ce.IsContractOwner = true;
                            }
                            else
                            {
                                ce.IsContractOwner = false;
                            }

                            // IsContractAreaAdmin is derived the same way from the Contract Area
                            // Admin list.
                            var areaFilter = (from temp in contractAreaAdminEntities
                                              where temp.RowKey == ce.RowKey
                                              select temp).ToList();

                            if (areaFilter.Count > 0)
                            {
                                ce.IsContractAreaAdmin = true;
                            }
                            else
                            {
                                ce.IsContractAreaAdmin = false;
                            }

                            // IsBusinessAreaOwner is derived from the business area owner list. A
                            // contract matched by several sections ends up with several flags set.
                            var businessOwner = (from temp in businessAreaOwnerEntities
                                                 where temp.RowKey == ce.RowKey
                                                 select temp).ToList();
                            if (businessOwner.Count > 0)
                            {
                                ce.IsBusinessAreaOwner = true;
                            }
                            else
                            {
                                ce.IsBusinessAreaOwner = false;
                            }
                            return ce;
                        }).ToList();

                        //Updating the ownership permission for all the contracts
                        if (cMngr.UpdateContractBulk(tenantID, permissionUpdateEntities.AsEnumerable()))
                        {
                            //Adding messages to the contracts whose owner is changed
                            foreach (ContractsEntity ce in ownershipEntities)
                            {
                                // Contracts whose manager changed are logged as Updated. The
                                // messages are added only when the bulk update reports success.
                                cMngr.AddContractMessage(tenantID, ce.RowKey, eContractsOperationEnums.Updated.ToString(), replaceBy);
                            }

                            List<ContractsEntity> txtPermissionUpdateEntities = new List<ContractsEntity>();
                            // Every other written contract, one that only changed admin, area
                            // owner or reminder roles and not ownership, is logged as
                            // PermissionUpdated instead.
                            txtPermissionUpdateEntities = permissionUpdateEntities.Where(p => ownershipEntities.Select(x1 => x1.RowKey).Contains(p.RowKey) == false).ToList();
                            foreach (ContractsEntity qq in txtPermissionUpdateEntities.ToList())
                            {
                                cMngr.AddContractMessage(tenantID, qq.RowKey, eContractsOperationEnums.PermissionUpdated.ToString(), replaceBy);
                            }
                        }
                    }
                    #endregion

                    //Update user details
                    accountManager.UpdateUser(tenantID, userId, oldUserDetails);
                    // Both user records are saved after all sections, so user type, business area
                    // and role changes from every section are persisted together.
                    accountManager.UpdateUser(tenantID, newUserId, newUserDetails);

                    //Logging user activity
                    UserActivityEntity uae = new UserActivityEntity();
                    uae.ActionType = eContractsOperationEnums.Replace.ToString();
                    // The activity text starts with "Replace With" followed directly by the
                    // summary built up through the method.
                    uae.Activity = "Replace With" + activityDescription;
                    uae.Object = "User";
                    uae.ObjectID = oldUserDetails.RowKey;
                    uae.ParentObject = "Settings";
                    uae.ParentObjectID = "";
                    // The acting user name is read from the session and decoded twice, first as a
                    // URI escape and then as a URL encoding.
                    uae.UserID = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(Session["UserName"])));
                    General.UserActivityManager oUserActivityManager = new General.UserActivityManager();
                    oUserActivityManager.CreateUserActivity(Convert.ToString(Session["AccountID"]), uae);

                    // The caller receives "Saved" once all selected sections have run. Errors from
                    // a section are only reported through the catch below.
                    return Json("Saved");
                }
                else
                {
                    // Returned when the session has no AccountID; no data is read or written.
                    return Json("Account ID Not Available");
                }

            }
            catch (Exception ex)
            {
                eContracts365ErrorLog oeContracts365ErrorLog = new eContracts365ErrorLog();
                // The error is logged with high priority under the Settings module, using the
                // account ID from the session.
                oeContracts365ErrorLog.LogError(ex, "SettingsController : ReplaceUser", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Exception.ToString());
                // The exception message itself is returned as the JSON result. Changes made by
                // sections that ran before the failure stay in place.
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }
        }

        #endregion //"PUT METHODS"
    }
}
