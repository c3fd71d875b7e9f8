/*
 * Reads and bulk-deletes rows of the ContractRenewalHistory table, fills alert text templates with
 * contract details, and starts an external review of a contract. The members objTableStorage,
 * objUtilityManager, objErrorLog and objDocumentManager are created the first time a method needs
 * them and are then reused by later calls. objQueueStorage is used but not created here, so it
 * must already be set before SendContractForCollaboration runs. A review share goes through these
 * steps in order: build the participant list, insert the collaboration row, queue an activity
 * message, and post the opening comment. Then, for each recipient, it inserts a user row, queues a
 * message and sends an email; internal recipients also get a notification. Last, it copies the
 * contract's documents to blob storage. Exceptions are logged and returned as null or false rather
 * than thrown.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        #region Renewal History Functions

        /// <summary>
        /// Returns the renewal history rows of one contract: the partition key must equal the
        /// account ID and the ContractID column must equal contractid.
        /// </summary>
        public IEnumerable<RenewalHistoryEntity> GetContractRenewalHistory(string accountID, string contractid)
        {
            // Stays null when any step before the query assignment throws, so callers must test
            // for null as well as for an empty result.
            IEnumerable<RenewalHistoryEntity> lstRenewalHistory = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractRenewalHistory");
                // Makes the first query against a new storage account return no rows instead of a
                // table-not-found error; it costs one extra round trip on every call.
                table.CreateIfNotExists();
                // GenerateFilterCondition quotes and escapes each value. For account "A1" and
                // contract "C9" this yields (PartitionKey eq 'A1') and (ContractID eq 'C9').
                TableQuery<RenewalHistoryEntity> query = new TableQuery<RenewalHistoryEntity>().Where
                    (   TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                        TableOperators.And,
                        TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractid)
                        ));
                // The storage client fetches results page by page as the returned sequence is
                // enumerated, so the rows are read when the caller walks the list.
                lstRenewalHistory = table.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Every method in this region logs under the same source label; the last argument
                // carries the contract ID as context.
                objErrorLog.LogError(ex, "ContractManager : GetContractRenewalHistory", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessLayer.ToString(), LogType.Application.ToString(), contractid);
            }
            return lstRenewalHistory;
        }

        /// <summary>
        /// Builds exactly the same query as GetContractRenewalHistory; the overload below drops the
        /// contract filter.
        /// </summary>
        public IEnumerable<RenewalHistoryEntity> GetContractRenewalHistoryAll(string accountID, string contractid)
        {
            IEnumerable<RenewalHistoryEntity> lstRenewalHistory = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractRenewalHistory");
                table.CreateIfNotExists();
                TableQuery<RenewalHistoryEntity> query = new TableQuery<RenewalHistoryEntity>().Where
                    (TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                        TableOperators.And,
                        TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractid)
                        ));
                lstRenewalHistory = table.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractRenewalHistory", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessLayer.ToString(), LogType.Application.ToString(), contractid);
            }
            return lstRenewalHistory;
        }
        /// <summary>
        /// Returns every renewal history row of the account across all its contracts. The filter
        /// touches only the partition key, so the query stays inside one partition.
        /// </summary>
        public IEnumerable<RenewalHistoryEntity> GetContractRenewalHistoryAll(string accountID)
        {
            IEnumerable<RenewalHistoryEntity> lstRenewalHistory = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractRenewalHistory");
                table.CreateIfNotExists();
                TableQuery<RenewalHistoryEntity> query = new TableQuery<RenewalHistoryEntity>().Where
                    (TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                        );
                lstRenewalHistory = table.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // "All" stands in for the contract ID in the log because this query has none.
                objErrorLog.LogError(ex, "ContractManager : GetContractRenewalHistory", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessLayer.ToString(), LogType.Application.ToString(), "All");
            }
            return lstRenewalHistory;
        }
        /// <summary>
        /// Deletes the given entities in bulk; accountID and contractid are used only for the error
        /// log. Each entity must already carry the partition and row keys that identify its stored
        /// row.
        /// </summary>
        public void DeleteContractRenewalHistorybulk(string accountID, string contractid, IEnumerable<RenewalHistoryEntity> RenewalHistory)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                objTableStorage.DeleteBulk("ContractRenewalHistory", RenewalHistory.AsEnumerable());
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractRenewalHistory", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessLayer.ToString(), LogType.Application.ToString(), contractid);
            }
        }

        /// <summary>
        /// Narrows the history to one renewable term of one contract by chaining three equality
        /// filters.
        /// </summary>
        public IEnumerable<global::Cyvivik.eContracts365.TableEntities.RenewalHistoryEntity> GetContractRenewalTermDetails(string accountID, string contractid, string TermName)
        {
            IEnumerable<RenewalHistoryEntity> lstRenewalHistory = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractRenewalHistory");
                table.CreateIfNotExists();

                var whereConditions = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // CombineFilters wraps each side in parentheses, so after both steps the filter is
                // ((PartitionKey eq 'A1') and (ContractID eq 'C9')) and (RenewableTermName eq
                // 'T1').
                whereConditions = TableQuery.CombineFilters(whereConditions,
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractid));
                whereConditions = TableQuery.CombineFilters(whereConditions,
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("RenewableTermName", QueryComparisons.Equal, TermName));
                TableQuery<RenewalHistoryEntity> query = new TableQuery<RenewalHistoryEntity>().Where(whereConditions);
                lstRenewalHistory = table.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractRenewalHistory", accountID, LogPriority.Medium.ToString(), ModuleType.BusinessLayer.ToString(), LogType.Application.ToString(), contractid);
            }
            return lstRenewalHistory;
        }
        #endregion

        /// <summary>
        /// Replaces the {Contract Title}, {Created By}, {Modified By} and {Contract Link}
        /// placeholders in alertText with values from the stored contract and returns the result.
        /// Replace is exact and case-sensitive, so differently spelled placeholders stay in the
        /// text.
        /// </summary>
        private string GenerateNotificationDescription(string TenantID, ContractsEntity contracts, string alertText)
        {
            try
            {

                if (objUtilityManager == null)
                {
                    objUtilityManager = new UtilityManager.UtilityManager();
                }
                string HostURL = string.Empty;
                // HostURL stays empty when the account row is missing; the link is then built with
                // an empty SPHostUrl value.
                AccountsEntity accounts = objUtilityManager.GetSingleEntityByAccountID<AccountsEntity>(TenantID, "Accounts");
                if (accounts != null)
                    HostURL = accounts.HostURL;
                // Reloads the contract by its RowKey, so only the RowKey of the entity passed in
                // is used.
                contracts = GetContractDetails(TenantID, "", contracts.RowKey, "", "");
                // Values are HTML-encoded because the filled text is shown as HTML.
                alertText = alertText.Replace("{Contract Title}", HttpUtility.HtmlEncode(contracts.ContractTitle));
                alertText = alertText.Replace("{Created By}", HttpUtility.HtmlEncode(contracts.CreatedBy));
                alertText = alertText.Replace("{Modified By}", HttpUtility.HtmlEncode(contracts.ModifiedBy));
                // Values inside the href attribute use attribute encoding, while the visible link
                // text uses ordinary HTML encoding.
                alertText = alertText.Replace("{Contract Link}", "<span class='right-float'><a href='/Contracts/ContractDetails?ContractID=" + HttpUtility.HtmlAttributeEncode(contracts.RowKey) + "&SPHostUrl=" + HttpUtility.HtmlAttributeEncode(HostURL) + "'>" + HttpUtility.HtmlEncode(contracts.ContractTitle) + "</a></span>");
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Because alertText is reassigned step by step, a failure returns the text with
                // only the replacements made before the exception.
                objErrorLog.LogError(ex, "ContractManager : GenerateNotificationDescription", TenantID, LogPriority.Medium.ToString(), ModuleType.BusinessLayer.ToString(), LogType.Application.ToString(), "");
            }
            return alertText;
        }

        /// <summary>
        /// Shares a contract for external review. In sendTo and sendToInternal, each key is used as
        /// the recipient's EmailID and each value as the name and address (SendTo, UserID); both
        /// tables must be non-null. Returns true when every step finishes and false when any step
        /// throws; steps already done are not undone.
        /// </summary>
        public bool SendContractForCollaboration(string tenantID, string contractID, string contractTitle, string sendBy, string description, Hashtable sendTo, Hashtable sendToInternal, string expireIn, bool blAllowComment, string AutoUpdateStatus, bool blDisclose)
        {
            string siteURL = string.Empty;
            try
            {
                #region Variable Declaration
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                if (objUtilityManager == null)
                {
                    objUtilityManager = new UtilityManager.UtilityManager();
                }
                // Defaults that apply when the account has no setting row or a setting is empty.
                string dateFormat = "MM/dd/yyyy";
                string fromEmail = "no-reply@mailer.example";
                string emailHeader = string.Empty;
                string emailFooter = string.Empty;
                string emailFooterUrl = string.Empty;
                AccountSettingEntity objSetting = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(tenantID, "AccountSetting");
                if (objSetting != null && !String.IsNullOrEmpty(objSetting.DateFormat))
                    dateFormat = objSetting.DateFormat.ToLower().Replace("mm", "MM");
                if (objSetting != null && !String.IsNullOrEmpty(objSetting.NotificationEmail))
                {
                    // The account's notification address replaces the default sender only when its
                    // branding feature is on.
                    if (objSetting.CompanyBrandingFeature)
                        fromEmail = objSetting.NotificationEmail;
                }
                if (objSetting != null && !String.IsNullOrEmpty(objSetting.EmailHeader))
                {
                    emailHeader = objSetting.EmailHeader;
                }
                if (objSetting != null && !String.IsNullOrEmpty(objSetting.EmailFooter))
                {
                    emailFooter = objSetting.EmailFooter;
                }
                if (objSetting != null && !String.IsNullOrEmpty(objSetting.EmailFooterUrl))
                {
                    emailFooterUrl = objSetting.EmailFooterUrl;
                }
                #region Account Brandings

                siteURL = string.Empty;
                // The web configuration SiteUrl setting wins, then the cloud configuration
                // setting; if both are empty, the task links begin with a bare path.
                if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                    siteURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                    siteURL = CloudConfigurationManager.GetSetting("SiteUrl");

                #endregion

                AccountsEntity accDetails = null;

                accDetails = objUtilityManager.GetSingleEntityByAccountID<AccountsEntity>(tenantID, "Accounts");

                // Builds "Value(Key)" items in reversed Hashtable order, joined by "; ". For
                // example, {a@x: Ann} gives "Ann(a@x)". DefaultIfEmpty makes an empty table give
                // "" instead of letting Aggregate throw on an empty sequence.
                string sharedUsers = sendTo.Cast<DictionaryEntry>().Select(a => a.Value.ToString() + "(" + a.Key.ToString() + ")").Reverse().DefaultIfEmpty("").Aggregate((i, j) => i + "; " + j);

                string sharedUsersInternal = "";
                // The Count check stands in for DefaultIfEmpty here, because Aggregate without a
                // seed throws on an empty sequence.
                if (sendToInternal.Count > 0)
                    sharedUsersInternal = sendToInternal.Cast<DictionaryEntry>().Select(a => a.Value.ToString() + "(" + a.Key.ToString() + ")").Reverse().Aggregate((i, j) => i + "; " + j);

                // Joins the two lists without a stray separator. For example, "Ann(a@x)" and
                // "Bo(b@x)" give "Ann(a@x); Bo(b@x)", and with no external users the result is
                // just "Bo(b@x)".
                if (!string.IsNullOrEmpty(sharedUsers))
                    sharedUsers += !string.IsNullOrEmpty(sharedUsersInternal) ? "; " + sharedUsersInternal : "";
                else
                    sharedUsers += !string.IsNullOrEmpty(sharedUsersInternal) ? sharedUsersInternal : "";

                #endregion

                #region Create record for contract collaboration

                // rKey ties together the collaboration row, its opening comment, each user row and
                // the ParentItemID of each queued user message.
                string rKey = objTableStorage.GenerateRowKey();
                ContractCollaboration objCollab = new ContractCollaboration();
                objCollab.PartitionKey = tenantID;
                objCollab.RowKey = rKey;
                objCollab.Title = "External Review of " + contractTitle;
                objCollab.Message = description;
                objCollab.ExpIn = expireIn;
                objCollab.AllowComment = blAllowComment;
                objCollab.ContractID = contractID;
                objCollab.Status = "In Progress";
                objCollab.AutoUpdateStatus = AutoUpdateStatus;
                objCollab.CreatedBy = sendBy;
                // Created is stored in UTC, while Modified takes the server's local time.
                objCollab.Created = DateTime.UtcNow;
                objCollab.Modified = DateTime.Now;
                objCollab.Participants = sharedUsers;
                objCollab.Disclose = blDisclose;
                objTableStorage.InsertItem("ContractCollaboration", objCollab);

                // Activity message for the collaboration itself. SecurityElement.Escape escapes &,
                // <, >, quotes and apostrophes in caller text; the generated row key and the fixed
                // status are inserted as they are. DateTime.Now is written using the current
                // culture's format.
                string strCollabXML = string.Empty;
                strCollabXML += "<Message>";
                strCollabXML += "<TenantID>" + System.Security.SecurityElement.Escape(tenantID) + "</TenantID>";
                strCollabXML += "<ItemTitle>" + System.Security.SecurityElement.Escape(objCollab.Title) + "</ItemTitle>";
                strCollabXML += "<ItemID>" + objCollab.RowKey + "</ItemID>";
                strCollabXML += "<ParentItemID></ParentItemID>";
                strCollabXML += "<ParentItemName></ParentItemName>";
                strCollabXML += "<ContractID>" + System.Security.SecurityElement.Escape(contractID) + "</ContractID>";
                strCollabXML += "<Action>ContractShare</Action>";
                strCollabXML += "<User>" + System.Security.SecurityElement.Escape(sendBy) + "</User>";
                strCollabXML += "<ItemStatus>" + objCollab.Status + "</ItemStatus>";
                strCollabXML += "<ItemCategory>ContractCollaboration</ItemCategory>";
                strCollabXML += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                strCollabXML += "<isUpdate>" + false.ToString() + "</isUpdate>";
                strCollabXML += "<Contract>ContractActivity</Contract>";
                strCollabXML += "</Message>";
                objQueueStorage.InsertMessage(strCollabXML);

                // The opening comment stores the sender's description under the new collaboration
                // ID.
                ContractCollaborationComment objComment = new ContractCollaborationComment();
                objComment.Comment = "External Review of " + contractTitle + " started by " + sendBy + ". Comment: " + description;
                objComment.ContractCollaborationID = rKey;
                objComment.PostBy = sendBy;
                objComment.PostDate = DateTime.UtcNow;
                CreateContractCollaborationComment(tenantID, objComment);

                #endregion

                #region Notification to External User


                AlertsEntity objAlert = null;
                // Only when an "External Share" alert exists for the tenant are user rows, queue
                // messages, emails and notifications created; without it, the share still gets its
                // collaboration row, comment and document copies.
                objAlert = objUtilityManager.GetSingleEntity<AlertsEntity>(tenantID, "Alerts", "EventName", "External Share");
                if (objAlert != null)
                {
                    string emailSubject = objAlert.AlertTitle;
                    string emailBody = objAlert.AlertText;
                    // Body and subject are both filled by GenerateNotificationDescriptionShare,
                    // which overwrites the raw template values assigned just above.
                    emailBody = GenerateNotificationDescriptionShare(tenantID, contractTitle, sendBy, description, objAlert.AlertText, contractID);
                    emailSubject = GenerateNotificationDescriptionShare(tenantID, contractTitle, sendBy, description, objAlert.AlertTitle, contractID);


                    // One entity instance is reused for every recipient. Only RowKey, EmailID,
                    // SendTo and InternalUser change between inserts; the other fields carry over.
                    ContractCollaborationUser objCollabUser = new ContractCollaborationUser();
                    objCollabUser.PartitionKey = tenantID;
                    objCollabUser.ContractCollaborationID = rKey;
                    objCollabUser.ExpIn = expireIn;
                    objCollabUser.Status = "In Progress";

                    // Joins all external values with "; ". For example, two values x@a and y@b
                    // give "x@a; y@b", and an empty table gives "". Each email receives this full
                    // list as its recipient list.
                    string emailToAddress = sendTo.Cast<DictionaryEntry>().Select(a => a.Value).DefaultIfEmpty("").Aggregate((i, j) => string.Concat(i, "; ", j)).ToString();

                    if (sendToInternal.Count > 0)
                    {
                        string emailToInternalAddress = sendToInternal.Cast<DictionaryEntry>().Select(a => a.Value).Aggregate((i, j) => string.Concat(i, "; ", j)).ToString();
                        if (!string.IsNullOrEmpty(emailToInternalAddress))
                        {
                            // Trims semicolons from the ends of the external list and appends the
                            // internal list after ";". For example, "x@a; y@b" and "z@c" give
                            // "x@a; y@b;z@c".
                            emailToAddress = emailToAddress.TrimStart(';').TrimEnd(';') + ";" + emailToInternalAddress;
                        }
                    }

                    foreach (DictionaryEntry item in sendTo)
                    {
                        // Each recipient starts from a fresh copy of the filled body, so per-user
                        // placeholders are replaced anew every time.
                        string pemBody = emailBody;
                        // This row key becomes both the user row's key and the Code parameter in
                        // that user's task link.
                        string userRowKey = objTableStorage.GenerateRowKey();
                        objCollabUser.RowKey = userRowKey;
                        objCollabUser.EmailID = Convert.ToString(item.Key);
                        objCollabUser.SendTo = Convert.ToString(item.Value);
                        objCollabUser.InternalUser = "No";
                        objTableStorage.InsertItem("ContractCollaborationUser", objCollabUser);

                        // Per-user activity message; ParentItemID and ParentItemName point back to
                        // the collaboration row.
                        strCollabXML = string.Empty;
                        strCollabXML += "<Message>";
                        strCollabXML += "<TenantID>" + System.Security.SecurityElement.Escape(tenantID) + "</TenantID>";
                        strCollabXML += "<ItemTitle>" + System.Security.SecurityElement.Escape(objCollab.Title) + "</ItemTitle>";
                        strCollabXML += "<ItemID>" + objCollabUser.RowKey + "</ItemID>";
                        strCollabXML += "<ParentItemID>" + objCollab.RowKey + "</ParentItemID>";
                        strCollabXML += "<ParentItemName>" + System.Security.SecurityElement.Escape(objCollab.Title) + "</ParentItemName>";
                        strCollabXML += "<ContractID>" + System.Security.SecurityElement.Escape(contractID) + "</ContractID>";
                        strCollabXML += "<Action>ContractShare</Action>";
                        strCollabXML += "<User>" + System.Security.SecurityElement.Escape(Convert.ToString(item.Value)) + "</User>";
                        strCollabXML += "<ItemStatus>" + objCollabUser.Status + "</ItemStatus>";
                        strCollabXML += "<ItemCategory>ContractCollaborationUser</ItemCategory>";
                        strCollabXML += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                        strCollabXML += "<isUpdate>" + false.ToString() + "</isUpdate>";
                        strCollabXML += "<Contract>ContractActivity</Contract>";
                        strCollabXML += "</Message>";
                        objQueueStorage.InsertMessage(strCollabXML);


                        pemBody = pemBody.Replace("{User Name}", HttpUtility.HtmlEncode(Convert.ToString(item.Value)));
                        pemBody = pemBody.Replace("{Expires In}", HttpUtility.HtmlEncode(expireIn));
                        // When expireIn is an integer such as "7", the validity date is today in
                        // UTC plus 7 days, formatted with the account's date format; non-numeric
                        // text yields "N/A".
                        int expiryDays = 0;
                        if (int.TryParse(expireIn, out expiryDays))
                        {
                            DateTime expiryDate = new DateTime();
                            expiryDate = DateTime.UtcNow.AddDays(expiryDays);
                            pemBody = pemBody.Replace("{Valid till date}", expiryDate.ToString(dateFormat));
                        }
                        else
                        {
                            pemBody = pemBody.Replace("{Valid till date}", "N/A");
                        }

                        // The two branches differ only in the link: when blDisclose is false, a
                        // fixed extra query parameter is appended. blDisclose is also passed on to
                        // SendEmail.
                        if (blDisclose)
                        {
                            objUtilityManager.SendEmail(fromEmail, objCollabUser.EmailID, objCollabUser.SendTo, emailToAddress, emailSubject, pemBody.Replace("{Task URL}",
                                            siteURL + "/Contracts/Shared?AccountID=" + tenantID + "&ContractID=" + contractID + "&UserName=" + objCollabUser.EmailID + "&Code=" + userRowKey), dateFormat, "", blDisclose,
                                            emailHeader, emailFooter, emailFooterUrl, "");
                        }
                        else
                        {
                            objUtilityManager.SendEmail(fromEmail, objCollabUser.EmailID, objCollabUser.SendTo, emailToAddress, emailSubject, pemBody.Replace("{Task URL}",
                                        siteURL + "/Contracts/Shared?AccountID=" + tenantID + "&ContractID=" + contractID + "&UserName=" + objCollabUser.EmailID + "&Code=" + userRowKey + "&KXlnm=EXoUSV5OXbGtZ7O2TTl1aVEmYUBZMQ"), dateFormat, "", blDisclose,
                                        emailHeader, emailFooter, emailFooterUrl, "");
                        }
                    }
                    #region Internal User

                    // Internal recipients get the same row, message and email as external ones,
                    // plus an in-app notification.
                    if (sendToInternal.Count > 0)
                    {
                        // One notification entity is reused for the whole loop: all internal
                        // recipients share one SeriesID, and each gets its own RowKey.
                        NotificationsEntity objNotifications = new NotificationsEntity();
                        objNotifications.ContractID = contractID;

                        objNotifications.Category = "Contract";
                        objNotifications.NotificationDate = DateTime.UtcNow;
                        objNotifications.SeriesID = objTableStorage.GenerateRowKey();
                        objNotifications.NotificationTitle = "Share Contract Record :The Contract Record '" + contractTitle + "' is shared with you.";
                        objNotifications.UserDismissed = "No";
                        objNotifications.UserViewed = "No";
                        objNotifications.Priority = "Medium";

                        foreach (DictionaryEntry item in sendToInternal)
                        {
                            string pemBody = emailBody;
                            string userRowKey = objTableStorage.GenerateRowKey();
                            objCollabUser.RowKey = userRowKey;
                            objCollabUser.EmailID = Convert.ToString(item.Key);
                            objCollabUser.SendTo = Convert.ToString(item.Value);
                            objCollabUser.InternalUser = "Yes";
                            objTableStorage.InsertItem("ContractCollaborationUser", objCollabUser);

                            strCollabXML = string.Empty;
                            strCollabXML += "<Message>";
                            strCollabXML += "<TenantID>" + System.Security.SecurityElement.Escape(tenantID) + "</TenantID>";
                            strCollabXML += "<ItemTitle>" + System.Security.SecurityElement.Escape(objCollab.Title) + "</ItemTitle>";
                            strCollabXML += "<ItemID>" + objCollabUser.RowKey + "</ItemID>";
                            strCollabXML += "<ParentItemID>" + objCollab.RowKey + "</ParentItemID>";
                            strCollabXML += "<ParentItemName>" + System.Security.SecurityElement.Escape(objCollab.Title) + "</ParentItemName>";
                            strCollabXML += "<ContractID>" + System.Security.SecurityElement.Escape(contractID) + "</ContractID>";
                            strCollabXML += "<Action>ContractShare</Action>";
                            strCollabXML += "<User>" + System.Security.SecurityElement.Escape(Convert.ToString(item.Value)) + "</User>";
                            strCollabXML += "<ItemStatus>" + objCollabUser.Status + "</ItemStatus>";
                            strCollabXML += "<ItemCategory>ContractCollaborationUser</ItemCategory>";
                            strCollabXML += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                            strCollabXML += "<isUpdate>" + false.ToString() + "</isUpdate>";
                            strCollabXML += "<Contract>ContractActivity</Contract>";
                            strCollabXML += "</Message>";
                            objQueueStorage.InsertMessage(strCollabXML);


                            pemBody = pemBody.Replace("{User Name}", HttpUtility.HtmlEncode(Convert.ToString(item.Value)));
                            pemBody = pemBody.Replace("{Expires In}", HttpUtility.HtmlEncode(expireIn));
                            int expiryDays = 0;
                            // Internal links use the same format as disclosed external links, with
                            // this user's EmailID and Code.
                            string url = siteURL + "/Contracts/Shared?AccountID=" + tenantID + "&ContractID=" + contractID + "&UserName=" + objCollabUser.EmailID + "&Code=" + userRowKey;
                            if (int.TryParse(expireIn, out expiryDays))
                            {
                                DateTime expiryDate = new DateTime();
                                expiryDate = DateTime.UtcNow.AddDays(expiryDays);
                                pemBody = pemBody.Replace("{Valid till date}", expiryDate.ToString(dateFormat));
                            }
                            else
                            {
                                pemBody = pemBody.Replace("{Valid till date}", "N/A");
                            }
                            // Internal emails always pass true for the disclose flag, whatever
                            // blDisclose is.
                            objUtilityManager.SendEmail(fromEmail, objCollabUser.EmailID, objCollabUser.SendTo, emailToAddress, emailSubject, pemBody.Replace("{Task URL}", url), dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl, "");

                            // The notification text is the same filled body as the email,
                            // including the task link.
                            objNotifications.NotificationDescription = pemBody.Replace("{Task URL}", url);
                            objNotifications.UserID = item.Value.ToString();
                            objNotifications.RowKey = objTableStorage.GenerateRowKey();
                            objNotifications.PartitionKey = tenantID;
                            objTableStorage.InsertItem("Notifications", objNotifications);
                        }
                    }
                    #endregion
                }
                #endregion

                #region Attach documents to share

                // The document step runs whether or not the alert was found.
                if (objDocumentManager == null)
                {
                    objDocumentManager = new DocumentManager.DocumentManager();
                }
                oAuthManager.oAuthManager oAuth = new oAuthManager.oAuthManager("");
                IEnumerable<DocumentEntity> lstDocs = objDocumentManager.GetContractDocuments(tenantID, contractID);
                DocumentEntity objDocItem = null;
                BlobStorageHandler objBSH = new BlobStorageHandler();
                foreach (DocumentEntity item in lstDocs)
                {
                    #region upload documents
                    objDocItem = objDocumentManager.GetDocumentDetails(tenantID, item.RowKey);
                    byte[] objFile = null;
                    // Downloads the document bytes from its stored URL; a null result skips that
                    // document without error.
                    objFile = oAuth.GetDocumentInByte(tenantID, objDocItem.DocumentUrl);
                    if (objFile != null)
                    {
                        var storageStream = new System.IO.MemoryStream(objFile);
                        // Takes the last URL segment and splits it at its last dot. For example,
                        // "Lease.v2.pdf" gives "Lease.v2" and ".pdf"; a name with no dot, or with
                        // a dot only at index 0 such as ".env", keeps the whole name and an empty
                        // extension.
                        string docName = objDocItem.DocumentUrl.Split('/').Last();
                        int dotIndex = docName.LastIndexOf('.');
                        string[] fileName = dotIndex > 0 ? new[] { docName.Substring(0, dotIndex), docName.Substring(dotIndex) } : new[] { docName, "" };
                        // Blob name example: document D5 of tenant T1 named Lease.pdf is stored as
                        // "documents-collaboration/Lease_T1_D5.pdf". The returned URL is saved on
                        // the document.
                        string strBlobURL = objBSH.SaveFile(storageStream, "documents-collaboration/" + fileName[0] + "_" + tenantID + "_" + item.RowKey + fileName[1]);
                        item.CollaborationURL = strBlobURL;
                        // The updated entity is the list item from GetContractDocuments, not the
                        // detail entity fetched for the download.
                        objDocumentManager.UpdateDocument(tenantID, item.RowKey, item);
                    }
                    #endregion
                }
                #endregion

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logs every scalar input as context; the recipient tables are not included.
                objErrorLog.LogError(ex, "ContractManager : SendContractForCollaboration", tenantID, LogPriority.Medium.ToString(), ModuleType.BusinessLayer.ToString(), LogType.Application.ToString(), contractID, contractTitle, sendBy, description, expireIn, blAllowComment.ToString(), AutoUpdateStatus);
                return false;
            }
            return true;
        }

    }
}
