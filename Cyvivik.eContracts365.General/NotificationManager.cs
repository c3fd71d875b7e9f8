/*
 * Reads and writes alert templates, per-contract alert copies, notification rows and per-user
 * alert preferences in Azure table storage, and works out who should receive a contract, request
 * or account-wide event. Every read method follows the same steps: it makes sure the shared
 * storage handler exists, gets the table reference, creates the table if it is missing, builds an
 * OData filter that starts with the account or tenant partition, and returns a sequence that is
 * often still deferred. Write methods stamp keys and timestamps before inserting or merging. On
 * failure they serialise the entity to XML for the error log. The three recipient methods first
 * collect user names from sendTo, the contract or the request and the Users table. They then read
 * each candidate's UserAlerts row through GetUserAlertDetail and keep only the users whose saved
 * preferences opt in, setting the app-alert and e-mail flags from those preferences.
 */
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.IO;
using System.Xml.Linq;
using Microsoft.WindowsAzure.Storage.Blob;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.UtilityManager;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// Service over the Alerts, ContractAlerts, Notifications and UserAlerts tables. Every public
    /// method catches its own exceptions, logs them and returns null, an empty list or a default
    /// value rather than throwing, so callers must check the result instead of relying on an
    /// exception.
    /// </summary>
    public class NotificationManager
    {
        /// <summary>
        /// Starts true and is set to false only in the catch blocks of GetNotificationsBySeries and
        /// GetNotificationsByUsersStatus.
        /// </summary>
        bool isPass = true;
        /// <summary>
        /// One storage handler is shared by every method of an instance. Each method creates a new
        /// one only when this field is null, so no method depends on another having run first.
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();
        /// <summary>
        /// Shared error logger. Each catch block creates a new one if the field is null before it
        /// logs.
        /// </summary>
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        /// <summary>
        /// Used only by the three recipient methods, to find a user by UserName and to list all
        /// users of an account.
        /// </summary>
        Cyvivik.eContracts365.UtilityManager.UtilityManager objUtilityManager = new Cyvivik.eContracts365.UtilityManager.UtilityManager();

        public NotificationManager()
        {
            // The field initializers have already run, so these assignments replace the handler
            // and logger they created with fresh instances.
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
        }
        public void Dispose()
        {
            NotificationManager objNotificationManager = new NotificationManager();
            // Releases the storage handler that all methods of this instance share.
            objTableStorage.Dispose();
        }

        #region [Alerts]

        /// <summary>
        /// Returns every alert template of one account, sorted by EventName. Each account is one
        /// partition, so the account ID is the only filter. The sequence is deferred: the storage
        /// query runs when the caller enumerates it, which is outside this try block, so a storage
        /// error raised then is not caught or logged here.
        /// </summary>
        public IEnumerable<AlertsEntity> GetAlerts(string accountID)
        {
            // Stays null if getting the table or building the query throws, so callers get null,
            // not an empty sequence, in that case.
            IEnumerable<AlertsEntity> lstAlerts = null;
            try
            {
                // Each method repeats this null check on its own, so a method can run first on any
                // instance.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The table name is a fixed string. AddAlert, ImportAddAlert and the update
                // methods write to the same "Alerts" name, so the two sides must stay in step.
                CloudTable tblAlerts = objTableStorage.GetTableReference("Alerts");
                // Creating the table on first use lets a new account read an empty list instead of
                // failing on a missing table. Every read method in this class repeats this step
                // before querying.
                tblAlerts.CreateIfNotExists();
                // The account ID is the partition key, so only one partition is read. For account
                // "A1" the filter text is PartitionKey eq 'A1'.
                TableQuery<AlertsEntity> query = new TableQuery<AlertsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // Table storage returns rows in PartitionKey and RowKey order, so the EventName
                // sort cannot run on the server. OrderBy sorts the rows in memory once they are
                // read.
                lstAlerts = tblAlerts.ExecuteQuery(query).OrderBy(a => a.EventName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // Read methods in this class log failures at High priority, and write methods log
                // at Medium. The account ID goes in as the account argument of the log entry.
                objErrorLog.LogError(ex, "NotificationsManager : GetAlerts", accountID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString());
            }
            return lstAlerts;
        }

        /// <summary>
        /// Looks up one alert template by account and row key. Returns null when no row matches or
        /// when the lookup fails.
        /// </summary>
        public AlertsEntity GetAlertDetail(string accountID, string entityID)
        {
            // Null means both "not found" and "lookup failed", so the return value alone cannot
            // tell the two apart.
            AlertsEntity alert = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblAlerts = objTableStorage.GetTableReference("Alerts");
                tblAlerts.CreateIfNotExists();
                // PartitionKey together with RowKey names at most one row, so this is a point
                // query that yields zero or one entity. Example: account "A1", ID "R7" gives
                // (PartitionKey eq 'A1') and (RowKey eq 'R7').
                TableQuery<AlertsEntity> query = new TableQuery<AlertsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));
                // ExecuteQuery gives a lazy sequence, and the request runs when the next statement
                // counts it.
                var UsersEntity = tblAlerts.ExecuteQuery(query);
                // Count() and FirstOrDefault() each enumerate the query result. A miss leaves
                // alert null, and the update methods below then dereference that null.
                if (UsersEntity.Count() > 0) alert = UsersEntity.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The entity ID is logged as an extra argument, so the failed lookup can be traced
                // to the row it asked for.
                objErrorLog.LogError(ex, "NotificationsManager : GetAlertDetail", accountID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), entityID);
            }
            // Callers such as UpdateAlert and UpdateAlertVisibility use this result directly as
            // the stored row.
            return alert;
        }

        /// <summary>
        /// Finds the first template of the account whose EventName matches. EventName is an
        /// ordinary property, not a key, so the server scans the whole partition. If several
        /// templates share a name, whichever the server returns first wins.
        /// </summary>
        public AlertsEntity GetAlertDetailByEventName(string accountID, string eventName)
        {
            AlertsEntity alert = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblAlerts = objTableStorage.GetTableReference("Alerts");
                tblAlerts.CreateIfNotExists();
                // EventName is compared exactly, with case and spaces as stored. A template saved
                // as "Contract Expiration" is not found by "contract expiration".
                TableQuery<AlertsEntity> query = new TableQuery<AlertsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("EventName", QueryComparisons.Equal, eventName)));
                // The query runs when the next statement enumerates it, so storage errors are
                // caught by this method's try block.
                var UsersEntity = tblAlerts.ExecuteQuery(query);
                if (UsersEntity.Count() > 0) alert = UsersEntity.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The searched event name is logged with the failure so the lookup can be
                // repeated.
                objErrorLog.LogError(ex, "NotificationsManager : GetAlertDetailByEventName", accountID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), eventName);
            }
            // Null when no template of the account has this event name.
            return alert;
        }

        /// <summary>
        /// Inserts a new alert template under the account's partition. A RowKey the caller already
        /// set is kept, so the caller can fix the ID in advance. Created and Modified are always
        /// overwritten with the current UTC time.
        /// </summary>
        public void AddAlert(string accountID, AlertsEntity alert)
        {
            // The entity is changed in place, so after the call the caller's object holds the keys
            // and timestamps that were written.
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The partition is always set to the account argument, overriding any PartitionKey
                // on the entity, so the template is stored under the caller's account.
                alert.PartitionKey = accountID;
                // An empty string counts as unset, the same as null, and gets a generated key.
                if (string.IsNullOrEmpty(alert.RowKey))
                    alert.RowKey = objTableStorage.GenerateRowKey();
                // Both timestamps come from separate UtcNow reads, so they may differ by a few
                // ticks even on a new row.
                alert.Created = DateTime.UtcNow;
                alert.Modified = DateTime.UtcNow;
                // The row goes into the same table and partition that GetAlerts and GetAlertDetail
                // read.
                objTableStorage.InsertItem("Alerts", alert, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The failed entity is serialised to XML so the log shows exactly what was being
                // written. This needs alert to be non-null and XML-serialisable; otherwise the
                // catch block throws itself.
                StringWriter writer = new StringWriter();
                XmlSerializer SerializerObj = new XmlSerializer(alert.GetType());
                SerializerObj.Serialize(writer, alert);
                // The serialised entity is passed as the last log argument, after module and log
                // type, so the log shows exactly what the insert tried to write.
                objErrorLog.LogError(ex, "NotificationsManager : AddAlert", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), writer.ToString());
            }
        }

        /// <summary>
        /// Import path. PartitionKey and RowKey are written exactly as supplied, so the caller must
        /// set both, and the account ID is used only in the error log. Only the timestamps are
        /// stamped.
        /// </summary>
        public void ImportAddAlert(string accountID, AlertsEntity alert)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }                
                // Created is set to now, so the stored creation time is the import time, not the
                // time on the source row. The keys are left as the import supplied them.
                alert.Created = DateTime.UtcNow;
                alert.Modified = DateTime.UtcNow;
                // Imported templates are written to the same "Alerts" table, so GetAlerts returns
                // them for whatever PartitionKey the import set.
                objTableStorage.InsertItem("Alerts", alert, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer SerializerObj = new XmlSerializer(alert.GetType());
                SerializerObj.Serialize(writer, alert);
                // The account argument is logged even though the write itself used the entity's
                // own PartitionKey.
                objErrorLog.LogError(ex, "NotificationsManager : ImportAddAlert", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), writer.ToString());
            }
        }

        /// <summary>
        /// Replaces a template's fields with the caller's values. It keeps the stored ETag, Created
        /// and CreatedBy, so an update cannot reset who created the row or when. If the alert ID
        /// does not exist, the stored record is null and the resulting exception is logged instead
        /// of throwing.
        /// </summary>
        public void UpdateAlert(string accountID, string alertID, AlertsEntity alert)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The new object is replaced at once by the lookup result. For an ID with no
                // stored row, that result is null.
                AlertsEntity alertRecord = new AlertsEntity();
                // The stored row is read first because the merge needs its ETag and its creation
                // fields.
                alertRecord = GetAlertDetail(accountID, alertID);

                // The keys come from the method arguments, not from the caller's entity, so the
                // merge targets the row that was just read.
                alert.PartitionKey = accountID;
                alert.RowKey = alertID;
                // Copying the stored ETag ties the merge to the row version that was just read.
                alert.ETag = alertRecord.ETag;
                // Modified and ModifiedBy are not set here. Whatever values the caller put on the
                // entity are written.
                alert.Created = alertRecord.Created;
                alert.CreatedBy = alertRecord.CreatedBy;
                // The prepared entity is merged into "Alerts". Any storage error goes to the catch
                // below, where it is only logged.
                objTableStorage.Merge("Alerts", alert, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer SerializerObj = new XmlSerializer(alert.GetType());
                SerializerObj.Serialize(writer, alert);
                // Both the alert ID and the serialised entity are logged, so the target row and
                // the attempted values appear together.
                objErrorLog.LogError(ex, "NotificationsManager : UpdateAlert", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), alertID, writer.ToString());
            }
        }

        /// <summary>
        /// Toggles only the Active flag and the modification stamp. It reads the stored row first
        /// so that the merge writes the row's current values back unchanged.
        /// </summary>
        public void UpdateAlertVisibility(string accountID, string alertID, bool active, string modifiedBy)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The new object is replaced right away by the stored row.
                AlertsEntity alertRecord = new AlertsEntity();
                // Working from the stored row keeps its keys, ETag and all other columns, so only
                // the three fields set next change.
                alertRecord = GetAlertDetail(accountID, alertID);
                alertRecord.Active = active;
                alertRecord.Modified = DateTime.UtcNow;
                // modifiedBy is written as given, including null or empty.
                alertRecord.ModifiedBy = modifiedBy;
                // The stored row goes back into the same "Alerts" table.
                objTableStorage.Merge("Alerts", alertRecord, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // Every argument is logged, and the flag appears as "True" or "False" from
                // bool.ToString().
                objErrorLog.LogError(ex, "NotificationsManager : UpdateAlertVisibility", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), alertID, active.ToString(), modifiedBy);
            }
        }

        #endregion

        #region [Contract Alerts]
        /// <summary>
        /// Lists a contract's alerts sorted by EventName, optionally for one event only. When no
        /// event name is given, this also creates the contract's own copies of the "Contract
        /// Expiration" and "Contract Renewals" templates on first access, so those two events
        /// always have a per-contract row.
        /// </summary>
        public IEnumerable<ContractAlertsEntity> GetContractAlerts(string accountID, string contractID, string eventName)
        {
            // Null is returned only if the query setup throws. Otherwise the caller gets a
            // deferred sequence, even when an insert below fails.
            IEnumerable<ContractAlertsEntity> contractAlerts = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The contract alerts of all contracts of an account share one table.
                CloudTable tblNotification = objTableStorage.GetTableReference("ContractAlerts");
                tblNotification.CreateIfNotExists();
                // All contracts of an account share the account partition, and ContractID is an
                // ordinary property. Example: account "A1" and contract "C9" give (PartitionKey eq
                // 'A1') and (ContractID eq 'C9').
                string filterConditions = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID));
                if (!string.IsNullOrEmpty(eventName))
                {
                    // A third clause narrows the result to one event: ((PartitionKey eq 'A1') and
                    // (ContractID eq 'C9')) and (EventName eq 'Contract Renewals').
                    filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("EventName", QueryComparisons.Equal, eventName));
                }
                TableQuery<ContractAlertsEntity> query = new TableQuery<ContractAlertsEntity>().Where(filterConditions);
                // Deferred query. Each later enumeration, including the Any() calls below and the
                // caller's own loop, runs the storage query again.
                contractAlerts = tblNotification.ExecuteQuery(query).OrderBy(a => a.EventName);
                // Copies are created only for the unfiltered listing, so a caller asking for one
                // event never causes inserts.
                if (string.IsNullOrEmpty(eventName))
                {
                    IEnumerable<AlertsEntity> alertEntity = null;
                    // The account's templates are the source of the per-contract copies made
                    // below.
                    alertEntity = GetAlerts(accountID);
                    // Keeps the account templates whose EventName has no per-contract row yet. An
                    // event that already has a contract row is never copied again, so repeated
                    // calls do not create duplicates for that event.
                    alertEntity = alertEntity.Where(x => !contractAlerts.Any(y => y.EventName == x.EventName));
                    // For a contract that already has both copies, the filtered templates hold
                    // neither name, and nothing is inserted.
                    foreach (var item in alertEntity)
                    {
                        // Only these two template names are copied into per-contract rows. Other
                        // templates stay account-wide.
                        if (item.EventName == "Contract Expiration" || item.EventName == "Contract Renewals")
                        {
                            // Only content fields are copied from the template. Keys, timestamps
                            // and ETag are not, and AddContractAlert sets the partition and both
                            // timestamps.
                            ContractAlertsEntity objCA = new ContractAlertsEntity();
                            // The copy is linked to its contract only through this property, which
                            // the ContractID filter above matches.
                            objCA.ContractID = contractID;
                            // Each copy gets a fresh RowKey. The copy is linked to its contract
                            // through the ContractID property, not through the key.
                            objCA.RowKey = objTableStorage.GenerateRowKey();
                            // The copy starts with the template's grouping, wording, recipients,
                            // channels, frequency and reminders. Later changes through
                            // UpdateContractAlert alter only this contract's row, not the
                            // template.
                            objCA.AlertGroup = item.AlertGroup;
                            objCA.EventName = item.EventName;
                            objCA.Priority = item.Priority;
                            objCA.AlertTitle = item.AlertTitle;
                            objCA.AlertText = item.AlertText;
                            objCA.SendTo = item.SendTo;
                            objCA.SendAsNotification = item.SendAsNotification;
                            objCA.SendAsEmail = item.SendAsEmail;
                            objCA.AlertFrequency = item.AlertFrequency;
                            objCA.ReminderTitle = item.ReminderTitle;
                            objCA.ReminderText = item.ReminderText;
                            // The three reminder slots are copied as they are, with no check on
                            // their values.
                            objCA.Reminder1 = item.Reminder1;
                            objCA.Reminder2 = item.Reminder2;
                            objCA.Reminder3 = item.Reminder3;
                            // Active is copied as well, so an inactive template gives an inactive
                            // contract copy.
                            objCA.Active = item.Active;
                            // Copied rows have empty CreatedBy and ModifiedBy because no user
                            // performed the copy.
                            objCA.CreatedBy = "";
                            objCA.ModifiedBy = "";
                            // The insert happens during a read call. AddContractAlert logs its own
                            // failures and does not throw, so the loop continues with the other
                            // template.
                            AddContractAlert(accountID, objCA);
                            contractAlerts.ToList().Add(objCA);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // Both the contract ID and the event filter are logged, and the event filter may
                // be null or empty.
                objErrorLog.LogError(ex, "NotificationsManager : GetContractAlerts", accountID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), contractID, eventName);
            }
            // Because the result is deferred, rows inserted above appear when the caller
            // enumerates it. It is null if the query setup threw.
            return contractAlerts;
        }

        /// <summary>
        /// Point lookup of one contract alert by account and row key. Returns null when the row is
        /// absent or the query fails.
        /// </summary>
        public ContractAlertsEntity GetContractAlertDetail(string accountID, string entityID)
        {
            // Null both when no row matches and when the query fails.
            ContractAlertsEntity alert = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("ContractAlerts");
                tblNotification.CreateIfNotExists();
                // Point query on the account partition and the alert's RowKey. The ContractID
                // property is not checked, so any contract's alert in the account can be read by
                // ID.
                TableQuery<ContractAlertsEntity> query = new TableQuery<ContractAlertsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));
                var UsersEntity = tblNotification.ExecuteQuery(query);
                // Counting runs the query once, and taking the first row runs it again.
                if (UsersEntity.Count() > 0) alert = UsersEntity.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The requested ID is logged with the account so the failed point lookup can be
                // matched to its row.
                objErrorLog.LogError(ex, "NotificationsManager : GetContractAlertDetail", accountID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), entityID);
            }
            // UpdateContractAlert and UpdateContractAlertVisibility use this value as the stored
            // row.
            return alert;
        }

        /// <summary>
        /// Inserts a per-contract alert into the account partition. A caller-set RowKey is kept;
        /// otherwise a new one is generated. Both timestamps are set to the current UTC time.
        /// </summary>
        public void AddContractAlert(string accountID, ContractAlertsEntity contractAlert)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The account argument always overrides the entity's partition, so per-contract
                // alerts cannot be written outside the caller's account.
                contractAlert.PartitionKey = accountID;
                // An existing RowKey is kept, and null or empty gets a new key. GetContractAlerts
                // always sets one before calling.
                if (string.IsNullOrEmpty(contractAlert.RowKey))
                {
                    contractAlert.RowKey = objTableStorage.GenerateRowKey();
                }
                // Created and Modified are set here even when the entity already had values.
                contractAlert.Created = DateTime.UtcNow;
                contractAlert.Modified = DateTime.UtcNow;
                // Rows written here are what GetContractAlerts and GetContractAlertDetail read
                // back.
                objTableStorage.InsertItem("ContractAlerts", contractAlert, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer SerializerObj = new XmlSerializer(contractAlert.GetType());
                SerializerObj.Serialize(writer, contractAlert);
                objErrorLog.LogError(ex, "NotificationsManager : AddContractAlert", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), writer.ToString());
            }
        }

        /// <summary>
        /// Import path that writes the entity exactly as given, with keys and timestamps untouched.
        /// The caller must supply PartitionKey and RowKey.
        /// </summary>
        public void ImportContractAlert(string accountID, ContractAlertsEntity contractAlert)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }                
                // Nothing is stamped, so Created and Modified keep the import source's values.
                // ImportAddAlert, by contrast, resets both.
                objTableStorage.InsertItem("ContractAlerts", contractAlert, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer SerializerObj = new XmlSerializer(contractAlert.GetType());
                SerializerObj.Serialize(writer, contractAlert);
                // The whole entity, keys included, is serialised into the log, since the import
                // supplied them.
                objErrorLog.LogError(ex, "NotificationsManager : ImportContractAlert", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), writer.ToString());
            }
        }

        /// <summary>
        /// Updates a contract alert's content. Active, ETag, Created and CreatedBy are taken from
        /// the stored row, so this method never changes visibility; use
        /// UpdateContractAlertVisibility for that.
        /// </summary>
        public void UpdateContractAlert(string accountID, string alertID, ContractAlertsEntity alert)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The new object is replaced immediately by the stored row.
                ContractAlertsEntity alertRecord = new ContractAlertsEntity();
                // The stored row supplies the fields that an update must not change.
                alertRecord = GetContractAlertDetail(accountID, alertID);

                // The keys come from the arguments and override whatever keys the caller's entity
                // holds.
                alert.PartitionKey = accountID;
                alert.RowKey = alertID;
                alert.Active = alertRecord.Active;
                alert.ETag = alertRecord.ETag;
                alert.Created = alertRecord.Created;
                alert.CreatedBy = alertRecord.CreatedBy;
                // Fields the caller left unset are still sent with whatever values the entity
                // holds.
                objTableStorage.Merge("ContractAlerts", alert, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer SerializerObj = new XmlSerializer(alert.GetType());
                SerializerObj.Serialize(writer, alert);
                // The alert ID and the attempted entity are both logged.
                objErrorLog.LogError(ex, "NotificationsManager : UpdateContractAlert", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), alertID, writer.ToString());
            }
        }

        /// <summary>
        /// Changes only Active, Modified and ModifiedBy on the stored contract alert.
        /// </summary>
        public void UpdateContractAlertVisibility(string accountID, string alertID, bool active, string modifiedBy)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                ContractAlertsEntity alertRecord = new ContractAlertsEntity();
                // Reading the stored row first means every other column is written back unchanged.
                alertRecord = GetContractAlertDetail(accountID, alertID);
                // This is the only method that changes a contract alert's Active flag, because
                // UpdateContractAlert takes Active from the stored row.
                alertRecord.Active = active;
                alertRecord.Modified = DateTime.UtcNow;
                alertRecord.ModifiedBy = modifiedBy;
                // The merge carries the ETag read with the row.
                objTableStorage.Merge("ContractAlerts", alertRecord, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The flag is logged as "True" or "False" together with the acting user.
                objErrorLog.LogError(ex, "NotificationsManager : UpdateContractAlertVisibility", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), alertID, active.ToString(), modifiedBy);
            }
        }
        #endregion

        #region Notifications
        /// <summary>
        /// Returns the notifications of one contract, collapsed to one entry per SeriesID. Returns
        /// null when contractID is empty, because grouping only happens when a contract is given.
        /// </summary>
        public IEnumerable<Notifications> GetNotifications(string tenantID, string contractID)
        {
            // Holds the raw rows before grouping.
            IEnumerable<NotificationsEntity> lstNotifications = null;
            // Stays null unless a contract ID is given and the query setup succeeds.
            IEnumerable<Notifications> groupedNotifications = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // The tenant ID is the partition key. CreateNotification writes the same key from
                // its accountID argument.
                string filterConditions = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                if (!string.IsNullOrEmpty(contractID))
                {
                    // ContractID is an ordinary property, so this clause filters the tenant
                    // partition on the server.
                    filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID));
                }
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(filterConditions);
                // Newest first by the storage Timestamp, so FirstOrDefault() in each group below
                // takes its values from the most recently written row of the series.
                lstNotifications = tblNotification.ExecuteQuery(query).OrderByDescending(a => a.Timestamp);
                if (lstNotifications != null)
                {
                    if (!string.IsNullOrEmpty(contractID))
                    {
                        // One notification series is stored as one row per recipient. The group
                        // merges them, for example rows for users a and b in series S become one
                        // entry with UserID "a; b". Duplicate user IDs are kept here.
                        IEnumerable<Notifications> records = lstNotifications.GroupBy(result => result.SeriesID).Select(groupingData => new Notifications()
                        {
                            SeriesID = groupingData.Key,
                            NotificationTitle = groupingData.FirstOrDefault().NotificationTitle,
                            Category = groupingData.FirstOrDefault().Category,
                            UserID = ConvertStringArrayToString(groupingData.Select(d => d.UserID).ToArray()),
                            ContractID = groupingData.FirstOrDefault().ContractID,
                            NotificationDate = groupingData.FirstOrDefault().NotificationDate,
                            Priority = groupingData.FirstOrDefault().Priority,
                            NotificationDescription = groupingData.FirstOrDefault().NotificationDescription
                        });
                        // The grouped sequence is deferred. The storage query, the sort and the
                        // grouping all run each time the caller enumerates it, outside this try
                        // block.
                        groupedNotifications = records;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The tenant and the contract ID are logged, and the contract ID may be empty.
                objErrorLog.LogError(ex, "NotificationsManager : GetNotifications", tenantID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), contractID);
            }
            // Each entry represents a whole series, not a single stored row.
            return groupedNotifications;
        }

        /// <summary>
        /// Same grouping as GetNotifications, but rows are ordered by NotificationDate and
        /// duplicate user IDs are removed. For example "a", "a", "b" becomes "a; b". Returns null
        /// when contractID is empty.
        /// </summary>
        public IEnumerable<Notifications> GetContractNotifications(string tenantID, string contractID)
        {
            IEnumerable<NotificationsEntity> lstNotifications = null;
            IEnumerable<Notifications> groupedNotifications = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // Same tenant partition as GetNotifications.
                string filterConditions = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                if (!string.IsNullOrEmpty(contractID))
                {
                    filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID));
                }
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(filterConditions);
                // Sorting by NotificationDate means each group's first row is the one with the
                // latest notification date, and that row supplies the title, category, priority
                // and description.
                lstNotifications = tblNotification.ExecuteQuery(query).OrderByDescending(a => a.NotificationDate);
                if (lstNotifications != null)
                {
                    if (!string.IsNullOrEmpty(contractID))
                    {
                        // Distinct compares user IDs exactly, so "a" and "A" stay separate. The
                        // order is the first-seen order in the date-sorted rows.
                        IEnumerable<Notifications> records = lstNotifications.GroupBy(result => result.SeriesID).Select(groupingData => new Notifications()
                        {
                            SeriesID = groupingData.Key,
                            NotificationTitle = groupingData.FirstOrDefault().NotificationTitle,
                            Category = groupingData.FirstOrDefault().Category,
                            UserID = string.Join("; ", groupingData.Select(d => d.UserID).Distinct().ToArray()),
                            ContractID = groupingData.FirstOrDefault().ContractID,
                            NotificationDate = groupingData.FirstOrDefault().NotificationDate,
                            Priority = groupingData.FirstOrDefault().Priority,
                            NotificationDescription = groupingData.FirstOrDefault().NotificationDescription
                        });
                        // Deferred like GetNotifications. Nothing is read until the caller
                        // enumerates the result.
                        groupedNotifications = records;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "NotificationsManager : GetContractNotifications", tenantID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), contractID);
            }
            // Null when contractID is empty, even if the query was built.
            return groupedNotifications;
        }

        /// <summary>
        /// Joins values with "; " and cuts off the trailing separator. For example ["a","b"]
        /// becomes "a; b". An empty array makes Remove(-2) throw ArgumentOutOfRangeException. Group
        /// results are never empty, so the callers here always pass at least one item.
        /// </summary>
        private static string ConvertStringArrayToString(string[] array)
        {
            // Builds the text by repeated concatenation. Each item is followed by the separator,
            // so the final two characters are always "; ".
            string output = string.Empty;
            foreach (string item in array)
            {
                // A null item adds only the separator: [null, "b"] builds "; b; " and returns ";
                // b".
                output = output + item + "; ";
            }
            // Example with three items: ["x","y","z"] builds "x; y; z; ", which is 9 characters.
            // Remove(7) cuts the last two, leaving "x; y; z".
            output = output.Remove(output.Length - 2);
            return output;
        }

        /// <summary>
        /// Accepts only identifier-style names: a letter or underscore followed by letters, digits
        /// or underscores. Field names from request input are checked with this before they are
        /// placed into a table filter, because GenerateFilterCondition escapes the value but not
        /// the property name.
        /// </summary>
        private static bool IsValidPropertyName(string name)
        {
            // Examples: "Category" and "_x1" pass, while "Notification Type", "1st" and "a-b"
            // fail. GetFilteredNotifications and GetAdvanceViewNotification skip any field name
            // that fails.
            return !string.IsNullOrEmpty(name) && System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");
        }

        /// <summary>
        /// Flat page of notification rows, newest NotificationDate first, with no grouping.
        /// startIndex is 1-based.
        /// </summary>
        public IEnumerable<NotificationsEntity> GetNotifications(string tenantID, string contractID, int pageSize, int startIndex)
        {
            // Null only if the query setup throws. Otherwise a deferred page.
            IEnumerable<NotificationsEntity> lstNotifications = null;
            // startIndex 3 with pageSize 10 skips 20 rows and returns rows 21–30. startIndex 0
            // gives a negative skip, which LINQ treats as 0.
            int skipRows = (startIndex - 1) * pageSize;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // The tenant partition is always the first clause, so paging never crosses
                // tenants.
                string filterConditions = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                if (!string.IsNullOrEmpty(contractID))
                {
                    // With an empty contractID the page covers every contract of the tenant.
                    filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID));
                }
                // Every matching row is fetched before the page is cut, so the cost grows with the
                // whole partition, not with pageSize.
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(filterConditions);
                // The whole filtered partition is read and sorted in memory before Skip and Take
                // are applied. Table storage cannot order by NotificationDate, so paging cannot
                // happen on the server.
                lstNotifications = tblNotification.ExecuteQuery(query).OrderByDescending(a => a.NotificationDate).Skip(skipRows).Take(pageSize);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // Both paging values are logged as text through Convert.ToString.
                objErrorLog.LogError(ex, "NotificationsManager : GetNotifications", tenantID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), contractID, Convert.ToString(pageSize), Convert.ToString(startIndex));
            }
            // A pageSize of 0 makes Take return no rows. The nullable-paging methods below treat
            // zero as "no paging" instead.
            return lstNotifications;
        }

        /// <summary>
        /// All recipient rows of one notification series within the tenant, in storage order.
        /// </summary>
        public IEnumerable<NotificationsEntity> GetNotificationsBySeries(string tenantID, string seriesID)
        {
            // Null only if the query setup throws.
            IEnumerable<NotificationsEntity> lstNotifications = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // SeriesID ties together the per-recipient rows of one notification. This returns
                // every such row in the tenant, whatever its contract.
                string filterConditions = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("SeriesID", QueryComparisons.Equal, seriesID));
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(filterConditions);
                // No sort is applied, so the rows come back in table order, which is RowKey order
                // within the partition.
                lstNotifications = tblNotification.ExecuteQuery(query);                
            }
            catch (Exception ex)
            {
                isPass = false;
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The series ID is logged with the tenant.
                objErrorLog.LogError(ex, "NotificationsManager : GetNotificationsBySeries", tenantID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), seriesID);
            }
            // Deferred: the storage request runs when the caller enumerates the result, outside
            // this try block.
            return lstNotifications;
        }

        /// <summary>
        /// Single notification by tenant and RowKey. Returns null when not found.
        /// </summary>
        public NotificationsEntity GetNotificationDetails(string tenantID, string notificationID)
        {
            // Null both when the ID is unknown and when the query fails.
            NotificationsEntity record = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // Point query on tenant partition and RowKey. Example: (PartitionKey eq 'T1') and
                // (RowKey eq 'N5').
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, notificationID)));
                var collNotification = tblNotification.ExecuteQuery(query);
                // Counting runs the query, and FirstOrDefault runs it a second time to fetch the
                // row.
                if (collNotification.Count() > 0) record = collNotification.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "NotificationsManager : GetNotificationDetails", tenantID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), notificationID);
            }
            // UpdateNotificaionStatus uses this row as the base of its merge.
            return record;
        }

        /// <summary>
        /// Notifications whose UserDismissed value equals the given text exactly, optionally for
        /// one contract, newest first. The whole list is returned unless both paging values are
        /// present and non-zero.
        /// </summary>
        public IEnumerable<NotificationsEntity> GetNotificationsByViewStatus(string tenantID, string contractID, string UserDismissed, int? pageSize, int? startIndex)
        {
            // Null only if the setup throws. An empty match gives an empty sequence.
            IEnumerable<NotificationsEntity> lstNotifications = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // UserDismissed is compared as text. CreateNotification stores "No", and
                // UpdateNotificaionStatus stores whatever value its caller passes.
                string filterConditions = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("UserDismissed", QueryComparisons.Equal, UserDismissed));
                if (!string.IsNullOrEmpty(contractID))
                {
                    // The contract clause is added only when a contract ID is given, so an empty
                    // ID lists the whole tenant.
                    filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID));
                }
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(filterConditions);
                // The full match set is sorted newest first in memory before any paging.
                lstNotifications = tblNotification.ExecuteQuery(query).OrderByDescending(a => a.NotificationDate);
                if (pageSize != null && startIndex != null)
                {
                    // Example: pageSize 10 with a null startIndex skips paging and returns every
                    // matching row. Size 0 or start 0 does the same.
                    if (pageSize != 0 && startIndex != 0)
                    {
                        // startIndex is 1-based: page 2 of size 25 skips 25 rows.
                        int skipRows = (Convert.ToInt32(startIndex) - 1) * Convert.ToInt32(pageSize);
                        // The sort after Take only reorders rows within the page. The page
                        // boundaries come from the sort above.
                        lstNotifications = lstNotifications.Skip(skipRows).Take(Convert.ToInt32(pageSize)).OrderByDescending(a => a.NotificationDate);
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The dismissal filter and the paging values are logged along with the tenant and
                // contract.
                objErrorLog.LogError(ex, "NotificationsManager : GetNotificationsByViewStatus", tenantID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), contractID, UserDismissed, Convert.ToString(pageSize), Convert.ToString(startIndex));
            }
            // Deferred: the query and paging run when the caller enumerates.
            return lstNotifications;
        }

        /// <summary>
        /// One user's notifications, optionally for one contract, newest first. Paging follows the
        /// same rule as GetNotificationsByViewStatus.
        /// </summary>
        public IEnumerable<NotificationsEntity> GetNotificationsByUser(string tenantID, string contractID, string userID, int? pageSize, int? startIndex)
        {
            // Null only if the setup throws.
            IEnumerable<NotificationsEntity> lstNotifications = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // Notification rows are one per recipient, so matching UserID returns only this
                // user's copies.
                string filterConditions = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID));
                if (!string.IsNullOrEmpty(contractID))
                {
                    filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID));
                }
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(filterConditions);
                // Sorted in memory, newest notification date first.
                lstNotifications = tblNotification.ExecuteQuery(query).OrderByDescending(a => a.NotificationDate);
                if (pageSize != null && startIndex != null)
                {
                    // Paging applies only when both values are present and non-zero, and otherwise
                    // the whole list is returned.
                    if (pageSize != 0 && startIndex != 0)
                    {
                        // Example: startIndex 2, pageSize 15 skips 15 rows and returns rows 16–30.
                        int skipRows = (Convert.ToInt32(startIndex) - 1) * Convert.ToInt32(pageSize);
                        // Re-sorting the page by the same key keeps the order it already had.
                        lstNotifications = lstNotifications.Skip(skipRows).Take(Convert.ToInt32(pageSize)).OrderByDescending(a => a.NotificationDate);
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The user ID and both paging values are logged.
                objErrorLog.LogError(ex, "NotificationsManager : GetNotificationsByUser", tenantID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), contractID, userID, Convert.ToString(pageSize), Convert.ToString(startIndex));
            }
            // Deferred, like the other query methods that do not call ToList.
            return lstNotifications;
        }

        /// <summary>
        /// One user's unviewed notifications from the last 10 days. All matching rows are loaded
        /// page by page, sorted by NotificationDate in memory, and paged only when both paging
        /// values are non-zero.
        /// </summary>
        public IEnumerable<NotificationsEntity> GetNotificationsUserUnViewed(string tenantID, string userID, int? pageSize, int? startIndex)
        {
            // Null only if an exception occurs before any branch assigns it.
            IEnumerable<NotificationsEntity> lstNotifications = null;
            // Collects the rows of all segments in memory before any sort.
            List<NotificationsEntity> unviewedNotifications = new List<NotificationsEntity>();
            // Null asks for the first segment, and each response returns the token for the next
            // one.
            TableContinuationToken token = null;
            try
            {
                // The cutoff is computed once, so the server filter and the in-memory re-filter
                // below use the same point in time.
                DateTime dtLess = DateTime.Now.AddDays(-10);
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // Tenant and user come first, and the viewed and date clauses are ANDed after
                // them.
                string filterConditions = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID));
                // UserViewed is stored as the text "No" or "Yes" (see CreateNotification), so it
                // is compared as a string.
                filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("UserViewed", QueryComparisons.Equal, "No"));
                // GenerateFilterConditionForDate builds a datetime comparison, so only rows whose
                // NotificationDate is stored as a DateTime can match.
                filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterConditionForDate("NotificationDate", QueryComparisons.GreaterThanOrEqual, dtLess));                
                do
                {
                    // Segments of up to 1000 rows are read until the continuation token is null.
                    // One ExecuteQuerySegmented call can stop early even when more rows match, so
                    // the loop is needed to read them all.
                    TableQuerySegment<NotificationsEntity> result = tblNotification.ExecuteQuerySegmented<NotificationsEntity>(new TableQuery<NotificationsEntity>().Where(filterConditions).Take(1000),token);
                    // Each segment's rows are appended in the order the server returns them.
                    unviewedNotifications.AddRange(result.Results.ToList());
                    // A null token ends the loop after the last segment.
                    token = result.ContinuationToken;
                } 
                while (token != null);
                if (pageSize != null && startIndex != null)
                {
                    // Zero in either paging value turns paging off and leads to the full list
                    // below.
                    if (pageSize != 0 && startIndex != 0)
                    {
                        int skipRows = (Convert.ToInt32(startIndex) - 1) * Convert.ToInt32(pageSize);
                        // The paged branch relies on the server-side date filter alone and returns
                        // a deferred sequence over the in-memory list.
                        lstNotifications = unviewedNotifications.OrderByDescending(a => a.NotificationDate).Skip(skipRows).Take(Convert.ToInt32(pageSize));
                    }
                    else
                    {
                        // With paging switched off (zero values), the date filter is applied again
                        // in memory and the list is materialised, so the caller gets a complete,
                        // stable list.
                        lstNotifications = unviewedNotifications.Where(u => u.NotificationDate >= dtLess).OrderByDescending(a => a.NotificationDate).ToList();
                    }
                }
                else
                {
                    // Reached when either paging value is null, and gives the same complete list
                    // as paging switched off.
                    lstNotifications = unviewedNotifications.Where(u => u.NotificationDate >= dtLess).OrderByDescending(a => a.NotificationDate).ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The user ID and paging values are logged, and the cutoff date is not.
                objErrorLog.LogError(ex, "NotificationsManager : GetNotificationsUserUnViewed", tenantID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), userID, Convert.ToString(pageSize), Convert.ToString(startIndex));
            }
            // Null only when an exception was caught.
            return lstNotifications;
        }

        /// <summary>
        /// Notifications of an account, optionally for one user, narrowed by a structured filter
        /// string, a free-text keyword and an optional sort.
        /// </summary>
        public IEnumerable<NotificationsEntity> GetFilteredNotifications(string accountID, string userID, string searchKeyword, string customQuery, string sortBy, string orderBy)
        {
            // Null only if the setup or the dynamic sort throws. The keyword and sort steps reuse
            // this variable.
            IEnumerable<NotificationsEntity> lstNotifications = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // Every filter below is ANDed after this account partition clause.
                string mainFilterConditions = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(userID))
                {
                    // Without a userID the query covers every user's notification rows in the
                    // account.
                    mainFilterConditions = TableQuery.CombineFilters(mainFilterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID));
                }

                // Holds the OR group of the field being processed, while filterConditions holds
                // the AND of the finished groups.
                string tempFilterConditions = string.Empty;
                string filterConditions = string.Empty;
                List<string> myList = new List<string>();
                // customQuery format is "Field:v1,v2;Other:v3". Values of one field are ORed
                // together and fields are ANDed together. That example becomes (Field eq v1 or
                // Field eq v2) and (Other eq v3). Fields with invalid names are skipped entirely.
                if (!string.IsNullOrEmpty(customQuery))
                {
                    // Example: "Category:Alert,Reminder;Priority:High" splits into the groups
                    // "Category:Alert,Reminder" and "Priority:High".
                    foreach (string groups in customQuery.Split(';'))
                    {
                        // The field name is the text before the first ':'.
                        string filterName = groups.Split(':').First();
                        // A group whose name fails the check, such as "Bad Name:x", is dropped,
                        // and the other groups still apply.
                        if (!IsValidPropertyName(filterName)) continue;
                        // If a group has no ':', First() and Last() both return the whole text, so
                        // it is treated as a field name compared against itself. The name check
                        // above usually rejects such groups.
                        foreach (string item in groups.Split(':').Last().Split(','))
                        {
                            // Empty values, for example from a trailing comma in "Field:a,", are
                            // skipped rather than matched as empty strings.
                            if (!string.IsNullOrEmpty(item))
                            {
                                if (string.IsNullOrEmpty(tempFilterConditions))
                                {
                                    // The first value of a group starts it, for example Category
                                    // eq 'Alert'.
                                    tempFilterConditions = TableQuery.GenerateFilterCondition(filterName, QueryComparisons.Equal, item);
                                }
                                else
                                {
                                    // Later values are ORed: (Category eq 'Alert') or (Category eq
                                    // 'Reminder'). Values go through GenerateFilterCondition,
                                    // which quotes them.
                                    tempFilterConditions = TableQuery.CombineFilters(tempFilterConditions, TableOperators.Or, TableQuery.GenerateFilterCondition(filterName, QueryComparisons.Equal, item));
                                }
                            }
                        }
                        // An empty first group leaves filterConditions empty, so the next
                        // non-empty group becomes the first clause.
                        if (string.IsNullOrEmpty(filterConditions))
                        {
                            filterConditions = tempFilterConditions;
                        }
                        else if (!string.IsNullOrEmpty(tempFilterConditions))
                        {
                            // Finished groups are ANDed: ((Category eq 'Alert') or (Category eq
                            // 'Reminder')) and (Priority eq 'High').
                            filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, tempFilterConditions);
                        }
                        // Reset so that the next field's OR group starts fresh and does not reuse
                        // this field's conditions.
                        tempFilterConditions = string.Empty;
                    }

                    // The partition and user filter is always ANDed in front of the combined field
                    // filters, so a custom query cannot leave the account.
                    filterConditions = string.IsNullOrEmpty(filterConditions) ? mainFilterConditions : TableQuery.CombineFilters(mainFilterConditions, TableOperators.And, filterConditions);
                }
                else
                {
                    // With no custom query only the account and user filter applies.
                    filterConditions = mainFilterConditions;
                }
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(filterConditions);
                // The server applies the combined filter, and the NotificationDate sort runs in
                // memory after the rows arrive.
                lstNotifications = tblNotification.ExecuteQuery(query).OrderByDescending(a => a.NotificationDate);
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // Keyword search runs in memory and is case-insensitive. It matches
                    // ContractID, title, description or UserDismissed. A null in any of those
                    // fields on a row is treated as empty text.
                    lstNotifications = lstNotifications.Where(u => ((u.ContractID ?? "").ToLower().Contains(searchKeyword.ToLower()) || (u.NotificationTitle ?? "").ToLower().Contains(searchKeyword.ToLower()) || (u.NotificationDescription ?? "").ToLower().Contains(searchKeyword.ToLower())) || (u.UserDismissed ?? "").ToLower().Contains(searchKeyword.ToLower()));
                }
                if (!string.IsNullOrEmpty(sortBy))
                {
                    // The sort direction defaults to ascending. Example input: sortBy
                    // "NotificationDate", orderBy "desc" becomes the ordering text
                    // "NotificationDate DESC".
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        // Ascending is used whenever orderBy is null or empty.
                        orderBy = "ASC";
                    }
                    // Sorting by a property name given as text uses the string overload of
                    // OrderBy, which the imported namespaces provide. ToList() runs the storage
                    // query before the dynamic sort is applied.
                    lstNotifications = lstNotifications.ToList().OrderBy(sortBy + " " + orderBy.ToUpper());
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // Every input, including the raw custom query and the sort text, is logged for
                // reproduction.
                objErrorLog.LogError(ex, "NotificationsManager : GetFilteredNotifications", accountID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), userID, searchKeyword, customQuery, sortBy, orderBy);
            }
            // The sequence stays deferred unless a sort was applied, because only the sort branch
            // materialises the rows.
            return lstNotifications;
        }


        /// <summary>
        /// Evaluates a saved-view filter XML against the account's notifications. The user filter
        /// uses userName, not userID. All matching rows are returned unsorted.
        /// </summary>
        public IEnumerable<NotificationsEntity> GetAdvanceViewNotification(string accountID, string businessAreaPath, string userID, string userName, string filterXml, string viewname)
        {
            // Starts as an empty list, so a failure returns empty rather than null, unlike most
            // readers in this class.
            List<NotificationsEntity> Record = new List<NotificationsEntity>();
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // All clauses from the view are ANDed onto this filter, so a view can only narrow
                // the partition and never widen it.
                string queueFilterForPartition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(userName))
                {
                    // The UserID column is compared with the supplied name text.
                    queueFilterForPartition = TableQuery.CombineFilters(queueFilterForPartition, TableOperators.And, TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userName));
                }

                if (!string.IsNullOrEmpty(filterXml))
                {
                    // The filter XML comes in as an argument, so it is parsed fresh on each call.
                    XmlDocument doc = new XmlDocument();
                    // Setting XmlResolver to null stops the parser from fetching external entities
                    // or DTDs referenced in the supplied XML.
                    doc.XmlResolver = null;
                    // Malformed XML throws here, and the method then returns the empty list.
                    doc.LoadXml(filterXml);
                    // The XPath //filter finds filter elements at any depth in the document.
                    XmlNodeList curFilters = doc.SelectNodes("//filter");

                    foreach (XmlNode filterRecord in curFilters)
                    {
                        // Each <filter> element is read by child position: 0 is the active flag
                        // ("Yes"), 1 is the type ("default"), 2 is the field name, 4 is the object
                        // name, 5 is the value and 6 is the condition. If a child is missing,
                        // Item() returns null and the InnerText call throws, so the whole view
                        // fails and an empty list is returned.
                        if (filterRecord.ChildNodes.Item(0).InnerText == "Yes")
                        {
                            // Only filters of type "default" are applied, and others are passed
                            // over.
                            if (filterRecord.ChildNodes.Item(1).InnerText == "default")
                            {
                                // Read by position, so a filter whose children are in a different
                                // order uses the wrong values.
                                string fieldName = filterRecord.ChildNodes.Item(2).InnerText;
                                string condition = filterRecord.ChildNodes.Item(6).InnerText;
                                string objectname = filterRecord.ChildNodes.Item(4).InnerText;
                                string value = filterRecord.ChildNodes.Item(5).InnerText;

                                // "Notification Type" is a display label that maps to the Category
                                // column. It is handled separately because its name contains
                                // spaces and would fail the identifier check.
                                if (fieldName != "Notification Type")
                                {
                                    if (!IsValidPropertyName(fieldName)) continue;
                                    // Only "eq" and "ne" are supported. Any other condition is
                                    // silently ignored, which leaves that filter out.
                                    switch (condition)
                                    {
                                        case "eq":
                                            // Example: field "Priority", condition "eq" and value
                                            // "High" add and (Priority eq 'High') to the filter.
                                            queueFilterForPartition = TableQuery.CombineFilters(queueFilterForPartition, TableOperators.And, TableQuery.GenerateFilterCondition(fieldName, QueryComparisons.Equal, value));
                                            break;
                                        case "ne":
                                            // Example: field "Priority" with "ne" and "Low" adds
                                            // and (Priority ne 'Low').
                                            queueFilterForPartition = TableQuery.CombineFilters(queueFilterForPartition, TableOperators.And, TableQuery.GenerateFilterCondition(fieldName, QueryComparisons.NotEqual, value));
                                            break;
                                    }
                                }
                                else
                                {//Group name condition
                                    switch (condition)
                                    {
                                        case "eq":
                                            // Example: "Notification Type" with value "Reminder"
                                            // becomes and (Category eq 'Reminder').
                                            queueFilterForPartition = TableQuery.CombineFilters(queueFilterForPartition, TableOperators.And, TableQuery.GenerateFilterCondition("Category", QueryComparisons.Equal, value));
                                            break;
                                        case "ne":
                                            // The "ne" form excludes one category, as in (Category
                                            // ne 'Reminder').
                                            queueFilterForPartition = TableQuery.CombineFilters(queueFilterForPartition, TableOperators.And, TableQuery.GenerateFilterCondition("Category", QueryComparisons.NotEqual, value));
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Reads every segment until the continuation token is null, so large accounts are
                // not cut off at the first page of results.
                TableContinuationToken token = null;
                do
                {
                    // No Take is set, so each segment holds as many rows as the service returns
                    // per response, at most 1000.
                    TableQuerySegment<NotificationsEntity> result = tblNotification.ExecuteQuerySegmented<NotificationsEntity>(new TableQuery<NotificationsEntity>().Where(queueFilterForPartition), token);
                    // Rows are appended in storage order, and nothing sorts them afterwards.
                    Record.AddRange(result.Results.ToList());//Add to whole list
                    // The loop ends when the server stops returning a continuation token.
                    token = result.ContinuationToken;
                }
                while (token != null);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // This entry is logged under the Contract module, with userID rather than
                // userName. The view name is not logged.
                objErrorLog.LogError(ex, "NotificationManager : GetAdvanceViewNotification", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Service.ToString(), businessAreaPath, userID, "", filterXml);
            }
            // An empty list when no rows matched or when any step failed.
            return Record;
        }

        /// <summary>
        /// One user's notifications grouped by SeriesID, narrowed by dismissal state, contract and
        /// priority, newest first. A priority of "all" in any letter case, or an empty one, means
        /// no priority filter.
        /// </summary>
        public IEnumerable<Notifications> GetNotificationsByUserViewStatus(string tenantID, string contractID, string userID, string UserDismissed, string priority, int? pageSize, int? startIndex)
        {
            // Holds the raw rows before grouping.
            IEnumerable<NotificationsEntity> lstNotifications = null;
            // Null only if the setup throws.
            IEnumerable<Notifications> groupedNotifications = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // Rows are limited to this user, so the grouping below works within one person's
                // copies.
                string filterConditions = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID));
                if (!string.IsNullOrEmpty(UserDismissed))
                {
                    // Dismissal state is compared as exact text, and an empty value keeps every
                    // state.
                    filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("UserDismissed", QueryComparisons.Equal, UserDismissed));
                }
                if (!string.IsNullOrEmpty(contractID))
                {
                    // The contract clause is added only for a non-empty ID.
                    filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID));
                }
                if (!string.IsNullOrEmpty(priority))
                {
                    // ToLower makes "ALL", "All" and "all" equivalent. Any other text, such as
                    // "High", must match the stored Priority exactly.
                    if (priority.ToLower() != "all")
                    {
                        filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("Priority", QueryComparisons.Equal, priority));
                    }
                }
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(filterConditions);
                // The full match set is sorted newest first in memory, and that order sets the
                // order of the groups.
                lstNotifications = tblNotification.ExecuteQuery(query).OrderByDescending(a => a.NotificationDate);                
                if (lstNotifications != null)
                {
                    // Because the rows are already filtered to one user, each group usually holds
                    // that user's own rows for the series. UserID repeats the ID once per row.
                    IEnumerable<Notifications> records = lstNotifications.GroupBy(result => result.SeriesID).Select(groupingData => new Notifications()
                    {
                        SeriesID = groupingData.Key,
                        NotificationTitle = groupingData.FirstOrDefault().NotificationTitle,
                        Category = groupingData.FirstOrDefault().Category,
                        UserID = ConvertStringArrayToString(groupingData.Select(d => d.UserID).ToArray()),
                        ContractID = groupingData.FirstOrDefault().ContractID,
                        NotificationDate = groupingData.FirstOrDefault().NotificationDate,
                        Priority = groupingData.FirstOrDefault().Priority,
                        NotificationDescription = groupingData.FirstOrDefault().NotificationDescription
                    });
                    // The groups follow the order in which each series first appears in the sorted
                    // rows.
                    groupedNotifications = records;

                    // Paging counts grouped series, not raw rows.
                    if (pageSize != null && startIndex != null)
                    {
                        if (pageSize != 0 && startIndex != 0)
                        {
                            int skipRows = (Convert.ToInt32(startIndex) - 1) * Convert.ToInt32(pageSize);
                            // Example: startIndex 2 with pageSize 5 skips five series and takes
                            // the next five. The last sort only reorders those five.
                            groupedNotifications = groupedNotifications.Skip(skipRows).Take(Convert.ToInt32(pageSize)).OrderByDescending(a => a.NotificationDate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The filters and paging values are all logged.
                objErrorLog.LogError(ex, "NotificationsManager : GetNotificationsByUserViewStatus", tenantID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), contractID, userID, UserDismissed, priority, Convert.ToString(pageSize), Convert.ToString(startIndex));
            }
            // Deferred: the query and grouping run when the caller enumerates.
            return groupedNotifications;
        }

        /// <summary>
        /// Flat, ungrouped variant with the same filters. Unviewed rows come first and then newest
        /// first. Results are capped at 500 rows before paging.
        /// </summary>
        public IEnumerable<NotificationsEntity> GetNotificationsByUsersStatus(string tenantID, string contractID, string userID, string UserDismissed, string priority, int? pageSize, int? startIndex)
        {
            // Null only if the setup throws.
            IEnumerable<NotificationsEntity> lstNotifications = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // Tenant and user clauses always apply, and dismissal, contract and priority are
                // optional.
                string filterConditions = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID));
                if (!string.IsNullOrEmpty(UserDismissed))
                {
                    filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("UserDismissed", QueryComparisons.Equal, UserDismissed));
                }
                if (!string.IsNullOrEmpty(contractID))
                {
                    filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID));
                }
                if (!string.IsNullOrEmpty(priority))
                {
                    // "all" in any letter case disables the priority clause, the same as an empty
                    // value.
                    if (priority.ToLower() != "all")
                    {
                        filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("Priority", QueryComparisons.Equal, priority));
                    }
                }
                // The server returns every matching row. Sorting, capping and paging all happen in
                // memory.
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(filterConditions);

                // UserViewed holds "No" or "Yes", and an ordinal string sort puts "No" first, so
                // unviewed items lead the list.
                lstNotifications = tblNotification.ExecuteQuery(query).OrderBy(a => a.UserViewed).ThenByDescending(a => a.NotificationDate);
                if (lstNotifications != null)
                {
                    // The cap is applied before paging, so page requests beyond row 500 return
                    // nothing.
                    lstNotifications = lstNotifications.Take(500);
                    if (pageSize != null && startIndex != null)
                    {
                        if (pageSize != 0 && startIndex != 0)
                        {
                            // Example: startIndex 3 with pageSize 20 skips 40 rows and returns
                            // rows 41–60 of the capped list.
                            int startindex = (Convert.ToInt32(startIndex) - 1) * Convert.ToInt32(pageSize);
                            // The page is sorted again by the same keys, so unviewed rows still
                            // lead within it.
                            lstNotifications = lstNotifications.Skip(startindex).Take(Convert.ToInt32(pageSize)).OrderBy(a => a.UserViewed).ThenByDescending(a => a.NotificationDate);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Marks this instance as having seen a failure.
                isPass = false;
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // This catch uses the short LogError form, with a fixed "Notifications" argument
                // and none of the filter or paging values.
                objErrorLog.LogError(ex, "NotificationManager : GetNotificationsByUserViewStatus", tenantID, "Notifications");                
            }
            // Null only when the setup failed, and otherwise a deferred sequence.
            return lstNotifications;
        }

        /// <summary>
        /// Tenant-wide notifications grouped by series and filtered by priority ("all" or empty
        /// means no filter), newest first. The UserID of each entry lists every recipient of the
        /// series.
        /// </summary>
        public IEnumerable<Notifications> GetNotificationsByPriority(string tenantID, string priority, int? pageSize, int? startIndex)
        {
            // Holds the raw rows before grouping.
            IEnumerable<NotificationsEntity> lstNotifications = null;
            // Null only if the setup throws.
            IEnumerable<Notifications> groupedNotifications = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblNotification = objTableStorage.GetTableReference("Notifications");
                tblNotification.CreateIfNotExists();
                // There is no user filter, so every recipient row of the tenant takes part.
                string filterConditions = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                if (!string.IsNullOrEmpty(priority))
                {
                    if (priority.ToLower() != "all")
                    {
                        filterConditions = TableQuery.CombineFilters(filterConditions, TableOperators.And, TableQuery.GenerateFilterCondition("Priority", QueryComparisons.Equal, priority));
                    }
                }
                TableQuery<NotificationsEntity> query = new TableQuery<NotificationsEntity>().Where(filterConditions);
                // Newest first in memory. This sets both the group order and which row supplies
                // each group's fields.
                lstNotifications = tblNotification.ExecuteQuery(query).OrderByDescending(a => a.NotificationDate);
                if (lstNotifications != null)
                {
                    // Example: series S sent to users a, b and c gives one entry whose UserID is
                    // "a; b; c", in the sorted row order.
                    IEnumerable<Notifications> records = lstNotifications.GroupBy(result => result.SeriesID).Select(groupingData => new Notifications()
                    {
                        SeriesID = groupingData.Key,
                        NotificationTitle = groupingData.FirstOrDefault().NotificationTitle,
                        Category = groupingData.FirstOrDefault().Category,
                        UserID = ConvertStringArrayToString(groupingData.Select(d => d.UserID).ToArray()),
                        ContractID = groupingData.FirstOrDefault().ContractID,
                        NotificationDate = groupingData.FirstOrDefault().NotificationDate,
                        Priority = groupingData.FirstOrDefault().Priority,
                        NotificationDescription = groupingData.FirstOrDefault().NotificationDescription
                    });
                    groupedNotifications = records;

                    if (pageSize != null && startIndex != null)
                    {
                        if (pageSize != 0 && startIndex != 0)
                        {
                            int skipRows = (Convert.ToInt32(startIndex) - 1) * Convert.ToInt32(pageSize);
                            // Example: startIndex 1 with pageSize 10 returns the first ten series,
                            // and the final sort reorders only within them.
                            groupedNotifications = groupedNotifications.Skip(skipRows).Take(Convert.ToInt32(pageSize)).OrderByDescending(a => a.NotificationDate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The priority text and paging values are logged with the tenant.
                objErrorLog.LogError(ex, "NotificationsManager : GetNotificationsByPriority", tenantID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), priority, Convert.ToString(pageSize), Convert.ToString(startIndex));
            }
            // Deferred, so the tenant's rows are read again each time the caller enumerates.
            return groupedNotifications;
        }

        /// <summary>
        /// Stamps a new notification with a fresh RowKey, UTC date and "No" for both UserDismissed
        /// and UserViewed before inserting it. Any PartitionKey or RowKey the caller set is
        /// overwritten.
        /// </summary>
        public bool CreateNotification(string accountID, NotificationsEntity notificationRecord)
        {
            // Assigned on both paths before the return, true on success and false after logging.
            bool Result;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The account argument becomes the partition that every notification reader
                // filters on as the tenant ID.
                notificationRecord.PartitionKey = accountID;
                // A new RowKey on every call means calling twice inserts two rows instead of
                // updating one.
                notificationRecord.RowKey = objTableStorage.GenerateRowKey();
                // Both status fields start as the text "No". The unviewed query and the
                // viewed-last ordering depend on this exact value.
                notificationRecord.UserDismissed = "No";
                notificationRecord.UserViewed = "No";
                // Any NotificationDate the caller set is replaced with the UTC creation time. The
                // readers sort and page on this value.
                notificationRecord.NotificationDate = DateTime.UtcNow;
                // A failed insert throws into the catch and returns false.
                objTableStorage.InsertItem("Notifications", notificationRecord, true);
                Result = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer SerializerObj = new XmlSerializer(notificationRecord.GetType());
                SerializerObj.Serialize(writer, notificationRecord);
                objErrorLog.LogError(ex, "NotificationManager : CreateNotification", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), writer.ToString());
                // False tells the caller that the insert failed, and the entity is in the log.
                Result = false;
            }
            return Result;
        }

        /// <summary>
        /// Writes the caller's notification record into the Notifications table and returns true on
        /// success or false after logging. Unlike CreateNotification it stamps nothing but the
        /// ETag, so keys, dates and status fields come from the record exactly as given.
        /// </summary>
        public bool UpdateNotificaion(string accountID, string notificationID, NotificationsEntity notificationRecord)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // An ETag of "*" makes the merge unconditional: it applies whatever the row's
                // current version is. The record must already carry its PartitionKey and RowKey,
                // because notificationID is only used in logging.
                notificationRecord.ETag = "*";
                objTableStorage.Merge("Notifications", notificationRecord, true);
                // True means the merge call returned without throwing.
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer SerializerObj = new XmlSerializer(notificationRecord.GetType());
                SerializerObj.Serialize(writer, notificationRecord);
                // The notification ID and the serialised record are logged together.
                objErrorLog.LogError(ex, "NotificationManager : UpdateNotificaion", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), notificationID, writer.ToString());
                // False after any failure, including a storage rejection of the merge.
                return false;
            }
        }

        /// <summary>
        /// Marks a notification as viewed and stores the given value as UserDismissed. Despite the
        /// parameter name, "viewed" is written to UserDismissed, and UserViewed is always set to
        /// "Yes".
        /// </summary>
        public bool UpdateNotificaionStatus(string accountID, string notificationID, string viewed)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The new object is replaced at once by the stored row.
                NotificationsEntity updatenotification = new NotificationsEntity();
                // The stored row supplies the keys and all other columns, so the merge changes
                // only the two status fields and the ETag.
                updatenotification = GetNotificationDetails(accountID, notificationID);

                updatenotification.UserDismissed = viewed;
                updatenotification.UserViewed = "Yes";
                // An unconditional merge, so a concurrent change to the same row does not block
                // the status update.
                updatenotification.ETag = "*";
                // Written back to the same "Notifications" table it was read from.
                objTableStorage.Merge("Notifications", updatenotification, true);
                // After this the row no longer matches the unviewed query, because UserViewed is
                // "Yes".
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The value written to UserDismissed is logged under the name viewed.
                objErrorLog.LogError(ex, "NotificationManager : UpdateNotificaionStatus", accountID, LogPriority.Medium.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), notificationID, viewed);
                // Returns false both when the row was not found and when the merge failed, and
                // both cases are logged.
                return false;
            }
        }
        #endregion

        #region [User Alerts]
        /// <summary>
        /// A user's alert preferences are one row per user, keyed by the user ID within the account
        /// partition. Returns null when the user has never saved preferences.
        /// </summary>
        public UserAlertsEntity GetUserAlertDetail(string accountID, string userID)
        {
            // Null both for a user with no saved preferences and for a failed query.
            UserAlertsEntity ua = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblUserAlerts = objTableStorage.GetTableReference("UserAlerts");
                tblUserAlerts.CreateIfNotExists();
                // RowKey is the user ID. Example: user "u1" in account "A1" is the single row (A1,
                // u1).
                TableQuery<UserAlertsEntity> query = new TableQuery<UserAlertsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, userID)));
                var UsersAlertsEntity = tblUserAlerts.ExecuteQuery(query);
                // The recipient methods read this once per candidate for each event, and a null
                // result excludes the user from that event.
                if (UsersAlertsEntity.Count() > 0) ua = UsersAlertsEntity.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The user ID is logged with the account.
                objErrorLog.LogError(ex, "NotificationsManager : GetUserAlertDetail", accountID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), userID);
            }
            return ua;
        }

        /// <summary>
        /// Upsert, so the first save creates the row and later saves replace it completely. The
        /// caller must set RowKey to the user ID so that GetUserAlertDetail can find the row.
        /// </summary>
        public void SaveUserAlerts(string accountID, UserAlertsEntity UserAlerts)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The account argument always sets the partition, so the row lands where
                // GetUserAlertDetail looks for it.
                UserAlerts.PartitionKey = accountID;
                // The same call serves both the first save and later saves, so callers need no
                // existence check.
                objTableStorage.ReplaceOrInsert("UserAlerts", UserAlerts, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer SerializerObj = new XmlSerializer(UserAlerts.GetType());
                SerializerObj.Serialize(writer, UserAlerts);
                objErrorLog.LogError(ex, "ClauseManager : SaveUserAlerts", accountID, LogPriority.Medium.ToString(), ModuleType.Clause.ToString(), LogType.Service.ToString(), writer.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Works out which enabled users receive a contract event, and for each one whether it goes
        /// as an app alert, an e-mail, or both. A user is included only if their saved preferences
        /// opt in to this event. The result holds each UserID at most once.
        /// </summary>
        public List<UserAlerts> GetUsersToSendContractAlerts(string accountID, string sendTo, string alertEvent, ContractsEntity contract)
        {
            // The final recipients returned to the caller. _lstUsers below is only the working
            // list of candidates.
            List<UserAlerts> lstUsers = new List<UserAlerts>();
            try
            {
                List<UserAlerts> _lstUsers;
                IEnumerable<UsersEntity> objUsers = null;
                string[] arrEntityRecord = null;
                UsersEntity entityUser = null;
                UserAlertsEntity ua = null;

                // The candidate list is built in two steps: explicit recipients first, then any
                // audience the event adds.
                _lstUsers = new List<UserAlerts>();

                #region Get Users by SendTo
                // When the contract came from a request, the request's requestor, approver,
                // assignee and approvers are added to the explicit recipients. A null
                // RelatedRequestID is not equal to "", so the lookup also runs for contracts
                // without a link.
                if (contract.RelatedRequestID != "")
                {
                    // A new request manager is created for this lookup only.
                    Cyvivik.eContracts365.RequestManager.RequestManager objRequestManager = new Cyvivik.eContracts365.RequestManager.RequestManager();
                    // The linked request is read from the same account, with an empty third
                    // argument.
                    var reqRecord = objRequestManager.GetRequestDetails(accountID, contract.RelatedRequestID, "");
                    // When the request cannot be found, nobody is added and the sendTo list is
                    // used alone.
                    if (reqRecord != null)
                    {
                        if (reqRecord.Requestor != "")
                        {
                            // Example: sendTo "u1" with requestor "u2" becomes "u1;u2".
                            sendTo = sendTo + ";" + reqRecord.Requestor;
                        }
                        if (reqRecord.ApprovedBy != "")
                        {
                            sendTo = sendTo + ";" + reqRecord.ApprovedBy;
                        }
                        if (reqRecord.AssignedTo != "")
                        {
                            sendTo = sendTo + ";" + reqRecord.AssignedTo;
                        }
                        if (reqRecord.Approvers != "")
                        {
                            // Approvers can itself be a ';'-separated list. Appending it keeps
                            // that format, so the Split below separates each approver.
                            sendTo = sendTo + ";" + reqRecord.Approvers;
                        }
                    }
                }

                // Example: "u1; u2;;u1" splits into "u1", " u2", "" and "u1".
                arrEntityRecord = sendTo.Split(';');
                // Names are trimmed before de-duplication, so "a; a" and "a;a" both resolve to one
                // lookup of "a".
                arrEntityRecord = arrEntityRecord.Select(n => n.Trim()).Distinct().ToArray();
                foreach (string userRecord in arrEntityRecord)
                {
                    // Empty entries, such as those from ";;" or a trailing ';', are skipped
                    // without a lookup.
                    if (!string.IsNullOrEmpty(userRecord.Trim()))
                    {
                        // Users are found by UserName in the account's "Users" table, and the
                        // matching row's RowKey becomes the recipient's UserID.
                        entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                        // Unknown user names and users whose IsEnabled is "No" are dropped. Any
                        // other IsEnabled value, including null, counts as enabled.
                        if (entityUser != null && entityUser.IsEnabled != "No")
                        {
                            // Both channel flags start false. Only the preference checks below set
                            // them.
                            _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                        }
                    }
                }
                #endregion

                // ua is reused for every candidate in every branch and is overwritten on each
                // lookup.
                ua = null;
                // Each event branch adds its own audience to the explicit recipients and then
                // applies that event's preference flag. Events with no branch here return an empty
                // list.
                if (alertEvent == "New Contract Created")
                {
                    #region  New Contract Created
                    objUsers = null;
                    // All users of the account, sorted by name, so global owners and
                    // administrators are added in name order.
                    objUsers = objUtilityManager.GetEntitiesByAccountID<UsersEntity>(accountID, "Users").OrderBy(a => a.UserName);

                    // Names already collected are excluded before each addition, so a user who is
                    // both a global owner and a recipient appears only once in the working list.
                    string[] usersArrSel = _lstUsers.Select(i => i.UserName).ToArray();
                    // Every global contract owner and global administrator of the account is a
                    // candidate for new-contract alerts, whether or not they are named on the
                    // contract. These candidates are not checked against IsEnabled.
                    List<UserAlerts> lstUA = objUsers.Where(a => a.UserType.Contains("Global Contract Owner") && !usersArrSel.Contains(a.UserName.Trim())).Select(u => new UserAlerts { UserID = u.RowKey, UserName = u.UserName, EmailID = u.EmailID, SendAsEmail = false, SendAsNotification = false }).ToList();
                    // The name filter before this step is what removes overlaps, and the two lists
                    // are then joined.
                    _lstUsers = _lstUsers.Union(lstUA).ToList();

                    // Refreshed, so an administrator who is also a global contract owner is not
                    // added a second time.
                    usersArrSel = _lstUsers.Select(i => i.UserName).ToArray();
                    lstUA = objUsers.Where(a => a.UserType.Contains("Global Administrator") && !usersArrSel.Contains(a.UserName.Trim())).Select(u => new UserAlerts { UserID = u.RowKey, UserName = u.UserName, EmailID = u.EmailID, SendAsEmail = false, SendAsNotification = false }).ToList();
                    _lstUsers = _lstUsers.Union(lstUA).ToList();

                    // Refreshed again, so role holders already collected as explicit or global
                    // users are skipped.
                    usersArrSel = _lstUsers.Select(i => i.UserName).ToArray();
                    // Contract role fields are ";"-separated user names. Concatenating them with
                    // ";" lets one Split cover all four lists, and empty entries are skipped
                    // later.
                    arrEntityRecord = (contract.ContractAreaAdministrators + ";" + contract.BusinessAreaOwners + ";" + contract.ContractManagers + ";" + contract.ProjectManager).Split(';');
                    // Names are trimmed before the comparison. For example " u3" is skipped when
                    // "u3" is already collected.
                    var usersArr = arrEntityRecord.Where(n => !usersArrSel.Contains(n.Trim())).Select(n => n.Trim()).Distinct();
                    foreach (string userRecord in usersArr)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            // Unlike the global users above, role holders must pass the IsEnabled
                            // check.
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    // One preference row is read per candidate, so the number of storage reads
                    // equals the size of the working list.
                    foreach (var recipient in _lstUsers)
                    {
                        // A user with no saved preferences gets null here and receives nothing for
                        // this event.
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // NewContract must be exactly "Yes". Values such as "yes" or "Y" do
                            // not opt in.
                            if (ua.NewContract == "Yes")
                            {
                                // A user who opted in but saved no channel text is skipped
                                // entirely.
                                if (!string.IsNullOrEmpty(ua.NewItems))
                                {
                                    // A channel is switched on only when the event preference
                                    // (NewItems here) and the Unsubscribe field both contain that
                                    // channel's text. A user with neither channel switched on is
                                    // still added, with both flags false.
                                    if (ua.NewItems.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                    // Example: NewItems "App Alert;Email Notification" with
                                    // Unsubscribe "App Alert" sets only SendAsNotification.
                                    if (ua.NewItems.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                    // Guards against adding the same UserID twice when a user
                                    // reached the working list by more than one route.
                                    if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                                }
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Contract Ownership Assigned")
                {
                    #region  Contract Ownership Assigned
                    // Only the explicit recipients (sendTo plus the request roles) are considered
                    // for ownership events. No role lists are added.
                    foreach (var recipient in _lstUsers)
                    {
                        // Candidates are the sendTo users plus, for linked contracts, the
                        // request's roles.
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // OwnershipAssigned decides whether the user is notified, and
                            // OwnershipUpdate gives the channels.
                            if (ua.OwnershipAssigned == "Yes")
                            {
                                if (!string.IsNullOrEmpty(ua.OwnershipUpdate))
                                {
                                    // Unsubscribe must be non-null whenever OwnershipUpdate has
                                    // text, because its Contains is called directly.
                                    if (ua.OwnershipUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                    if (ua.OwnershipUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                    // Prevents a second entry when sendTo and the request roles
                                    // named the same user.
                                    if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                                }
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Reassigning Ownership")
                {
                    #region  Reassigning Ownership
                    // Same candidates as ownership assignment. No role lists are added.
                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // The reassignment event checks OwnershipChanged, and the channel list
                            // is still OwnershipUpdate.
                            if (ua.OwnershipChanged == "Yes")
                            {
                                if (!string.IsNullOrEmpty(ua.OwnershipUpdate))
                                {
                                    // Example: OwnershipUpdate "Email Notification" with
                                    // Unsubscribe "Email Notification" sets only SendAsEmail.
                                    if (ua.OwnershipUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                    if (ua.OwnershipUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                    if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                                }
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Contract is Signed")
                {
                    #region  Contract is Signed
                    // Status events use two audiences. The contract's administrators, owners,
                    // managers and project manager are included when any value is set for the
                    // status preference. Approvers, reviewers and signees are included only when
                    // that preference is exactly "My Contracts".
                    arrEntityRecord = (contract.ContractAreaAdministrators + ";" + contract.BusinessAreaOwners + ";" + contract.ContractManagers + ";" + contract.ProjectManager).Split(';');
                    // Trimmed and de-duplicated, so a user named in two role lists is looked up
                    // only once.
                    var usersArrSigned = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrSigned)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                // The explicit sendTo recipients are already in the working list,
                                // so the looser first-pass rule also applies to them.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        // One preference read per candidate, including duplicates when a sendTo
                        // user is also a role holder.
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // First audience: any non-empty StatusSigned value, for example "All
                            // Contracts" or "My Contracts", admits role holders. StatusUpdate must
                            // be non-null here, because its Contains is called without a check.
                            if (!string.IsNullOrEmpty(ua.StatusSigned))
                            {
                                // Example: StatusSigned "All Contracts", StatusUpdate "Email
                                // Notification" and Unsubscribe "App Alert;Email Notification"
                                // give e-mail only.
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                // A user added in this pass keeps the flags set here. The second
                                // pass cannot change them, because it works on new objects.
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }

                    // The working list is cleared so the second pass looks only at the approver,
                    // reviewer and signee audience. Users already admitted stay in lstUsers.
                    _lstUsers = new List<UserAlerts>();

                    // Materialised so that the exclusion below compares against a fixed array of
                    // trimmed role-list names.
                    var usersArrRemained = usersArrSigned.ToArray();
                    // Approvers, reviewers and signees form the second audience.
                    arrEntityRecord = (contract.Approvers + ";" + contract.Reviewers + ";" + contract.Signees).Split(';');
                    // Names from the first audience are excluded. For example, a manager who is
                    // also a signee was already judged by the looser rule and is not looked at
                    // again.
                    usersArrSigned = arrEntityRecord.Where(n => !usersArrRemained.Contains(n.Trim())).Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrSigned)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                // Second-pass candidates still need an existing, enabled user row.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        // A second-pass user with no preference row is skipped.
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Second audience: only the exact value "My Contracts" qualifies, so a
                            // participant who chose a broader setting is not notified through this
                            // pass.
                            if (ua.StatusSigned == "My Contracts")
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                // A second-pass user already in the result from the first pass is
                                // not added twice.
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Contract is Active")
                {
                    #region  Contract is Active
                    // Same two-pass rule as "Contract is Signed", driven by the StatusActive
                    // preference.
                    arrEntityRecord = (contract.ContractAreaAdministrators + ";" + contract.BusinessAreaOwners + ";" + contract.ContractManagers + ";" + contract.ProjectManager).Split(';');
                    // Role holders for the active event, trimmed and de-duplicated.
                    var usersArrActive = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrActive)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                // These entries join the sendTo recipients already in the working
                                // list.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Any non-empty StatusActive value admits the first audience, whatever
                            // that value is.
                            if (!string.IsNullOrEmpty(ua.StatusActive))
                            {
                                // Channel selection uses StatusUpdate for every status event, not
                                // a per-event field.
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }

                    // Starting a fresh working list keeps first-audience users out of the stricter
                    // second pass.
                    _lstUsers = new List<UserAlerts>();

                    var usersArrRemained = usersArrActive.ToArray();
                    arrEntityRecord = (contract.Approvers + ";" + contract.Reviewers + ";" + contract.Signees).Split(';');
                    // Names already judged in the first pass are excluded before lookup.
                    usersArrActive = arrEntityRecord.Where(n => !usersArrRemained.Contains(n.Trim())).Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrActive)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Second-audience users need StatusActive to be exactly "My
                            // Contracts".
                            if (ua.StatusActive == "My Contracts")
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                // The final UserID check keeps each user once across both passes.
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Contract is Renewed")
                {
                    #region  Contract is Renewed
                    // Same two-pass rule, driven by StatusRenewed.
                    arrEntityRecord = (contract.ContractAreaAdministrators + ";" + contract.BusinessAreaOwners + ";" + contract.ContractManagers + ";" + contract.ProjectManager).Split(';');
                    // Role holders for the renewed event, trimmed and de-duplicated.
                    var usersArrRenewed = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrRenewed)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                // Added with both channel flags false until the preference check.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Any non-empty StatusRenewed value admits the first audience.
                            if (!string.IsNullOrEmpty(ua.StatusRenewed))
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }

                    // The working list is reset, and users already admitted stay in the result.
                    _lstUsers = new List<UserAlerts>();

                    var usersArrRemained = usersArrRenewed.ToArray();
                    arrEntityRecord = (contract.Approvers + ";" + contract.Reviewers + ";" + contract.Signees).Split(';');
                    // Approvers, reviewers and signees who are not role holders remain for the
                    // second pass.
                    usersArrRenewed = arrEntityRecord.Where(n => !usersArrRemained.Contains(n.Trim())).Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrRenewed)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Only the exact value "My Contracts" admits approvers, reviewers and
                            // signees here.
                            if (ua.StatusRenewed == "My Contracts")
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Contract is Expired")
                {
                    #region  Contract is Expired
                    // Same two-pass rule, driven by StatusExpires.
                    arrEntityRecord = (contract.ContractAreaAdministrators + ";" + contract.BusinessAreaOwners + ";" + contract.ContractManagers + ";" + contract.ProjectManager).Split(';');
                    // Role holders for the expired event, trimmed and de-duplicated.
                    var usersArrExpired = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrExpired)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                // The same lookup and IsEnabled rule as the other status events.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Any non-empty StatusExpires value admits role holders and explicit
                            // recipients.
                            if (!string.IsNullOrEmpty(ua.StatusExpires))
                            {
                                // Unsubscribe must contain the same channel text as StatusUpdate
                                // for a channel to be switched on.
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }

                    // The second pass starts from an empty working list.
                    _lstUsers = new List<UserAlerts>();

                    var usersArrRemained = usersArrExpired.ToArray();
                    arrEntityRecord = (contract.Approvers + ";" + contract.Reviewers + ";" + contract.Signees).Split(';');
                    // The exclusion compares trimmed names, so " u4" in Signees is excluded when
                    // "u4" was a manager.
                    usersArrExpired = arrEntityRecord.Where(n => !usersArrRemained.Contains(n.Trim())).Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrExpired)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // The stricter "My Contracts" rule for approvers, reviewers and
                            // signees.
                            if (ua.StatusExpires == "My Contracts")
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Contract is Cancelled")
                {
                    #region  Contract is Cancelled
                    // Same two-pass rule, driven by StatusCancelled.
                    arrEntityRecord = (contract.ContractAreaAdministrators + ";" + contract.BusinessAreaOwners + ";" + contract.ContractManagers + ";" + contract.ProjectManager).Split(';');
                    // Role holders for the cancelled event, trimmed and de-duplicated.
                    var usersArrCancelled = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrCancelled)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                // Disabled or unknown names are left out before any preference is
                                // read.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Any non-empty StatusCancelled value admits the first audience.
                            if (!string.IsNullOrEmpty(ua.StatusCancelled))
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }

                    // The second pass starts from an empty working list.
                    _lstUsers = new List<UserAlerts>();

                    var usersArrRemained = usersArrCancelled.ToArray();
                    arrEntityRecord = (contract.Approvers + ";" + contract.Reviewers + ";" + contract.Signees).Split(';');
                    // Only participant names not already in the role lists remain.
                    usersArrCancelled = arrEntityRecord.Where(n => !usersArrRemained.Contains(n.Trim())).Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrCancelled)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // A participant with StatusCancelled "All Contracts" is not admitted
                            // in this pass.
                            if (ua.StatusCancelled == "My Contracts")
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Contract Up for Renewal")
                {
                    #region  Contract Up for Renewal
                    // Same two-pass rule, driven by StatusUpRenewal.
                    arrEntityRecord = (contract.ContractAreaAdministrators + ";" + contract.BusinessAreaOwners + ";" + contract.ContractManagers + ";" + contract.ProjectManager).Split(';');
                    // Role holders for the up-for-renewal event, trimmed and de-duplicated.
                    var usersArrRenewal = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrRenewal)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                // Candidates keep the sendTo entries gathered at the top of the
                                // method.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Any non-empty StatusUpRenewal value admits the first audience.
                            if (!string.IsNullOrEmpty(ua.StatusUpRenewal))
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }

                    // The second pass starts from an empty working list.
                    _lstUsers = new List<UserAlerts>();

                    var usersArrRemained = usersArrRenewal.ToArray();
                    arrEntityRecord = (contract.Approvers + ";" + contract.Reviewers + ";" + contract.Signees).Split(';');
                    // Participants who are not role holders remain for the stricter check.
                    usersArrRenewal = arrEntityRecord.Where(n => !usersArrRemained.Contains(n.Trim())).Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrRenewal)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Second-audience users need StatusUpRenewal to be exactly "My
                            // Contracts".
                            if (ua.StatusUpRenewal == "My Contracts")
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Contract About to Expire")
                {
                    #region  Contract About to Expire
                    // Same two-pass rule, driven by StatusAboutExpire.
                    arrEntityRecord = (contract.ContractAreaAdministrators + ";" + contract.BusinessAreaOwners + ";" + contract.ContractManagers + ";" + contract.ProjectManager).Split(';');
                    // Role holders for the about-to-expire event, trimmed and de-duplicated.
                    var usersArrExpire = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrExpire)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                // Enabled role holders join the working list with both channels
                                // off.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Any non-empty StatusAboutExpire value admits the first audience.
                            if (!string.IsNullOrEmpty(ua.StatusAboutExpire))
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }

                    // The second pass starts from an empty working list.
                    _lstUsers = new List<UserAlerts>();

                    var usersArrRemained = usersArrExpire.ToArray();
                    arrEntityRecord = (contract.Approvers + ";" + contract.Reviewers + ";" + contract.Signees).Split(';');
                    // Participants already judged as role holders are excluded.
                    usersArrExpire = arrEntityRecord.Where(n => !usersArrRemained.Contains(n.Trim())).Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrExpire)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Only "My Contracts" admits participants for this event.
                            if (ua.StatusAboutExpire == "My Contracts")
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Contract Record Archived")
                {
                    #region  Contract Record Archived
                    // Same two-pass rule, driven by StatusArchived.
                    arrEntityRecord = (contract.ContractAreaAdministrators + ";" + contract.BusinessAreaOwners + ";" + contract.ContractManagers + ";" + contract.ProjectManager).Split(';');
                    // Role holders for the archived event, trimmed and de-duplicated.
                    var usersArrArchived = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrArchived)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                // The same lookup and IsEnabled rule as the other status events.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Any non-empty StatusArchived value admits the first audience.
                            if (!string.IsNullOrEmpty(ua.StatusArchived))
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }

                    // The second pass starts from an empty working list.
                    _lstUsers = new List<UserAlerts>();

                    var usersArrRemained = usersArrArchived.ToArray();
                    arrEntityRecord = (contract.Approvers + ";" + contract.Reviewers + ";" + contract.Signees).Split(';');
                    // Participants not already in the role lists remain.
                    usersArrArchived = arrEntityRecord.Where(n => !usersArrRemained.Contains(n.Trim())).Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrArchived)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // The stricter "My Contracts" rule decides the participants.
                            if (ua.StatusArchived == "My Contracts")
                            {
                                if (ua.StatusUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.StatusUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Document Added to Contract")
                {
                    #region  Document Added to Contract
                    // For document-added alerts, only managers and approvers join the explicit
                    // recipients. The channel comes from DocumentNotification, which must be
                    // non-null when DocumentAdded is "Yes".
                    arrEntityRecord = (contract.ContractManagers + ";" + contract.Approvers).Split(';');
                    // Trimmed and de-duplicated, so a manager who is also an approver is looked up
                    // once.
                    var usersArrDisp = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrDisp)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                // These candidates join the explicit sendTo recipients.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // DocumentAdded must be exactly "Yes" for the user to be considered.
                            if (ua.DocumentAdded == "Yes")
                            {
                                // Example: DocumentNotification "App Alert" with Unsubscribe "App
                                // Alert" sets only SendAsNotification.
                                if (ua.DocumentNotification.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.DocumentNotification.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Document Status Update Notification")
                {
                    #region  Document Status Update Notification
                    // Status updates also reach reviewers. The users are gated by
                    // DocStatusUpdated, and the channel comes from DocumentNotification.
                    arrEntityRecord = (contract.ContractManagers + ";" + contract.Approvers + ";" + contract.Reviewers).Split(';');
                    // Managers, approvers and reviewers, trimmed and de-duplicated.
                    var usersArrStatus = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrStatus)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // DocStatusUpdated must be exactly "Yes".
                            if (ua.DocStatusUpdated == "Yes")
                            {
                                // The same channel rule as document-added alerts.
                                if (ua.DocumentNotification.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.DocumentNotification.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Document Published")
                {
                    #region  Document Published
                    // Same audience as status updates, gated by DocumentPublished.
                    arrEntityRecord = (contract.ContractManagers + ";" + contract.Approvers + ";" + contract.Reviewers).Split(';');
                    // Managers, approvers and reviewers, trimmed and de-duplicated.
                    var usersArrPublished = arrEntityRecord.Select(n => n.Trim()).Distinct();
                    foreach (var userRecord in usersArrPublished)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null && entityUser.IsEnabled != "No")
                            {
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // DocumentPublished must be exactly "Yes".
                            if (ua.DocumentPublished == "Yes")
                            {
                                // DocumentNotification drives the channels for all three document
                                // events.
                                if (ua.DocumentNotification.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                if (ua.DocumentNotification.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                            }
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                // The contract is serialised into the log for context. If contract is null this
                // throws inside the catch block.
                XmlSerializer SerializerObj = new XmlSerializer(contract.GetType());
                SerializerObj.Serialize(writer, contract);
                // sendTo is logged after any request roles were appended to it, so it shows the
                // full explicit list that was used.
                objErrorLog.LogError(ex, "NotificationsManager : GetUsersToSendContractAlerts", accountID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), sendTo, alertEvent, writer.ToString());
            }
            // After a failure the list holds whatever was added before the exception, so it is not
            // necessarily empty.
            return lstUsers;
        }

        /// <summary>
        /// Recipients of account-wide events: every global contract owner plus every global
        /// administrator not already listed, filtered by each user's preference. Only "New
        /// Counterparty Created" produces recipients; any other event returns an empty list.
        /// </summary>
        public List<UserAlerts> GetGlobalUsersToSendAlerts(string accountID, string sendTo, string alertEvent)
        {
            // The final recipients after the preference check.
            List<UserAlerts> lstUsers = new List<UserAlerts>();
            try
            {
                List<UserAlerts> _lstUsers;
                IEnumerable<UsersEntity> objUsers = null;
                UserAlertsEntity ua = null;

                _lstUsers = new List<UserAlerts>();

                #region Get Users by SendTo
                objUsers = null;
                // Every user row of the account, sorted by name.
                objUsers = objUtilityManager.GetEntitiesByAccountID<UsersEntity>(accountID, "Users").OrderBy(a => a.UserName);
                // Global contract owners come first, with no IsEnabled check. The candidate list
                // comes only from user types, and sendTo appears only in the error log.
                List<UserAlerts> lstUA = objUsers.Where(a => a.UserType.Contains("Global Contract Owner")).Select(u => new UserAlerts { UserID = u.RowKey, UserName = u.UserName, EmailID = u.EmailID, SendAsEmail = false, SendAsNotification = false }).ToList();
                _lstUsers = _lstUsers.Union(lstUA).ToList();
                // Administrators who are also contract owners are skipped, so each user is listed
                // once.
                string[] usersArrSel = _lstUsers.Select(i => i.UserName).ToArray();
                lstUA = objUsers.Where(a => a.UserType.Contains("Global Administrator") && !usersArrSel.Contains(a.UserName.Trim())).Select(u => new UserAlerts { UserID = u.RowKey, UserName = u.UserName, EmailID = u.EmailID, SendAsEmail = false, SendAsNotification = false }).ToList();
                // Owners and the remaining administrators together make the full candidate list.
                _lstUsers = _lstUsers.Union(lstUA).ToList();
                #endregion

                // Any other event name leaves the candidate list unused and returns empty.
                if (alertEvent == "New Counterparty Created")
                {
                    #region  New Counterparty Created                    
                    foreach (var recipient in _lstUsers)
                    {
                        // A user with no preference row is skipped.
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // NewCounterparty must be exactly "Yes".
                            if (ua.NewCounterparty == "Yes")
                            {
                                // A user who opted in but saved no channel text is skipped.
                                if (!string.IsNullOrEmpty(ua.NewItems))
                                {
                                    // Example: NewItems "Email Notification" with Unsubscribe "App
                                    // Alert;Email Notification" sets only SendAsEmail.
                                    if (ua.NewItems.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                    if (ua.NewItems.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                    // Each UserID appears at most once in the result.
                                    if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                                }
                            }
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                // The event name and the unused-by-query sendTo are logged.
                objErrorLog.LogError(ex, "NotificationsManager : GetGlobalUsersToSendAlerts", accountID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), sendTo, alertEvent);
            }
            // Empty for events other than "New Counterparty Created" and when every candidate
            // declined.
            return lstUsers;
        }

        /// <summary>
        /// Request-event counterpart of GetUsersToSendContractAlerts. It uses the request's
        /// requestor and assignee as implicit recipients.
        /// </summary>
        public List<UserAlerts> GetUsersToSendRequestAlerts(string accountID, string sendTo, string alertEvent, RequestEntity request)
        {
            // The final recipients after the preference check.
            List<UserAlerts> lstUsers = new List<UserAlerts>();
            try
            {
                List<UserAlerts> _lstUsers;
                IEnumerable<UsersEntity> objUsers = null;
                string[] arrEntityRecord = null;
                UsersEntity entityUser = null;
                UserAlertsEntity ua = null;

                _lstUsers = new List<UserAlerts>();

                #region Get Users by SendTo
                // The request's roles are appended only when the request has a non-empty RowKey.
                if (request.RowKey != "")
                {
                    if (request != null)
                    {
                        // The requestor is left out of ownership-assigned and
                        // ownership-reassigning alerts, so those alerts reach only the assignee
                        // and the explicit recipients.
                        if (request.Requestor != "" && alertEvent != "Request Ownership Reassigning")
                        {
                            // Example: for "Request Ownership Assigned" only AssignedTo is
                            // appended. For "New Request Created" both Requestor and AssignedTo
                            // are.
                            if (alertEvent != "Request Ownership Assigned")
                                sendTo = sendTo + ";" + request.Requestor;
                        }
                        if (request.AssignedTo != "")
                        {
                            // The assignee is appended for every event, including both ownership
                            // events.
                            sendTo = sendTo + ";" + request.AssignedTo;
                        }
                    }
                }

                // Example: "u1;u2" with requestor "u3" appended gives ["u1", "u2", "u3"].
                arrEntityRecord = sendTo.Split(';');
                // De-duplication happens before trimming, so " a" and "a" are both looked up. Both
                // resolve to the same user, and the UserID check when building the result keeps
                // only one of them.
                arrEntityRecord = arrEntityRecord.Distinct().ToArray();
                foreach (string userRecord in arrEntityRecord)
                {
                    if (!string.IsNullOrEmpty(userRecord.Trim()))
                    {
                        // Each name is trimmed just before the lookup.
                        entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                        if (entityUser != null && entityUser.IsEnabled != "No")
                        {
                            // Only existing users whose IsEnabled is not "No" become candidates.
                            _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                        }
                    }
                }
                #endregion

                ua = null;
                // Five event names have branches here. Any other name returns the empty list.
                if (alertEvent == "New Request Created")
                {
                    #region  New Request Created
                    objUsers = null;
                    objUsers = objUtilityManager.GetEntitiesByAccountID<UsersEntity>(accountID, "Users").OrderBy(a => a.UserName);

                    // Names of the explicit recipients, used to skip role holders who are already
                    // present.
                    string[] usersArrSel = _lstUsers.Select(i => i.UserName).ToArray();

                    // New requests also reach the request's contract-area administrators and
                    // business-area owners. This pass adds any user it finds and does not read
                    // IsEnabled.
                    arrEntityRecord = (request.ContractAreaAdministrators + ";" + request.BusinessAreaOwners).Split(';');
                    // Names are trimmed before the comparison and then de-duplicated.
                    var usersArrD = arrEntityRecord.Where(n => !usersArrSel.Contains(n.Trim())).Select(n => n.Trim()).Distinct();
                    foreach (string userRecord in usersArrD)
                    {
                        if (!string.IsNullOrEmpty(userRecord.Trim()))
                        {
                            entityUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", userRecord.Trim());
                            if (entityUser != null)
                            {
                                // Added with both channel flags off until the preference check
                                // below.
                                _lstUsers.Add(new UserAlerts() { UserID = entityUser.RowKey, EmailID = entityUser.EmailID, UserName = entityUser.UserName, SendAsNotification = false, SendAsEmail = false });
                            }
                        }
                    }

                    foreach (var recipient in _lstUsers)
                    {
                        // One preference read per candidate.
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // NewRequest must be exactly "Yes".
                            if (ua.NewRequest == "Yes")
                            {
                                if (!string.IsNullOrEmpty(ua.NewItems))
                                {
                                    // Example: NewItems "App Alert" with Unsubscribe "App
                                    // Alert;Email Notification" sets only SendAsNotification.
                                    if (ua.NewItems.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                    if (ua.NewItems.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                    if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                                }
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Request Ownership Assigned")
                {
                    #region  Request Ownership Assigned
                    // Candidates are the explicit recipients and the assignee, since the requestor
                    // was left out for this event.
                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // RequestOwnershipAssigned must be exactly "Yes", and OwnershipUpdate
                            // supplies the channels.
                            if (ua.RequestOwnershipAssigned == "Yes")
                            {
                                if (!string.IsNullOrEmpty(ua.OwnershipUpdate))
                                {
                                    if (ua.OwnershipUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                    if (ua.OwnershipUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                    // Keeps one entry per UserID even when the assignee was also
                                    // named in sendTo.
                                    if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                                }
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Request Ownership Reassigning")
                {
                    #region  Request Ownership Reassigning
                    // Same candidates as assignment: explicit recipients plus the assignee.
                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Reassignment uses the same RequestOwnershipAssigned preference as
                            // assignment. There is no separate reassignment setting.
                            if (ua.RequestOwnershipAssigned == "Yes")
                            {
                                if (!string.IsNullOrEmpty(ua.OwnershipUpdate))
                                {
                                    if (ua.OwnershipUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                    if (ua.OwnershipUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                    if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                                }
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Request is Cancelled")
                {
                    #region  Request is Cancelled
                    // Candidates include the requestor and the assignee as well as sendTo.
                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            // Cancelled and completed requests share the RequestCompleted
                            // preference and the RequestUpdate channel list.
                            if (ua.RequestCompleted == "Yes")
                            {
                                // RequestUpdate lists the channels for both cancelled and
                                // completed requests.
                                if (!string.IsNullOrEmpty(ua.RequestUpdate))
                                {
                                    if (ua.RequestUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                    if (ua.RequestUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                    if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                                }
                            }
                        }
                    }
                    #endregion
                }
                else if (alertEvent == "Request is Completed")
                {
                    #region  Request is Completed
                    // Same candidates and preference fields as the cancelled event.
                    foreach (var recipient in _lstUsers)
                    {
                        ua = GetUserAlertDetail(accountID, recipient.UserID);
                        if (ua != null)
                        {
                            if (ua.RequestCompleted == "Yes")
                            {
                                if (!string.IsNullOrEmpty(ua.RequestUpdate))
                                {
                                    // Example: RequestUpdate "Email Notification" with Unsubscribe
                                    // "Email Notification" sets only SendAsEmail.
                                    if (ua.RequestUpdate.Contains("App Alert") && ua.Unsubscribe.Contains("App Alert")) recipient.SendAsNotification = true;
                                    if (ua.RequestUpdate.Contains("Email Notification") && ua.Unsubscribe.Contains("Email Notification")) recipient.SendAsEmail = true;
                                    if (lstUsers.Where(x => x.UserID == recipient.UserID).Count() == 0) lstUsers.Add(recipient);
                                }
                            }
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                // The request is serialised into the log for context, so this needs a non-null
                // request.
                XmlSerializer SerializerObj = new XmlSerializer(request.GetType());
                SerializerObj.Serialize(writer, request);
                // sendTo is logged after the request roles were appended to it.
                objErrorLog.LogError(ex, "NotificationsManager : GetUsersToSendRequestAlerts", accountID, LogPriority.High.ToString(), ModuleType.Notifications.ToString(), LogType.Service.ToString(), sendTo, alertEvent, writer.ToString());
            }
            // After a failure the list holds any recipients added before the exception.
            return lstUsers;
        }
    }
}
