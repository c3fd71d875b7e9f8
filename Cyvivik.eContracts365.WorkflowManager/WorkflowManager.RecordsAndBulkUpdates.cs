/*
 * Reads and writes tenant-scoped rows in table storage for workflows, workflow configurations,
 * tasks, stages, contracts, requests, documents, amendments and users. The methods share two
 * lazily created fields: objTableStorage, which carries every table and bulk call, and
 * objErrorLog, which is created on a method's first failure. Lookups filter on the account or
 * tenant ID as PartitionKey, and most add a RowKey or property match. Each public method catches
 * every exception, logs it with the class and method name and, for writes, the entity serialized
 * to XML, then returns null, false or nothing instead of rethrowing. A private helper builds a
 * task-delegation message, stores a notification and sends an email for each resolved recipient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using System.IO;
using System.Xml.Serialization;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.General;
using System.Collections;
using Cyvivik.eContracts365.AccountManager;
namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        /// <summary>
        /// Returns the tenant's workflows whose Object and ObjectID fields match the given values,
        /// for example an ObjectID of "c1; c2" matches the objectID "c2" after trimming.
        /// </summary>
        public IEnumerable<WorkflowEntity> GetWorkflowByObject(string tenantID, string strObject, string objectID)
        {
            IEnumerable<WorkflowEntity> lstWorkflow = null;
            try
            {
                // The handler is built on first use and then kept in the shared field, so every
                // later method in the class reuses the same instance.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objWorkflowTable = objTableStorage.GetTableReference("Workflows");
                // Creating the table when it is missing lets a first query against a fresh tenant
                // return an empty result instead of a storage error.
                objWorkflowTable.CreateIfNotExists();
                // Only the PartitionKey goes to the server, so every workflow of the tenant is
                // downloaded and the Object and ObjectID match runs in memory.
                TableQuery<WorkflowEntity> objWorkflowQuery = new TableQuery<WorkflowEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID));
                lstWorkflow = objWorkflowTable.ExecuteQuery(objWorkflowQuery);
                // The filter is applied lazily on the query result, so the storage query runs when
                // the caller enumerates. Storage errors then surface in the caller and are not
                // logged here. ObjectID, or one of its ';'-separated IDs, must match exactly,
                // ignoring surrounding whitespace.
                lstWorkflow = lstWorkflow.Where(a => a.Object.Trim() == strObject.Trim() && (a.ObjectID.Trim() == objectID.Trim() || a.ObjectID.Split(';').Any(id => id.Trim() == objectID.Trim())));
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Logged at High priority with the object type and ID as extra detail; the method
                // then falls through and returns whatever lstWorkflow held when the error
                // occurred.
                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, tenantID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), strObject, objectID);
            }
            // Null only when building or starting the query threw; otherwise this is the
            // unevaluated filtered sequence.
            return lstWorkflow;
        }

        /// <summary>
        /// Update the Workflow Configuration Record
        /// </summary>
        /// <see cref="WorkflowConfigurationsEntity"/>
        public void UpdateWorkflowConfiguration(string accountID, WorkflowConfigurationsEntity workflowConfigEntity)
        {
            // Merges the caller's entity into WorkflowConfigurations with its own PartitionKey and
            // RowKey unchanged; accountID is used only for the error log here.
            try
            {
                objTableStorage.Merge("WorkflowConfigurations", workflowConfigEntity, true);
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The failed entity is written out as XML so the log records every field value
                // that was sent to the merge.
                StringWriter sw = new StringWriter();
                XmlSerializer xs = new XmlSerializer(workflowConfigEntity.GetType());
                xs.Serialize(sw, workflowConfigEntity);
                string entityDetail = sw.ToString();

                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), entityDetail);
            }
        }

        /// <summary>
        /// Update the Workflow Configuration Records
        /// </summary>
        /// <see cref="WorkflowConfigurationsEntity"/>
        public bool UpdateWorkflowConfigurationBulk(string accountID, IEnumerable<WorkflowConfigurationsEntity> workflowConfigEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The handler's own result is passed through, so a false from InsertOrMergeBulk
                // reaches the caller without any log entry.
                return objTableStorage.InsertOrMergeBulk("WorkflowConfigurations", workflowConfigEntity, true);
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                string entityDetail = "";
                // Each pass overwrites entityDetail, so after the loop it holds the XML of the
                // last entity only, and an empty sequence leaves it as "".
                foreach (WorkflowConfigurationsEntity workflowConfigObj in workflowConfigEntity)
                {
                    StringWriter sw = new StringWriter();
                    XmlSerializer xs = new XmlSerializer(workflowConfigObj.GetType());
                    xs.Serialize(sw, workflowConfigObj);
                    entityDetail = sw.ToString();
                }
                
                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), entityDetail);
                // Any exception, whether from the bulk call or from enumerating the input, ends in
                // false after logging.
                return false;
            }
        }
        /// <summary>
        /// Update the Workflow Records
        /// </summary>
        /// <see cref="WorkflowEntity"/>
        public bool UpdateWorkflowBulk(string accountID, IEnumerable<WorkflowEntity> workflowEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Same pattern as the configuration bulk write, aimed at the Workflows table; the
                // result of InsertOrMergeBulk is returned as is.
                return objTableStorage.InsertOrMergeBulk("Workflows", workflowEntity, true);
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                string entityDetail = "";
                foreach (WorkflowEntity workflowObj in workflowEntity)
                {
                    StringWriter sw = new StringWriter();
                    XmlSerializer xs = new XmlSerializer(workflowObj.GetType());
                    xs.Serialize(sw, workflowObj);
                    // As in the other bulk methods, only the last workflow's XML survives the loop
                    // and goes into the log.
                    entityDetail = sw.ToString();
                }

                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), entityDetail);
                return false;
            }
        }
        /// <summary>
        /// Update the Workflow Task Records
        /// </summary>
        /// <see cref="WorkflowTaskEntity"/>
        public bool UpdateWorkflowTaskBulk(string accountID, IEnumerable<WorkflowTaskEntity> workflowTaskEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Bulk insert-or-merge into WorkflowTasks; the caller's keys decide which rows are
                // inserted and which are merged.
                return objTableStorage.InsertOrMergeBulk("WorkflowTasks", workflowTaskEntity, true);
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                string entityDetail = "";
                foreach (WorkflowTaskEntity objWorkflowTask in workflowTaskEntity)
                {
                    StringWriter sw = new StringWriter();
                    XmlSerializer xs = new XmlSerializer(objWorkflowTask.GetType());
                    xs.Serialize(sw, objWorkflowTask);
                    // Only the last task's XML is kept for the log entry below.
                    entityDetail = sw.ToString();
                }

                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), entityDetail);
                return false;
            }
        }

        /// <summary>
        /// Get Contract by Contract ID
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractID"></param>
        public ContractsEntity GetContractDetails(string accountID, string contractID)
        {
            // Stays null when no row matches or when the lookup throws, so callers cannot tell a
            // missing contract from a storage failure.
            ContractsEntity contractEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objTable = objTableStorage.GetTableReference("Contracts");
                objTable.CreateIfNotExists();
                string partitionKeyCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Matching both PartitionKey and RowKey makes this a point lookup, so at most one
                // row can come back.
                partitionKeyCondition = TableQuery.CombineFilters(partitionKeyCondition, "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractID));
                TableQuery<ContractsEntity> objTableQuery = new TableQuery<ContractsEntity>().Where(partitionKeyCondition);

                IEnumerable<ContractsEntity> objTableQueryResult = objTable.ExecuteQuery(objTableQuery);

                // Count() enumerates the result once and First() enumerates it again; with no row
                // the entity remains null.
                if (objTableQueryResult.Count() > 0)
                    contractEntity = objTableQueryResult.First();
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The contract ID is passed as extra detail so the log shows which record failed.
                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), contractID);
            }

            return contractEntity;
        }

        /// <summary>
        /// Update the Contract Record
        /// </summary>
        /// <see cref="ContractsEntity"/>
        public void UpdateContract(string accountID, string contractID, ContractsEntity contractRecord)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The parameters overwrite whatever keys the record already carried, so the row
                // written is always account/contract from the arguments.
                contractRecord.PartitionKey = accountID;
                contractRecord.RowKey = contractID;
                // A null Description is stored as an empty string.
                contractRecord.Description = contractRecord.Description != null ? contractRecord.Description : "";


                // Write updated item back to the table
                objTableStorage.InsertOrUpdate("Contracts", contractRecord, true);
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The record is serialized after its keys were set, so the log shows the values
                // actually sent to InsertOrUpdate.
                StringWriter sw = new StringWriter();
                XmlSerializer xs = new XmlSerializer(contractRecord.GetType());
                xs.Serialize(sw, contractRecord);
                string entityDetail = sw.ToString();

                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), contractID, entityDetail);
            }
        }


        /// <summary>
        /// Get Request by Request ID
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="requestID"></param>
        public RequestEntity GetRequestDetails(string accountID, string requestID, string requestTitle)
        {
            // requestTitle takes no part in the lookup; it only adds detail to the error log.
            RequestEntity requestEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objTable = objTableStorage.GetTableReference("Requests");
                objTable.CreateIfNotExists();
                string partitionKeyCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Point lookup by account as PartitionKey and request ID as RowKey.
                partitionKeyCondition = TableQuery.CombineFilters(partitionKeyCondition, "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, requestID));
                TableQuery<RequestEntity> objTableQuery = new TableQuery<RequestEntity>().Where(partitionKeyCondition);

                IEnumerable<RequestEntity> objTableQueryResult = objTable.ExecuteQuery(objTableQuery);

                // Returns null for no match; FirstOrDefault after a positive count yields the
                // single row.
                if (objTableQueryResult.Count() > 0)
                    requestEntity = objTableQueryResult.FirstOrDefault();
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Failures are logged at High priority with both the request ID and title.
                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), requestID, requestTitle);
            }

            return requestEntity;
        }

        /// <summary>
        /// Update the Document Record
        /// </summary>
        /// <see cref="DocumentEntity"/>
        public bool UpdateDocument(string accountID, string documentID, DocumentEntity documentRecord)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Keys are forced from the arguments, and the "*" ETag makes the merge apply
                // whatever version of the row is currently stored.
                documentRecord.PartitionKey = accountID;
                documentRecord.RowKey = documentID;
                documentRecord.ETag = "*";


                // Write updated item back to the table
                objTableStorage.Merge("ContractDocuments", documentRecord, true);

                // Builds a small XML message such as
                // <Message><TenantID>t1</TenantID><DocumentID>d1</DocumentID><Document>UpdateMetadataInO365</Document></Message>
                // for the documentautomation queue.
                string messageContent = "";
                messageContent += "<Message>";
                messageContent = messageContent + "<TenantID>" + accountID + "</TenantID>";
                messageContent = messageContent + "<DocumentID>" + documentID + "</DocumentID>";        
                messageContent += "<Document>UpdateMetadataInO365</Document>";
                messageContent += "</Message>";
                QueueStorageHandler objDocumentAutomationQueue = new QueueStorageHandler("documentautomation");
                // The message is queued only after the merge returned without an exception; if
                // queuing throws, the merge has already been applied yet the method returns false.
                objDocumentAutomationQueue.InsertMessage(messageContent);
                // True means both the merge and the enqueue completed.
                return true;
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter sw = new StringWriter();
                XmlSerializer xs = new XmlSerializer(documentRecord.GetType());
                xs.Serialize(sw, documentRecord);
                string entityDetail = sw.ToString();

                // Logged with the document ID and the record's XML, then false is returned.
                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), documentID, entityDetail);
                return false;
            }
        }
        /// <summary>
        /// Get the Amendment Record
        /// </summary>
        /// <see cref="AmendmentsEntity"/>
        public AmendmentsEntity GetAmendmentDetails(string tenantID, string amendmentID)
        {
            // Null unless a row with this tenant and amendment ID is found.
            AmendmentsEntity amendmentRecord = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable Table = objTableStorage.GetTableReference("Amendments");
                Table.CreateIfNotExists();

                // Same PartitionKey plus RowKey point lookup as the contract and request readers,
                // written with the literal "eq" operator.
                var filter = TableQuery.CombineFilters(
                 TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID),
                 "and",
                 TableQuery.GenerateFilterCondition("RowKey", "eq", amendmentID));

                TableQuery<AmendmentsEntity> tableQuery = new TableQuery<AmendmentsEntity>().Where(filter);
                IEnumerable<AmendmentsEntity> tableResult = Table.ExecuteQuery<AmendmentsEntity>(tableQuery);

                // With no match amendmentRecord stays null.
                if (tableResult.Count() > 0)
                    amendmentRecord = tableResult.FirstOrDefault();
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Lookup failures are logged at High priority with the amendment ID.
                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, tenantID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), amendmentID);
            }

            return amendmentRecord;
        }
        /// <summary>
        /// Update the Amendment Record
        /// </summary>
        /// <see cref="AmendmentsEntity"/>
        public bool UpdateAmendment(string accountID, string amendmentID, AmendmentsEntity amendmentRecord)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Keys come from the arguments and the "*" ETag makes the merge apply regardless
                // of the stored row's version.
                amendmentRecord.PartitionKey = accountID;
                amendmentRecord.RowKey = amendmentID;
                amendmentRecord.ETag = "*";


                // Write updated item back to the table
                objTableStorage.Merge("Amendments", amendmentRecord, true);
                // Unlike UpdateDocument, no queue message follows this merge.
                return true;
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter sw = new StringWriter();
                XmlSerializer xs = new XmlSerializer(amendmentRecord.GetType());
                xs.Serialize(sw, amendmentRecord);
                string entityDetail = sw.ToString();

                // The record's XML and the amendment ID go into the log before false is returned.
                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), amendmentID, entityDetail);
                return false;
            }
        }

        /// <summary>
        /// Get User by UserName
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userName"></param>
        public UsersEntity GetUserDetails(string accountID, string userName)
        {
            // Null when no user in the account has this UserName or when the query fails.
            UsersEntity user = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objTable = objTableStorage.GetTableReference("Users");
                objTable.CreateIfNotExists();
                string partitionKeyCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // UserName is an ordinary property, not RowKey, so the server checks every row in
                // the account's partition; if several share the name, the first returned wins.
                partitionKeyCondition = TableQuery.CombineFilters(partitionKeyCondition, "and", TableQuery.GenerateFilterCondition("UserName", QueryComparisons.Equal, userName));
                TableQuery<UsersEntity> objTableQuery = new TableQuery<UsersEntity>().Where(partitionKeyCondition);

                IEnumerable<UsersEntity> objTableQueryResult = objTable.ExecuteQuery(objTableQuery);

                if (objTableQueryResult.Count() > 0)
                    user = objTableQueryResult.First();
            }
            catch (Exception objException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The user name is logged as detail at High priority.
                objErrorLog.LogError(objException, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString(), userName);
            }

            return user;
        }


        /// <summary>
        /// Sends the delegation notice: reads the account's branding settings, resolves the
        /// delegator and CC entries to users, then stores a notification and sends an email for
        /// each user. Exceptions are not caught here and reach the caller.
        /// </summary>
        private void SendTaskDelegatedMail(string AccountID, string TaskName, string DelegatedFrom, string DelegatedTo, string CCs, string WorkflowID)
        {
            // Defaults apply when the account has no settings row or the matching setting is
            // empty.
            string dateformat = "MM/dd/yyyy";
            string emailFrom = "no-reply@mailer.example";
            string emailHeader = "";
            string emailFooter = "";
            string emailFooterLink = "";

            AccountSettingEntity objAccountSettingEntity = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(AccountID, "AccountSetting");
            if (objAccountSettingEntity != null && !String.IsNullOrEmpty(objAccountSettingEntity.DateFormat))
                dateformat = objAccountSettingEntity.DateFormat.ToLower().Replace("mm", "MM");
            if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.NotificationEmail))
            {
                // The account's notification address replaces the default sender only when
                // branding is enabled.
                if (objAccountSettingEntity.CompanyBrandingFeature)
                    emailFrom = objAccountSettingEntity.NotificationEmail;
            }
            if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.EmailHeader))
            {
                emailHeader = objAccountSettingEntity.EmailHeader;
            }
            if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.EmailFooter))
            {
                emailFooter = objAccountSettingEntity.EmailFooter;
            }
            if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.EmailFooterUrl))
            {
                emailFooterLink = objAccountSettingEntity.EmailFooterUrl;
            }
            var emails = (DelegatedFrom + ';' + CCs).Split(';');
            // For DelegatedFrom "userA" and CCs " userB;userA" the split gives "userA", " userB",
            // "userA"; blanks are removed, values trimmed and duplicates dropped, leaving userA
            // and userB.
            emails = emails.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();

            Hashtable objUsers = new Hashtable();
            // The cleaned entries are rejoined with "; " and resolved to a table whose keys and
            // values feed the notification and email below.
            objUsers = GetUserFromGroupAndUser(AccountID, String.Join("; ", emails));

            string hostURL = string.Empty;
            AccountManager.AccountManager objAccount = new AccountManager.AccountManager();
            // The account's HostURL goes into the link; it stays empty when no account record is
            // found.
            AccountsEntity objAccountEntity = objAccount.GetAccountDetail(AccountID);
            if (objAccountEntity != null)
            {
                hostURL = objAccountEntity.HostURL;
            }
            // Task name and delegatee are HTML-encoded in the body, while the plain-text title set
            // below uses them unencoded.
            var messageBody = "Your task '" + System.Net.WebUtility.HtmlEncode(TaskName) + "' has been delegated to user " + System.Net.WebUtility.HtmlEncode(DelegatedTo) + ".";
            messageBody = messageBody + "<br/><br/>";
            messageBody = messageBody + "<a style='text-decoration:underline;color:#44a6d8;' href='" + SiteUrl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + System.Net.WebUtility.HtmlEncode(WorkflowID) + "&SPHostUrl=" + System.Net.WebUtility.HtmlEncode(hostURL) + "'>Workflow Details</a>";

            NotificationManager objNotificationManager = new NotificationManager();
            NotificationsEntity objNotificationEntity = new NotificationsEntity();
            objNotificationEntity.ContractID = "";
            // One SeriesID is generated per call, so every notification from this delegation
            // shares it.
            objNotificationEntity.SeriesID = objTableStorage.GenerateRowKey();
            objNotificationEntity.Category = "Task";
            objNotificationEntity.NotificationDate = DateTime.UtcNow;
            objNotificationEntity.NotificationTitle = "Task Delegated: Your task '" + TaskName + "' has been delegated to user " + DelegatedTo + ".";
            objNotificationEntity.UserDismissed = "No";
            objNotificationEntity.Priority = "Medium";
            objNotificationEntity.NotificationDescription = messageBody;
            // The same entity object is reused for each recipient, with only UserID changed;
            // Hashtable iteration order is not defined, so recipients are handled in no fixed
            // order.
            foreach (DictionaryEntry entry in objUsers)
            {
                objNotificationEntity.UserID = entry.Key.ToString();
                objNotificationManager.CreateNotification(AccountID, objNotificationEntity);
                // The hashtable value and key are passed as the second and third arguments, and
                // the full joined list of emails is passed with every send.
                objUtilityManager.SendEmail(emailFrom, entry.Value.ToString(), entry.Key.ToString(), String.Join("; ", emails), "Task Delegated", messageBody, dateformat, "", true, emailHeader, emailFooter, emailFooterLink, "");
            }
        }

        /// <summary>
        /// Merges the stage into WorkflowStages under the given account; the stage's RowKey is
        /// taken as supplied.
        /// </summary>
        public void UpdateWorkflowStage(string accountID,WorkflowStageEntity workflowStage)
        {
            try
            {
                // PartitionKey is overwritten so the stage is always written under accountID.
                workflowStage.PartitionKey = accountID;
                objTableStorage.Merge("WorkflowStages", workflowStage, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer xs = new XmlSerializer(workflowStage.GetType());
                xs.Serialize(sw, workflowStage);
                string entityDetail = sw.ToString();

                // This log call passes only the account and the entity XML, without priority,
                // module or log type.
                objErrorLog.LogError(ex, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, entityDetail);

            }
        }

        /// <summary>
        /// Returns all workflows of the account, newest StartDate first.
        /// </summary>
        public IEnumerable<WorkflowEntity> GetWorkflow(string accountID)
        {
            IEnumerable<WorkflowEntity> lstWorkflow = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                string partitionKeyCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                CloudTable objTable = objTableStorage.GetTableReference("Workflows");
                // Creating the table first lets a new account get an empty result instead of a
                // storage error.
                objTable.CreateIfNotExists();
                TableQuery<WorkflowEntity> objTableQuery = new TableQuery<WorkflowEntity>().Where(partitionKeyCondition);
                // OrderByDescending is deferred, so the storage query and the sort run when the
                // caller enumerates, and failures at that point are not logged here.
                lstWorkflow = objTable.ExecuteQuery(objTableQuery).OrderByDescending(a => a.StartDate);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.Warnings.ToString());
            }
            // Null only when building the query threw before the assignment.
            return lstWorkflow;
        }
    }
}
