/*
 * Reads and writes per-account security data in Azure Table Storage: one role-and-permission
 * record per account in the RolesAndPermission table, and any number of permission sets in the
 * PermissionSet table, both partitioned by account ID. GetUserPermission combines the two sources.
 * It gets the user's role from the account manager and loads the account's role record. It then
 * parses the XML fragment stored for that role and maps each area's level name through
 * GetPermission into the short names it returns. Every public method catches all exceptions, logs
 * them with the account ID and extra context, and then returns null, false or a partly filled
 * object instead of throwing. The storage handler, error log and account manager live in fields
 * that each method re-creates if null, and Dispose releases the handler and manager.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.SecurityManager
{
    public class SecurityManager
    {
        /// <summary>
        /// Shared by all storage methods for table access; each method assigns a new handler first
        /// if this is null.
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();
        /// <summary>
        /// Used only inside catch blocks; each catch re-creates it when null so that logging has an
        /// object to call.
        /// </summary>
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        /// <summary>
        /// Supplies user details to GetUserPermission, which takes the user's role from them.
        /// </summary>
        Cyvivik.eContracts365.AccountManager.AccountManager objAccMng = new Cyvivik.eContracts365.AccountManager.AccountManager();

        /// <summary>
        /// Assigns new instances to all three fields, replacing the ones the field initializers
        /// created.
        /// </summary>
        public SecurityManager()
        {
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
            objAccMng = new Cyvivik.eContracts365.AccountManager.AccountManager();
        }

        /// <summary>
        /// Get Roles and Permission List from Table Storage
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public RolesAndPermission GetRolePermission(string accountID)
        {
            RolesAndPermission rolePermission = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //Get Reference To Table Storage
                CloudTable roleAndPermissionTable = objTableStorage.GetTableReference("RolesAndPermission");
                // Makes sure the table exists before the query runs, so an account without a
                // record gets null from FirstOrDefault.
                roleAndPermissionTable.CreateIfNotExists();
                //Query To Fetch Data From Table Storage
                TableQuery<RolesAndPermission> query = new TableQuery<RolesAndPermission>().
                                                Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                IEnumerable<RolesAndPermission> queryResult = roleAndPermissionTable.ExecuteQuery(query);
                // SaveRolePermission writes each account's record with PartitionKey and RowKey
                // both set to the account ID, so a partition it writes holds one row.
                // FirstOrDefault returns that row, or null when the account has none.
                rolePermission = queryResult.FirstOrDefault();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Read failures are logged at High priority under the Account module, while the
                // write methods log at Normal. The caller gets null both when no record exists and
                // when the query throws, and can tell the two apart only from the log.
                objErrorLog.LogError(ex, "SecurityManager : GetRolePermission", accountID, LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.Error.ToString());
            }

            return rolePermission;
        }

        /// <summary>
        /// Save a Roles and Permission to Table Storage
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="rolePermission"></param>
        public void SaveRolePermission(string accountID, RolesAndPermission rolePermission)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Both keys are the account ID, which gives one record per account that
                // GetRolePermission reads back by partition; saving again for the same account
                // targets the same row.
                rolePermission.PartitionKey = accountID;
                rolePermission.RowKey = accountID;
                // Writes to the same RolesAndPermission table that GetRolePermission queries.
                objTableStorage.MergeOrInsert("RolesAndPermission", rolePermission, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity is serialized to XML and passed to the log so the data that failed to
                // save is kept alongside the exception.
                StringWriter strWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(rolePermission.GetType());
                serializer.Serialize(strWriter, rolePermission);
                string xmlContent = strWriter.ToString();
                objErrorLog.LogError(ex, "SecurityManager : SaveRolePermission", accountID, LogPriority.Normal.ToString(), ModuleType.Account.ToString(), LogType.Error.ToString(), xmlContent);
            }
        }

        /// <summary>
        /// Get User Role and Permission
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public UserRoleAndPermission GetUserPermission(string accountID, string userID)
        {
            // Created up front and returned even when the user is not found, the account has no
            // role record, or an exception occurs; in those cases this method assigns none of its
            // properties.
            UserRoleAndPermission roleAndPermission = new UserRoleAndPermission();
            try
            {
                if (objAccMng == null)
                {
                    objAccMng = new Cyvivik.eContracts365.AccountManager.AccountManager();
                }

                // Only the account and user IDs identify the user here; the last two arguments are
                // passed as empty strings.
                UsersEntity user = objAccMng.GetUserDetails(accountID, userID, "","");
                // A null user skips every lookup, so the caller receives the result object with
                // nothing assigned.
                if (user != null)
                {
                    // Loads the account's single role record, whose properties hold one XML
                    // fragment per role; the switch below picks the fragment for this user's role.
                    RolesAndPermission rolePermission = GetRolePermission(accountID); //get role & permiiton from table
                    string strRole = string.Empty;
                    string strContract = string.Empty;
                    string strDocument = string.Empty;
                    string strActivity = string.Empty;
                    string strCounterparty = string.Empty;
                    string strUsers = string.Empty;
                    string strReports = string.Empty;

                    // The role must match a case label exactly, including letter case and spacing.
                    // Any other value leaves all six permission strings empty, but UserRole is
                    // still set to it after the switch.
                    strRole = user.Role; // get role for selected user

                    if (rolePermission != null)
                    {
                        XmlDocument xmlDocumentRolePermission = new XmlDocument();

                        // Roles differ in the areas they read. Administrators and managers read
                        // all six areas under OverAll, and business owners read all but Reports.
                        // Approvers and business users read Records, Documents and Activity under
                        // Share, while guests read only Documents. Areas a role does not read stay
                        // empty strings.
                        switch (strRole)
                        {
                            case "Contract Administrator":
                                // Reads the Administartors property, and the XPath below expects
                                // an Administrators root with an OverAll child. If a node is
                                // absent, SelectSingleNode returns null and reading InnerText
                                // throws. The catch then logs the error before any result
                                // properties are set.
                                xmlDocumentRolePermission.LoadXml(rolePermission.Administartors);

                                XmlNode Admin_Record = xmlDocumentRolePermission.SelectSingleNode("Administrators/OverAll/Records");
                                // InnerText is the level name stored in the element; for example,
                                // Full Control becomes Manage through GetPermission.
                                strContract = GetPermission(Admin_Record.InnerText);

                                Admin_Record = xmlDocumentRolePermission.SelectSingleNode("Administrators/OverAll/Documents");
                                strDocument = GetPermission(Admin_Record.InnerText);

                                Admin_Record = xmlDocumentRolePermission.SelectSingleNode("Administrators/OverAll/Activity");
                                strActivity = GetPermission(Admin_Record.InnerText);

                                Admin_Record = xmlDocumentRolePermission.SelectSingleNode("Administrators/OverAll/Counterparty");
                                strCounterparty = GetPermission(Admin_Record.InnerText);

                                Admin_Record = xmlDocumentRolePermission.SelectSingleNode("Administrators/OverAll/Users");
                                strUsers = GetPermission(Admin_Record.InnerText);

                                Admin_Record = xmlDocumentRolePermission.SelectSingleNode("Administrators/OverAll/Reports");
                                strReports = GetPermission(Admin_Record.InnerText);
                                break;
                            case "Contract Manager":
                                // Same steps as the administrator case, but reading the Managers
                                // fragment with a Managers root element.
                                xmlDocumentRolePermission.LoadXml(rolePermission.Managers);

                                XmlNode Manager_Record = xmlDocumentRolePermission.SelectSingleNode("Managers/OverAll/Records");
                                strContract = GetPermission(Manager_Record.InnerText);

                                Manager_Record = xmlDocumentRolePermission.SelectSingleNode("Managers/OverAll/Documents");
                                strDocument = GetPermission(Manager_Record.InnerText);

                                Manager_Record = xmlDocumentRolePermission.SelectSingleNode("Managers/OverAll/Activity");
                                strActivity = GetPermission(Manager_Record.InnerText);

                                Manager_Record = xmlDocumentRolePermission.SelectSingleNode("Managers/OverAll/Counterparty");
                                strCounterparty = GetPermission(Manager_Record.InnerText);

                                Manager_Record = xmlDocumentRolePermission.SelectSingleNode("Managers/OverAll/Users");
                                strUsers = GetPermission(Manager_Record.InnerText);

                                Manager_Record = xmlDocumentRolePermission.SelectSingleNode("Managers/OverAll/Reports");
                                strReports = GetPermission(Manager_Record.InnerText);
                                break;
                            case "Business Owner":
                                // Business owners have no Reports lookup, so ReportPermission
                                // stays empty for this role.
                                xmlDocumentRolePermission.LoadXml(rolePermission.BusinessOwners);

                                XmlNode owner_Record = xmlDocumentRolePermission.SelectSingleNode("BusinessOwners/OverAll/Records");
                                strContract = GetPermission(owner_Record.InnerText);

                                owner_Record = xmlDocumentRolePermission.SelectSingleNode("BusinessOwners/OverAll/Documents");
                                strDocument = GetPermission(owner_Record.InnerText);

                                owner_Record = xmlDocumentRolePermission.SelectSingleNode("BusinessOwners/OverAll/Activity");
                                strActivity = GetPermission(owner_Record.InnerText);

                                owner_Record = xmlDocumentRolePermission.SelectSingleNode("BusinessOwners/OverAll/Counterparty");
                                strCounterparty = GetPermission(owner_Record.InnerText);

                                owner_Record = xmlDocumentRolePermission.SelectSingleNode("BusinessOwners/OverAll/Users");
                                strUsers = GetPermission(owner_Record.InnerText);
                                break;
                            case "Approver/Reviewer":
                                // Approvers use a Share element instead of OverAll and read only
                                // three areas, so the counterparty, user and report permissions
                                // stay empty.
                                xmlDocumentRolePermission.LoadXml(rolePermission.Approvers);

                                XmlNode approver_Record = xmlDocumentRolePermission.SelectSingleNode("Approvers/Share/Records");
                                strContract = GetPermission(approver_Record.InnerText);

                                approver_Record = xmlDocumentRolePermission.SelectSingleNode("Approvers/Share/Documents");
                                strDocument = GetPermission(approver_Record.InnerText);

                                approver_Record = xmlDocumentRolePermission.SelectSingleNode("Approvers/Share/Activity");
                                strActivity = GetPermission(approver_Record.InnerText);
                                break;
                            case "Business User":
                                // Business users follow the same Share layout and three-area set
                                // as approvers.
                                xmlDocumentRolePermission.LoadXml(rolePermission.BusinessUsers);

                                XmlNode bus_User = xmlDocumentRolePermission.SelectSingleNode("BusinessUsers/Share/Records");
                                strContract = GetPermission(bus_User.InnerText);

                                bus_User = xmlDocumentRolePermission.SelectSingleNode("BusinessUsers/Share/Documents");
                                strDocument = GetPermission(bus_User.InnerText);

                                bus_User = xmlDocumentRolePermission.SelectSingleNode("BusinessUsers/Share/Activity");
                                strActivity = GetPermission(bus_User.InnerText);
                                break;
                            case "Guest User":
                                // Guests get only a document permission; every other area stays an
                                // empty string.
                                xmlDocumentRolePermission.LoadXml(rolePermission.Guest);
                                XmlNode guest = xmlDocumentRolePermission.SelectSingleNode("Guest/Share/Documents");
                                strDocument = GetPermission(guest.InnerText);
                                break;
                        }

                        // These assignments run only after the switch finishes, so an exception in
                        // any case leaves the result with none of these values set.
                        roleAndPermission.UserRole = strRole;
                        roleAndPermission.ContractPermission = strContract;
                        roleAndPermission.DocumentPermission = strDocument;
                        roleAndPermission.ActivityPermission = strActivity;
                        roleAndPermission.CounterpartyPermission = strCounterparty;
                        roleAndPermission.UserPermission = strUsers;
                        roleAndPermission.ReportPermission = strReports;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The user ID goes into the log entry as context, so the failed lookup can be
                // traced to a user.
                objErrorLog.LogError(ex, "SecurityManager : GetUserPermission", accountID, LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.Error.ToString(), userID);
            }

            return roleAndPermission;
        }

        /// <summary>
        /// Maps a stored level name to the permission string returned to callers. Matching is exact
        /// and case-sensitive: Full Control and Manage both become Manage, View Only becomes View,
        /// and Contribute and Collaborate pass through unchanged. Any other text, including an
        /// empty element, yields an empty string. For example, view only in lower case returns an
        /// empty string, not View.
        /// </summary>
        private string GetPermission(string strPermissionLevel)
        {
            string strPermission = string.Empty;
            switch (strPermissionLevel)
            {
                case "Full Control":
                    strPermission = "Manage";
                    break;
                case "Manage":
                    strPermission = "Manage";
                    break;
                case "Contribute":
                    strPermission = "Contribute";
                    break;
                case "Collaborate":
                    strPermission = "Collaborate";
                    break;
                case "View Only":
                    strPermission = "View";
                    break;
            }
            return strPermission;
        }

        /// <summary>
        /// Get Permission Sets from Table Storage
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<PermissionSet> GetPermissionSets(string accountID)
        {
            // Stays null when any step fails, so callers get null rather than an empty sequence.
            // ToList runs the query inside the try, so storage errors are caught and logged here.
            // OrderBy then sorts by PermissionSetTitle when the caller enumerates the result.
            IEnumerable<PermissionSet> lstPermissionSet = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //Get Reference to Table Storage
                CloudTable permissionSetTable = objTableStorage.GetTableReference("PermissionSet");
                // Makes sure the table exists before querying, so an account with no sets gets an
                // empty sequence.
                permissionSetTable.CreateIfNotExists();

                //Query To Get Permission Sets
                TableQuery<PermissionSet> query = new TableQuery<PermissionSet>().
                                                Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                //List of Permission Set
                lstPermissionSet = permissionSetTable.ExecuteQuery(query).ToList().OrderBy(a=>a.PermissionSetTitle);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "SecurityManager : GetPermissionSets", accountID, LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.Error.ToString());
            }

            return lstPermissionSet;
        }

        /// <summary>
        /// Get Permission Set by Title from Table Storage
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="PermissionSetName"></param>
        /// <returns></returns>
        public PermissionSet GetPermissionSetsDetailsByTitle(string accountID, string PermissionSetName)
        {
            // Returns null when no set has the title or when the query fails; both cases look the
            // same to the caller.
            PermissionSet permissionSet = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //Get Reference to Table Storage
                CloudTable permissionSetTable = objTableStorage.GetTableReference("PermissionSet");

                //Query To Get Permission Sets
                TableQuery<PermissionSet> query = new TableQuery<PermissionSet>().
                                                Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                                                                TableOperators.And, TableQuery.GenerateFilterCondition("PermissionSetTitle", QueryComparisons.Equal, PermissionSetName)));

                //List of Permission Set
                IEnumerable<PermissionSet> queryResult = permissionSetTable.ExecuteQuery(query);
                // The title is a non-key property matched exactly within the account's partition.
                // If several sets share a title, the first entity the query yields is returned.
                permissionSet = queryResult.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "SecurityManager : GetPermissionSetsDetailsByTitle", accountID, LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.Error.ToString(), PermissionSetName);
            }

            return permissionSet;
        }

        /// <summary>
        /// Add Or Update Permission Set
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="permissionSetID"></param>
        /// <param name="permissionSet"></param>
        public bool AddUpdatePermissionSet(string accountID, string permissionSetID, PermissionSet permissionSet)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The account ID becomes the partition, so the set is found by GetPermissionSets
                // and the other lookups for that account.
                permissionSet.PartitionKey = accountID;
                // Created and Modified are both set to the current UTC time on every call, so an
                // update also stamps Created with the time of the update.
                permissionSet.Created = DateTime.UtcNow;
                permissionSet.Modified = DateTime.UtcNow;
                // A null or empty ID marks a new set and gets a generated row key. Otherwise the
                // given ID is the row key, so the write targets the existing set with that ID. For
                // example, passing an ID from an earlier add updates that set rather than creating
                // another.
                permissionSet.RowKey = string.IsNullOrEmpty(permissionSetID) ? objTableStorage.GenerateRowKey() : permissionSetID;
                objTableStorage.InsertOrUpdate("PermissionSet", permissionSet,true);
                // True only after the write call returns without throwing; any exception gives
                // false after logging.
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The set is serialized to XML for the log entry and logged together with the
                // permissionSetID that was passed in.
                StringWriter strWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(permissionSet.GetType());
                serializer.Serialize(strWriter, permissionSet);
                string xmlContent = strWriter.ToString();
                objErrorLog.LogError(ex, "SecurityManager : AddUpdatePermissionSet", accountID, LogPriority.Normal.ToString(), ModuleType.Account.ToString(), LogType.Error.ToString(), permissionSetID, xmlContent);
                return false;
            }
        }

        /// <summary>
        /// Get Permission Detail
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="permissionSetID"></param>
        /// <returns></returns>
        public PermissionSet GetPermissionSetDetails(string accountID, string permissionSetID)
        {
            PermissionSet permissionSet = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //Get Reference to Table Storage
                CloudTable permissionSetTable = objTableStorage.GetTableReference("PermissionSet");

                //Query To Get Permission Sets
                TableQuery<PermissionSet> query = new TableQuery<PermissionSet>().
                                                Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                                                                TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, permissionSetID)));

                //List of Permission Set
                IEnumerable<PermissionSet> queryResult = permissionSetTable.ExecuteQuery(query);
                // Both keys are given, so the query matches at most one entity; the result is that
                // entity, or null when it does not exist or the query fails.
                permissionSet = queryResult.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "SecurityManager : GetPermissionSetDetails", accountID, LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.Error.ToString(), permissionSetID);
            }
            return permissionSet;
        }

        /// <summary>
        /// Delete Permission Set from Table Storage
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="permissionSetID"></param>
        /// <returns></returns>
        public bool DeletePermissionSet(string accountID, string permissionSetID)
        {
            try
            {
                PermissionSet permissionSet = null;
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //Get Reference to Table Storage
                CloudTable permissionSetTable = objTableStorage.GetTableReference("PermissionSet");

                //Query To Get Permission Sets
                TableQuery<PermissionSet> query = new TableQuery<PermissionSet>().
                                                Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                                                                TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, permissionSetID)));

                //List of Permission Set
                IEnumerable<PermissionSet> queryResult = permissionSetTable.ExecuteQuery(query);
                // The set is read first because Delete is given the entity object, not the two
                // keys.
                permissionSet = queryResult.FirstOrDefault();
                objTableStorage.Delete("PermissionSet", permissionSet, true);
                // Returns true once Delete returns without throwing. Any exception, from either
                // the lookup or the delete, is logged and gives false.
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "SecurityManager : DeletePermissionSet", accountID, LogPriority.Normal.ToString(), ModuleType.Account.ToString(), LogType.Error.ToString(), permissionSetID);
                return false;
            }

        }

        /// <summary>
        /// Disposes the storage handler and account manager held in fields. The fields still refer
        /// to the disposed objects instead of becoming null, so the null checks in the other
        /// methods do not replace them.
        /// </summary>
        public void Dispose()
        {
            SecurityManager securityManager = new SecurityManager();
            objTableStorage.Dispose();
            objAccMng.Dispose();
        }

    }
}
