/*
 * Reads contracts from the "Contracts" table and reconciles a contract record's renewal settings
 * with incoming term values, recording each change as a "UserActivity" row. GetContractsAll loads
 * every contract row and keeps only the active, non-draft ones. UpdateRenewalHistoryContractData
 * takes one of two paths. When renewal is on, it copies the term settings onto the record and
 * syncs the stored renewal history through UpdateOrAddRenewalHistory and
 * GetContractRenewalHistoryAll. When renewal is off, it blanks the renewal fields. Both public
 * methods log exceptions and swallow them, so callers get null or a partly updated record instead
 * of an exception.
 */
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.General;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        Mutex _mutex;
        readonly object conkey = new object();
        TableStorageHandler objTableStorage = new TableStorageHandler();
        QueueStorageHandler objQueueStorage = new QueueStorageHandler("contracts");
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        UtilityManager.UtilityManager objUtilityManager = new UtilityManager.UtilityManager();
        DocumentManager.DocumentManager objDocumentManager = new DocumentManager.DocumentManager();
        /// <summary>
        /// Field initializers run before this body, so the table, error-log and utility handlers
        /// are replaced with fresh instances here. The queue and document handlers keep the
        /// instances created by their initializers.
        /// </summary>
        public ContractManager()
        {
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
            objUtilityManager = new UtilityManager.UtilityManager();
            _mutex = new Mutex();
        }

        #region SendGrid

        /// <summary>
        /// The web.config AppSettings value wins. If it is empty, the cloud configuration setting
        /// is used, and null is returned when both are empty. The next three properties follow the
        /// same order.
        /// </summary>
        private static string SendGridKey
        {

            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridKey"))))
                    return Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridKey"));
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridKey")))
                    return CloudConfigurationManager.GetSetting("SendGridKey");
                else
                    return null;
            }
        }

        private static string SendGridPwd
        {

            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridPwd"))))
                    return Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridPwd"));
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridPwd")))
                    return CloudConfigurationManager.GetSetting("SendGridPwd");
                else
                    return null;
            }
        }

        /// <summary>
        /// Unlike the other settings, this falls back to "smtp.sendgrid.net" rather than null, so a
        /// server name is always returned.
        /// </summary>
        private static string SendGridServer
        {

            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridServer"))))
                    return Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridServer"));
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridServer")))
                    return CloudConfigurationManager.GetSetting("SendGridServer");
                else
                    return "smtp.sendgrid.net";
            }
        }

        /// <summary>
        /// The port comes back as text, and as null when unset, so callers must parse it and handle
        /// the missing case themselves.
        /// </summary>
        public static string SendGridPort
        {

            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridPort"))))
                    return Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridPort"));
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridPort")))
                    return CloudConfigurationManager.GetSetting("SendGridPort");
                else
                    return null;
            }
        }

        #endregion
        
        public IEnumerable<ContractsEntity> GetContractsAll()
        {
            IEnumerable<ContractsEntity> contracts = null;
            try
            {
                // The field is rebuilt if it is null, so the query can still run.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var table = objTableStorage.GetTableReference("Contracts");
                // Creating the table on demand lets the first call on a fresh storage account
                // return an empty result instead of failing on a missing table.
                table.CreateIfNotExists();
                var query = new TableQuery<ContractsEntity>();
                // The query has no filter, so every row is loaded into memory first and then
                // sorted by PartitionKey. Recycle-bin and draft filtering happen client-side. A
                // row with null InRecycleBin is kept, because only "Yes" excludes it. A row with
                // null IsDraft is dropped, because only "No" or an empty string passes.
                contracts = table.ExecuteQuery<ContractsEntity>(query).ToList().OrderBy(a => a.PartitionKey).Where(contract => (contract.InRecycleBin != "Yes") && (contract.IsDraft == "No" || contract.IsDraft == ""));
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsAll", "", LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Error.ToString());
            }
            // This stays null when any step above throws, so callers must handle null as well as
            // an empty sequence.
            return contracts;
        }
        
        /// <summary>
        /// The record is changed in place and returned. In the method's own code, only renewal
        /// history and activity rows are written to storage, so the caller is left to persist the
        /// returned record.
        /// </summary>
        public ContractsEntity UpdateRenewalHistoryContractData(string AccountID, string ContractID, List<RenewalHistoryEntity> RenewalTerms, ContractRenewalTermEntity contractterm, ContractsEntity contractrecord, string UserName, bool IsRenewal, string TermType, bool isExpire)
        {
            try
            {
                List<string> activities = new List<string>();
                List<UserActivityEntity> listActivity = new List<UserActivityEntity>();

                // A term type of "0" or empty counts as never set, which produces a "set to"
                // message. Any other differing value produces a "changed from X to Y" message.
                if (contractrecord.ContractTermType == "0" || contractrecord.ContractTermType == "")
                {
                    activities.Add("Contract term setting was set to " + TermType + " term type.");
                }
                else
                {
                    if (contractrecord.ContractTermType != TermType) activities.Add("Contract term type was changed from " + contractrecord.ContractTermType + " to " + TermType + ".");
                }

                if (IsRenewal)
                {
                    // This comparison must run before the assignment below overwrites AutoRenew,
                    // or no change would ever be detected. A null AutoRenew fails the empty check
                    // and is reported as "changed".
                    if (contractrecord.AutoRenew == "")
                    {
                        activities.Add("Contract term setting Renewal Setting set to " + contractterm.AutoRenew + ".");
                    }
                    else
                    {
                        if (contractrecord.AutoRenew != contractterm.AutoRenew) activities.Add("Contract term setting Renewal Setting changed to " + contractterm.AutoRenew + ".");
                    }
                    contractrecord.AutoRenew = contractterm.AutoRenew;
                    contractrecord.RenewalDate = contractterm.RenewalDate;
                    contractrecord.ContractAutoTerm = contractterm.ContractAutoTerm;
                    contractrecord.ContractAutoTermChoices = contractterm.ContractAutoTermChoices;
                    contractrecord.AutoContractRenewTermCount = contractterm.AutoContractRenewTermCount;

                    // RequiresAuth is compared before it is overwritten, for the same reason. Both
                    // branches word the message as "set to".
                    if (contractrecord.RequiresAuth == "")
                    {
                        activities.Add("Contract term setting Renewal Requires Authorization set to " + contractterm.RequiresAuth + ".");
                    }
                    else
                    {
                        if (contractrecord.RequiresAuth != contractterm.RequiresAuth) activities.Add("Contract term setting Renewal Requires Authorization set to " + contractterm.RequiresAuth + ".");
                    }
                    contractrecord.RequiresAuth = contractterm.RequiresAuth;
                    contractrecord.RenewalConfirmParticipants = contractterm.RenewalConfirmParticipants;
                    contractrecord.ContractConfirmSendTerm = contractterm.ContractConfirmSendTerm;
                    contractrecord.ContractConfirmSendDate = contractterm.ContractConfirmSendDate;
                    contractrecord.RenewalConfirmParticipantsCC = contractterm.RenewalConfirmParticipantsCC;
                    contractrecord.RenewalConfirmParticipantsXML = contractterm.RenewalConfirmParticipantsXML;
                    contractrecord.RenewalConfirmOverall = contractterm.RenewalConfirmOverall;
                    contractrecord.CounterpartyNotices = contractterm.CounterpartyNotices;
                    contractrecord.CounterpartyNoticesRenewal = contractterm.CounterpartyNoticesRenewal;
                    contractrecord.CounterpartyNoticesRenewalDate = contractterm.CounterpartyNoticesRenewalDate;
                    contractrecord.CounterpartyNoticesCancel = contractterm.CounterpartyNoticesCancel;
                    contractrecord.CounterpartyNoticesCancelDate = contractterm.CounterpartyNoticesCancelDate;

                    // Without an overall confirmation value there is nothing to copy anyone on, so
                    // the next CC send date is cleared.
                    if (contractterm.RenewalConfirmOverall == null || contractterm.RenewalConfirmOverall == "")
                        contractrecord.ContractConfirmSendDateNextCC = null;

                    List<RenewalHistoryEntity> renewalterms = new List<RenewalHistoryEntity>();
                    // Terms with a null ContractTermEach are normalized to an empty string before
                    // the history update. A null RenewalTerms throws here; that is logged, and the
                    // record comes back with the settings above already copied and no activity
                    // written.
                    if (RenewalTerms.Count() != 0)
                    {
                        foreach (RenewalHistoryEntity q in RenewalTerms)
                        {
                            if (q.ContractTermEach == null)
                            {
                                q.ContractTermEach = "";
                            }
                            renewalterms.Add(q);
                        }
                    }

                    if (RenewalTerms.Count() != 0)
                    {
                        // The returned list replaces activities, so any messages added before this
                        // call are kept only if UpdateOrAddRenewalHistory returns them. The record
                        // is passed by ref, so that method may change or replace it.
                        activities = UpdateOrAddRenewalHistory(AccountID, ContractID, renewalterms, ref contractrecord, activities, isExpire);

                        IEnumerable<RenewalHistoryEntity> existingrenewalhistory = null;

                        // The history is read back after the update. If nothing remains, the same
                        // date and confirmation fields as in the empty-input path below are
                        // cleared.
                        existingrenewalhistory = GetContractRenewalHistoryAll(AccountID, ContractID);

                        if (existingrenewalhistory.Count() == 0)
                        {
                            contractrecord.RenewalDate = null;
                            contractrecord.NextTermStartDate = null;
                            contractrecord.NextTermEndDate = null;
                            contractrecord.InitialTermEndDate = null;
                            contractrecord.TermEndDate = null;
                            contractrecord.RenewalConfirmParticipantsXML = "";
                            contractrecord.RenewalConfirmOverall = "";
                            contractrecord.ContractConfirmSendDate = null;
                            contractrecord.Renewable = "";
                            contractrecord.CounterpartyNoticesCancelDate = null;
                            contractrecord.CounterpartyNoticesRenewalDate = null;
                            contractrecord.ContractConfirmSendDateNextCC = null;
                        }
                    }
                    else if (RenewalTerms.Count() == 0)
                    {
                        IEnumerable<RenewalHistoryEntity> existingrenewalhistory = null;
                        existingrenewalhistory = GetContractRenewalHistoryAll(AccountID, ContractID);
                        // An empty incoming list means every stored history row for the contract
                        // is deleted in bulk before the dates are cleared.
                        if (existingrenewalhistory != null) objTableStorage.DeleteBulk("ContractRenewalHistory", existingrenewalhistory.AsEnumerable<RenewalHistoryEntity>(), true);

                        contractrecord.RenewalDate = null;
                        contractrecord.NextTermStartDate = null;
                        contractrecord.NextTermEndDate = null;
                        contractrecord.InitialTermEndDate = null;
                        contractrecord.TermEndDate = null;
                        contractrecord.RenewalConfirmParticipantsXML = "";
                        contractrecord.RenewalConfirmOverall = "";
                        contractrecord.ContractConfirmSendDate = null;
                        contractrecord.Renewable = "";
                        contractrecord.CounterpartyNoticesCancelDate = null;
                        contractrecord.CounterpartyNoticesRenewalDate = null;
                        contractrecord.ContractConfirmSendDateNextCC = null;
                    }
                }
                else
                {
                    // Turning renewal off blanks every renewal, confirmation and notice field on
                    // the record. This branch does not touch stored renewal history rows.
                    contractrecord.AutoRenew = "";
                    contractrecord.RenewalDate = null;
                    contractrecord.NextTermStartDate = null;
                    contractrecord.NextTermEndDate = null;
                    contractrecord.InitialTermEndDate = null;
                    contractrecord.TermEndDate = null;
                    contractrecord.ContractAutoTerm = "";
                    contractrecord.ContractAutoTermChoices = "";
                    contractrecord.AutoContractRenewTermCount = "";
                    contractrecord.RequiresAuth = "";
                    contractrecord.RenewalConfirmParticipantsXML = "";
                    contractrecord.RenewalConfirmOverall = "";
                    contractrecord.RenewalConfirmParticipants = "";
                    contractrecord.ContractConfirmSendTerm = "";
                    contractrecord.ContractConfirmSendDate = null;
                    contractrecord.RenewalConfirmParticipantsCC = "";
                    contractrecord.Renewable = "";
                    contractrecord.CounterpartyNoticesCancelDate = null;
                    contractrecord.CounterpartyNoticesRenewalDate = null;
                    contractrecord.CounterpartyNoticesRenewal = "";
                    contractrecord.ContractConfirmSendDateNextCC = null;
                }

                // One activity row is built per message, all under the account's partition. Each
                // row gets a freshly generated row key, so repeated messages become separate rows.
                foreach (var item in activities)
                {
                    UserActivityEntity activity = new UserActivityEntity();
                    activity.PartitionKey = AccountID;
                    activity.RowKey = objTableStorage.GenerateRowKey();
                    activity.ActionType = "Update";
                    string ContractTitle = contractrecord.ContractTitle;
                    activity.Activity = item;
                    activity.Object = "Contract";
                    activity.ObjectID = contractrecord.RowKey;
                    activity.ParentObject = "";
                    activity.ParentObjectID = "";
                    activity.UserID = UserName;
                    activity.ContractTitle = ContractTitle;
                    listActivity.Add(activity);
                }
                // The bulk call runs even when no messages were produced, which passes it an empty
                // sequence.
                objTableStorage.InsertOrMergeBulk("UserActivity", listActivity.AsEnumerable<UserActivityEntity>(), true);

            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so execution continues to the return with
                // whatever changes were applied before the failure.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : UpdateRenewalHistoryContractData", "", LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Error.ToString());

            }
            return contractrecord;
        }
    }
}
