/*
 * Sends task reminders and reads and writes per-account workflow settings, workflow configurations
 * and workflow rules in Azure table storage, as part of the WorkflowManager class.
 * SendTaskReminder resolves a semicolon-separated recipient list through GetUserFromGroupAndUser
 * and builds an HTML message with GenerateNotificationDescriptionTaskReminder. For each recipient
 * who has a task in the workflow, it then stores a notification and sends an email. The remaining
 * methods work on the WorkflowSettings, WorkflowConfigurations and WorkflowRules tables, sharing
 * the objTableStorage and objErrorLog fields and creating each on first use where the method
 * checks for null. Apart from the two reminder-building methods, each method logs a caught
 * exception and returns false, null, a partial result or nothing.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        /// <summary>
        /// sendto is a semicolon-separated list of user names. Each distinct user found by
        /// GetUserFromGroupAndUser is checked for a task in workflowID, and only users with such a
        /// task get a notification and an email. The account settings are read once here and
        /// applied to every email. RemindedBy is passed on to fill the Assigned by line of the
        /// message.
        /// </summary>
        public void SendTaskReminder(string accountID, string workflowID, string sendto, string comment, string RemindedBy = "")
        {
            string dtFormat = "MM/dd/yyyy";
            string fromEmailFriendlyName = "no-reply@mailer.example";
            string EmailHeader = "";
            string EmailFooter = "";
            string EmailFooterURL = "";

            AccountSettingEntity objAccSettingHeaderFooter = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountID, "AccountSetting");
            // Maps the stored format to a .NET pattern by lowercasing it and then restoring MM for
            // the month. Example: DD/MM/YYYY becomes dd/mm/yyyy and then dd/MM/yyyy.
            if (objAccSettingHeaderFooter != null && !string.IsNullOrEmpty(objAccSettingHeaderFooter.DateFormat))
                dtFormat = objAccSettingHeaderFooter.DateFormat.ToLower().Replace("mm", "MM");

            // The account's notification address replaces the default sender only when company
            // branding is on; otherwise the default sender is kept even if an address is set.
            if (objAccSettingHeaderFooter != null && !string.IsNullOrEmpty(objAccSettingHeaderFooter.NotificationEmail))
            {
                if (objAccSettingHeaderFooter.CompanyBrandingFeature)
                    fromEmailFriendlyName = objAccSettingHeaderFooter.NotificationEmail;
            }
            // Header, footer and footer link stay empty unless the account sets them, and are
            // passed unchanged to SendEmail.
            if (objAccSettingHeaderFooter != null && !string.IsNullOrEmpty(objAccSettingHeaderFooter.EmailHeader))
            {
                EmailHeader = objAccSettingHeaderFooter.EmailHeader;
            }
            if (objAccSettingHeaderFooter != null && !string.IsNullOrEmpty(objAccSettingHeaderFooter.EmailFooter))
            {
                EmailFooter = objAccSettingHeaderFooter.EmailFooter;
            }
            if (objAccSettingHeaderFooter != null && !string.IsNullOrEmpty(objAccSettingHeaderFooter.EmailFooterUrl))
            {
                EmailFooterURL = objAccSettingHeaderFooter.EmailFooterUrl;
            }

            WorkflowTaskEntity objWorkflowTask = null;
            NotificationManager objNotificationMgr = new NotificationManager();
            // One notification object is built here. Its title, description and user are
            // overwritten for each recipient before CreateNotification is called.
            NotificationsEntity objNotification = new NotificationsEntity();
            objNotification.Category = "Task";
            objNotification.NotificationDate = DateTime.UtcNow;
            objNotification.NotificationTitle = "Task Reminder";
            objNotification.UserDismissed = "No";
            objNotification.UserViewed = "No";
            objNotification.Priority = "Medium";
            objNotification.NotificationDescription = "";


            Hashtable ht = new Hashtable();
            // Keys are the trimmed user names from sendto and values are their email addresses.
            ht = GetUserFromGroupAndUser(accountID, sendto);

            foreach (DictionaryEntry h in ht)
            {
                // The key is passed as the user, so a listed user with no task in this workflow
                // gets neither a notification nor an email.
                objWorkflowTask = GetUserTasksByWorkflowID(accountID, workflowID, h.Key.ToString());
                if (objWorkflowTask != null)
                {
                    objNotification.NotificationTitle = "Task Reminder:" + objWorkflowTask.TaskTitle;
                    objNotification.NotificationDescription = GenerateNotificationDescriptionTaskReminder(objWorkflowTask, comment, RemindedBy);
                    objNotification.UserID = h.Key.ToString();
                    // The notification is stored under the task's PartitionKey, which the
                    // description builder also uses as the account ID.
                    objNotificationMgr.CreateNotification(objWorkflowTask.PartitionKey, objNotification);


                    // The email carries the same title and HTML body as the stored notification.
                    // The whole sendto string is passed alongside this one recipient's address and
                    // name.
                    objUtilityManager.SendEmail(fromEmailFriendlyName, h.Value.ToString(), h.Key.ToString(), sendto,
                    objNotification.NotificationTitle, objNotification.NotificationDescription, dtFormat, "", true, EmailHeader, EmailFooter, EmailFooterURL);
                }
            }

        }
        /// <summary>
        /// Fills an HTML template by plain string replacement of its brace placeholders. Task
        /// title, sender name and comment are HTML-encoded before insertion, while the formatted
        /// due date and the [Not Available] fallbacks go in as they are.
        /// </summary>
        private string GenerateNotificationDescriptionTaskReminder(WorkflowTaskEntity task, string comment, string user = "")
        {
            Cyvivik.eContracts365.AccountManager.AccountManager accountManagement = new Cyvivik.eContracts365.AccountManager.AccountManager();
            string sb = @"<font color=""#656565"" face=""verdana"" size=""2"">The <b>{Task Title}</b> is pending.<br><br><table style=""padding:5px 0"" cellpadding=""0"" cellspacing=""0"" width=""100%""><tbody><tr><td style=""padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;"" align=""left"" width=""25%"">Task Due: </td><td width=""70%""> {Task Due Date}</td></tr><tr><td style=""padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;"" align=""left"" width=""25%"">Assigned by: </td><td width=""70%""> {Assigned By}</td></tr><tr><td style=""padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;"" align=""left"" width=""25%"">Comments : </td><td width=""70%""> {Notes}</td></tr></tbody></table><br><a target="""" title=""View Task Details"" href=""{Task URL}""><font color=""#44A6D8"">View Task Details</font></a></font>";

            sb = sb.Replace("{Task Title}", HttpUtility.HtmlEncode(task.TaskTitle));
            // The due date uses the date format of the task's account, read again here through
            // AccountManager with the same lowercasing rule as SendTaskReminder. With no due date,
            // [Not Available] is shown.
            if (task.DueDate != null)
            {
                AccountSettingEntity objAccSetting = accountManagement.GetAccountSettingDetails(task.PartitionKey);
                string dtFormat = "MM/dd/yyyy";
                if (objAccSetting != null && !string.IsNullOrEmpty(objAccSetting.DateFormat))
                    dtFormat = objAccSetting.DateFormat.ToLower().Replace("mm", "MM");
                sb = sb.Replace("{Task Due Date}", task.DueDate.Value.ToString(dtFormat));
            }
            else
                sb = sb.Replace("{Task Due Date}", "[Not Available]");

            // Assigned by shows the reminder sender when one is given and differs from the task's
            // originator, which is Initiator, ChangeReqBy or ReassignTaskBy depending on TaskType.
            // Example: a General task started by user A and reminded by B shows B; reminded by A
            // or with no sender, it shows A. Any other TaskType leaves the {Assigned By}
            // placeholder in the text.
            if (task.TaskType == "General")
            {
                if (!string.IsNullOrEmpty(user) && !user.Equals(task.Initiator))
                    sb = sb.Replace("{Assigned By}", HttpUtility.HtmlEncode(user));
                else
                    sb = sb.Replace("{Assigned By}", HttpUtility.HtmlEncode(task.Initiator));
            }
            else if (task.TaskType == "Change Request")
            {
                if (!string.IsNullOrEmpty(user) && !user.Equals(task.ChangeReqBy))
                    sb = sb.Replace("{Assigned By}", HttpUtility.HtmlEncode(user));
                else
                    sb = sb.Replace("{Assigned By}", HttpUtility.HtmlEncode(task.ChangeReqBy));
            }
            else if (task.TaskType == "Reassign")
            {
                if (!string.IsNullOrEmpty(user) && !user.Equals(task.ReassignTaskBy))
                    sb = sb.Replace("{Assigned By}", HttpUtility.HtmlEncode(user));
                else
                    sb = sb.Replace("{Assigned By}", HttpUtility.HtmlEncode(task.ReassignTaskBy));
            }

            string siteUrl = SiteUrl;
            string HostURL = string.Empty;
            // HostURL stays empty when the account record is not found, so SPHostUrl is blank in
            // the link.
            AccountsEntity tenant = accountManagement.GetAccountDetail(task.PartitionKey);
            if (tenant != null)
                HostURL = tenant.HostURL;

            // The whole URL is attribute-encoded because it sits inside href="…". This turns the
            // "&" separators into "&amp;".
            sb = sb.Replace("{Task URL}", HttpUtility.HtmlAttributeEncode(
                siteUrl + "/Activity/TaskDetails?TaskID=" + task.RowKey + "&WorkflowID=" +
                 task.WorkflowID + "&SPHostUrl=" + HostURL));

            // A null or empty comment shows [Not Available].
            if (string.IsNullOrEmpty(comment))
                sb = sb.Replace("{Notes}", "[Not Available]");
            else
                sb = sb.Replace("{Notes}", HttpUtility.HtmlEncode(comment));

            return sb.ToString();
        }


        /// <summary>
        /// Splits groupAndUser on semicolons, trims each part and skips empty or repeated parts, so
        /// "a; b;;a" leads to lookups for a and b only. Each part is looked up as a user of the
        /// account and added only if found, mapped to that user's EmailID. If a lookup throws, the
        /// error is logged and the entries gathered so far are returned.
        /// </summary>
        public Hashtable GetUserFromGroupAndUser(string accountID, string groupAndUser)
        {
            Cyvivik.eContracts365.AccountManager.AccountManager accountManagement = new Cyvivik.eContracts365.AccountManager.AccountManager();
            Hashtable ht = new Hashtable();
            try
            {
                string[] splits = groupAndUser.Split(';');
                for (int i = 0; i < splits.Count(); i++)
                {
                    string str = splits[i];
                    str = str.Trim();

                    if (!string.IsNullOrEmpty(str))
                    {
                        if (!ht.ContainsKey(str))
                        {
                            UsersEntity objUser = null;
                            objUser = accountManagement.GetUserDetails(accountID, "", "", str);
                            if (objUser != null)
                            {
                                ht.Add(str, objUser.EmailID);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                this.objErrorLog.LogError(ex, "WorkflowManager : GetUserFromGroupAndUser", accountID, Convert.ToString(LogPriority.High), Convert.ToString(ModuleType.Workflow), Convert.ToString(LogType.Service), new string[] { groupAndUser });
            }
            return ht;
        }

        /// <summary>
        /// Returns the first WorkflowSettings row in the account's partition, or null when there is
        /// none or the query throws. InsertOrUpdateWorkflowSettings writes that row with both keys
        /// set to the account ID.
        /// </summary>
        public WorkflowSettingsEntity GetWorkflowSettings(string accountID)
        {
            WorkflowSettingsEntity settings = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("WorkflowSettings");
                // The table is created if missing, so a first read for a new setup finds no rows
                // instead of a missing table.
                table.CreateIfNotExists();
                TableQuery<WorkflowSettingsEntity> wfSettingQuery = new TableQuery<WorkflowSettingsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                IEnumerable<WorkflowSettingsEntity> workflowSettings = table.ExecuteQuery<WorkflowSettingsEntity>(wfSettingQuery);

                if (workflowSettings.Count() > 0)
                    settings = workflowSettings.First<WorkflowSettingsEntity>();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                this.objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowSettings", accountID, Convert.ToString(LogPriority.High), Convert.ToString(ModuleType.Workflow), Convert.ToString(LogType.Service), new string[0]);

            }
            return settings;
        }

        /// <summary>
        /// Sets both PartitionKey and RowKey to accountID before the merge-or-insert, so repeated
        /// saves for one account update the same row that GetWorkflowSettings reads. Returns true
        /// on success. On failure it logs the entity serialized to XML and returns false.
        /// </summary>
        public bool InsertOrUpdateWorkflowSettings(string accountID, WorkflowSettingsEntity workflowsettings)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                workflowsettings.PartitionKey = accountID;
                workflowsettings.RowKey = accountID;
                objTableStorage.MergeOrInsert("WorkflowSettings", workflowsettings);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter SW = new StringWriter();
                XmlSerializer XS = new XmlSerializer(workflowsettings.GetType());
                XS.Serialize(SW, workflowsettings);
                var inputxml = SW.ToString();

                this.objErrorLog.LogError(ex, "WorkflowManager : InsertOrUpdateWorkflowSettings", accountID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Workflow), Convert.ToString(LogType.Service), new string[] { inputxml });

                return false;
            }
        }

        /// <summary>
        /// Saves a workflow configuration and replaces its rules. When WorkflowID names a stored
        /// configuration, that row key is reused and all of its current rules are deleted first, so
        /// the save acts as an update. Next the configuration row is merged or inserted, the
        /// business area default may be set, and each rule is inserted as a new row. If any step
        /// throws, the serialized configuration is logged and false is returned, and the steps
        /// already done stay in place.
        /// </summary>
        public bool SaveWorkflowConfiguration(string tenantID, WorkflowConfiguration workflowConfiguration)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                string wfrowkey = objTableStorage.GenerateRowKey();

                if (!string.IsNullOrEmpty(workflowConfiguration.WorkflowID))
                {
                    // If the ID is not found, the freshly generated key is kept and a new
                    // configuration row results.
                    WorkflowConfigurationsEntity wfconfig = GetWorkflowConfigurationDetail(tenantID, workflowConfiguration.WorkflowID);
                    if (wfconfig != null)
                    {
                        wfrowkey = wfconfig.RowKey;
                        IEnumerable<WorkflowRulesEntity> workflowRulelist = GetWorkflowRules(tenantID, wfrowkey);
                        foreach (WorkflowRulesEntity wfRule in workflowRulelist)
                        {
                            // The old rules must go first, because every new rule gets a fresh row
                            // key and would otherwise be stored beside them.
                            objTableStorage.Delete(WorkflowTables.WorkflowRules.ToString(), wfRule);
                        }
                    }
                }
                // Only the fields copied below are taken from the input.
                WorkflowConfigurationsEntity objWorkflowConfigEntity = new WorkflowConfigurationsEntity();
                objWorkflowConfigEntity.PartitionKey = tenantID;
                objWorkflowConfigEntity.RowKey = wfrowkey;

                objWorkflowConfigEntity.WorkflowTitle = workflowConfiguration.WorkflowTitle;
                objWorkflowConfigEntity.Description = workflowConfiguration.Description;
                objWorkflowConfigEntity.BusinessArea = workflowConfiguration.BusinessArea;
                objWorkflowConfigEntity.ContractArea = workflowConfiguration.ContractArea;
                objWorkflowConfigEntity.WorkflowType = workflowConfiguration.WorkflowType;
                objWorkflowConfigEntity.InitiationType = workflowConfiguration.InitiationType;
                objWorkflowConfigEntity.InitiationEvent = workflowConfiguration.InitiationEvent;
                objWorkflowConfigEntity.InitiationMilestone = workflowConfiguration.InitiationMilestone;
                objWorkflowConfigEntity.IsDefault = workflowConfiguration.IsDefault;
                objWorkflowConfigEntity.CreatedBy = workflowConfiguration.CreatedBy;
                objTableStorage.MergeOrInsert("WorkflowConfigurations", objWorkflowConfigEntity);

                // A default is only considered for a specific business area. This configuration
                // becomes the default when GetDefaultWorkflow returns nothing for this type,
                // contract area and business area, or returns one whose BusinessArea is All. A
                // default already set for this exact business area is left alone.
                if (workflowConfiguration.BusinessArea != "All")
                {
                    bool isDefault = true;
                    //Check if Default already exists for This Contract and Business Area
                    WorkflowConfigurationsEntity objBizDefault = GetDefaultWorkflow(tenantID, workflowConfiguration.WorkflowType, workflowConfiguration.ContractArea, workflowConfiguration.BusinessArea);
                    if (objBizDefault != null)
                    {
                        if (objBizDefault.BusinessArea != "All")
                        {
                            isDefault = false;
                        }
                    }

                    if (isDefault)
                    {
                        BusinessAreaDefaultWorkflow busDefaultObj = new BusinessAreaDefaultWorkflow();
                        busDefaultObj.ContractArea = workflowConfiguration.ContractArea;
                        busDefaultObj.BusinessArea = workflowConfiguration.BusinessArea;
                        // Only the property that matches the workflow type receives the title. A
                        // type outside these four sends an object with none of them set.
                        if (workflowConfiguration.WorkflowType == "Contract Approval")
                            busDefaultObj.ContractApproval = workflowConfiguration.WorkflowTitle;
                        else if (workflowConfiguration.WorkflowType == "Document Review")
                            busDefaultObj.DocumentReview = workflowConfiguration.WorkflowTitle;
                        else if (workflowConfiguration.WorkflowType == "Request Approval")
                            busDefaultObj.RequestApproval = workflowConfiguration.WorkflowTitle;
                        else if (workflowConfiguration.WorkflowType == "Amendment Approval")
                            busDefaultObj.AmendmentApproval = workflowConfiguration.WorkflowTitle;
                        SetBusinessAreaDefaultWorkflow(tenantID, busDefaultObj);
                    }
                }



                // Rules are numbered from 1 in input order. Example: the third rule gets RuleID 3
                // and a RowKey of Rule3- followed by a generated key.
                int rules = 0;
                WorkflowRulesEntity objRulesEntity = new WorkflowRulesEntity();
                WorkflowRulesEntity blankRule = new WorkflowRulesEntity();
                objRulesEntity.PartitionKey = tenantID;
                objRulesEntity.WorkflowID = wfrowkey;
                foreach (WorkflowRule rule in workflowConfiguration.WorkflowRule)
                {
                    objRulesEntity.RowKey = "Rule" + (rules + 1) + "-" + objTableStorage.GenerateRowKey();
                    objRulesEntity.RuleID = rules + 1;
                    // One entity is reused for every rule, so Operator and both condition fields
                    // are reset from blankRule on each pass. Without this reset, a rule with no
                    // conditions would keep the previous rule's values.
                    objRulesEntity.Operator = blankRule.Operator;
                    objRulesEntity.ConditionInXML = blankRule.ConditionInXML;
                    objRulesEntity.ConditionInQuery = blankRule.ConditionInQuery;
                    StringWriter SW = new StringWriter();
                    XmlSerializer XS = new XmlSerializer(workflowConfiguration.GetType());
                    // A rule with a condition list takes its name and operator from the input. If
                    // the list is non-empty, it is stored as XML with an empty query string. A
                    // null list names the rule Default and keeps the blank Operator.
                    if (rule.WorkflowCondition != null)
                    {
                        XS = new XmlSerializer(rule.WorkflowCondition.GetType());

                        objRulesEntity.RuleName = rule.RuleName;
                        objRulesEntity.Operator = rule.Operator;

                        if (rule.WorkflowCondition.Count() > 0)
                        {
                            XS = new XmlSerializer(rule.WorkflowCondition.GetType());
                            XS.Serialize(SW, rule.WorkflowCondition);
                            var inputxml = SW.ToString();
                            objRulesEntity.ConditionInXML = inputxml;
                            objRulesEntity.ConditionInQuery = string.Empty;
                        }
                    }
                    else
                    {
                        objRulesEntity.RuleName = "Default";
                    }
                    objRulesEntity.TaskAssignment = rule.TaskAssignment;
                    // Participants are stored as XML, or as an empty string when none are given.
                    if (rule.WorkflowPaticipant != null)
                    {
                        SW = new StringWriter();
                        XS = new XmlSerializer(rule.WorkflowPaticipant.GetType());
                        XS.Serialize(SW, rule.WorkflowPaticipant);
                        var inputxml = SW.ToString();
                        objRulesEntity.ParticipantsInXML = inputxml;
                    }
                    else
                    {
                        objRulesEntity.ParticipantsInXML = "";
                    }
                    objRulesEntity.IsDefault = rule.IsDefault;


                    // Each rule is inserted as a new row, since its row key was just generated.
                    objTableStorage.InsertItem(WorkflowTables.WorkflowRules.ToString(), objRulesEntity);
                    rules++;
                }


                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter SW = new StringWriter();
                XmlSerializer XS = new XmlSerializer(workflowConfiguration.GetType());
                XS.Serialize(SW, workflowConfiguration);
                var inputxml = SW.ToString();
                this.objErrorLog.LogError(ex, "WorkflowManager : SaveWorkflowConfiguration", tenantID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Workflow), Convert.ToString(LogType.Service), new string[] { inputxml });

                return false;
            }

        }

        /// <summary>
        /// Merges the given rule entity into WorkflowRules as it stands, so its PartitionKey and
        /// RowKey must already identify the row. objTableStorage must have been created by an
        /// earlier call, because this method does not create it. Nothing is returned, and a failure
        /// is only logged with the entity as XML.
        /// </summary>
        public void UpdateWorkflowRule(string accountID, WorkflowRulesEntity workflowRuleEntity)
        {
            try
            {
                objTableStorage.Merge(WorkflowTables.WorkflowRules.ToString(), workflowRuleEntity);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter SW = new StringWriter();
                XmlSerializer XS = new XmlSerializer(workflowRuleEntity.GetType());
                XS.Serialize(SW, workflowRuleEntity);
                var inputxml = SW.ToString();
                this.objErrorLog.LogError(ex, "WorkflowManager : UpdateWorkflowRule", accountID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Workflow), Convert.ToString(LogType.Service), new string[] { inputxml });

            }
        }

        /// <summary>
        /// Finds the configuration by account and row key and deletes only that row; the rules
        /// stored for it in WorkflowRules are not touched here. Returns true when the delete call
        /// completes. Returns false after logging if the query or the delete throws.
        /// </summary>
        public bool DeleteWorkflowConfiguration(string accountID, string workflowid)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("WorkflowConfigurations");
                table.CreateIfNotExists();

                string query = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, workflowid));
                TableQuery<WorkflowConfigurationsEntity> wfConfigQuery = new TableQuery<WorkflowConfigurationsEntity>().Where(query);
                WorkflowConfigurationsEntity wfentity = null;
                wfentity = table.ExecuteQuery<WorkflowConfigurationsEntity>(wfConfigQuery).FirstOrDefault();

                objTableStorage.Delete(WorkflowTables.WorkflowConfigurations.ToString(), wfentity);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }

                this.objErrorLog.LogError(ex, "WorkflowManager : DeleteWorkflowConfiguration", accountID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Workflow), Convert.ToString(LogType.Service), new string[] { workflowid });

                return false;
            }
        }

        /// <summary>
        /// Reports whether another configuration of the account already uses this workflow type and
        /// title, compared without regard to case. The row whose key equals workflowid is not
        /// counted, so saving an edited workflow under its own title passes. Example: a stored
        /// Contract Approval named NDA with RowKey r1 gives false for workflowid r1 and true for an
        /// empty workflowid. If anything throws, the result stays true.
        /// </summary>
        public bool CheckWorkflowConfiguration(string accountID, string workflowType, string workflowtitle, string workflowid)
        {
            bool exists = true;
            List<WorkflowConfigurationsEntity> _wfconfigList = null;
            WorkflowConfigurationsEntity objEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("WorkflowConfigurations");
                table.CreateIfNotExists();

                string query = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                TableQuery<WorkflowConfigurationsEntity> wfConfigQuery = new TableQuery<WorkflowConfigurationsEntity>().Where(query);

                // All of the account's configurations are loaded and matched in memory so the type
                // and title can be compared in lower case. Only the first match is checked against
                // workflowid.
                _wfconfigList = table.ExecuteQuery<WorkflowConfigurationsEntity>(wfConfigQuery).ToList();
                objEntity = _wfconfigList.FirstOrDefault(u => u.WorkflowType.ToLower() == workflowType.ToLower() && u.WorkflowTitle.ToLower() == workflowtitle.ToLower());

                if (objEntity == null) exists = false;
                else if (objEntity.RowKey == workflowid) exists = false;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }

                this.objErrorLog.LogError(ex, "WorkflowManager : CheckWorkflowConfiguration", accountID, Convert.ToString(LogPriority.High), Convert.ToString(ModuleType.Workflow), Convert.ToString(LogType.Service), new string[] { workflowType, workflowtitle, workflowid });
            }

            return exists;
        }

        /// <summary>
        /// Lists the account's configurations, adding an equality filter for each of workflowType,
        /// contractArea and businessArea that is given. An empty value, or All for either area,
        /// leaves that field unfiltered. Example: (account, Contract Approval, All, Legal) filters
        /// on PartitionKey, WorkflowType and BusinessArea. Results are ordered by WorkflowTitle,
        /// and null is returned after a caught exception is logged.
        /// </summary>
        public IEnumerable<WorkflowConfigurationsEntity> GetWorkflowConfiguration(string accountID, string workflowType, string contractArea, string businessArea)
        {
            IEnumerable<WorkflowConfigurationsEntity> entity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("WorkflowConfigurations");
                table.CreateIfNotExists();

                string query = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(workflowType))
                {
                    query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("WorkflowType", QueryComparisons.Equal, workflowType));
                }
                if (!string.IsNullOrEmpty(contractArea) && contractArea != "All")
                {
                    query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("ContractArea", QueryComparisons.Equal, contractArea));
                }
                if (!string.IsNullOrEmpty(businessArea) && businessArea != "All")
                {
                    query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessArea", QueryComparisons.Equal, businessArea));
                }

                TableQuery<WorkflowConfigurationsEntity> wfConfigQuery = new TableQuery<WorkflowConfigurationsEntity>().Where(query);
                entity = table.ExecuteQuery<WorkflowConfigurationsEntity>(wfConfigQuery).OrderBy(a => a.WorkflowTitle);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }

                this.objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowConfiguration", accountID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Workflow), Convert.ToString(LogType.Service), new string[] { workflowType, contractArea, businessArea });

            }
            return entity;
        }

    }
}
