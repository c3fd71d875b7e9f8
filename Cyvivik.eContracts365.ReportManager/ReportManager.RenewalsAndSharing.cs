/*
 * Builds the filtered contract list behind the renewals-and-expirations report from an account's
 * contract cache, and emails a shared report to recipients using the account's "External Share"
 * alert template. The summary method narrows cached entities in stages: finalized only, then
 * business area, then each filterBy clause. It then copies the survivors into ContractsEntity
 * objects, drops recycle-bin and draft items, and applies per-user permissions. Both send methods
 * follow one flow: read account settings for sender and branding, render subject and body once
 * through GenerateNotificationDescriptionShare, then personalise and send per recipient. The table
 * handler is created on demand by the summary method and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.CacheManager;
using System.Globalization;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// Method to Get Report Summary for RenewalandExpirations Contracts
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="businessAreaPath"></param>
        /// <param name="userID"></param>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> GetRenewalandExpirationsContractSummary(string accountID, string businessAreaPath, string userID, string filterBy)
        {
            // Stays null if an exception is thrown before the filtered list is assigned, so
            // callers must handle a null result rather than an empty sequence.
            IEnumerable<ContractsEntity> contractsEntities = null;
            List<IContractsEntity> iContractsEntities = new List<IContractsEntity>();
            try
            {
                // The table handler is created on first use and kept on the instance; Dispose
                // releases it.
                if (tbl == null) { tbl = new TableStorageHandler(); }

                // The list-matching lambdas below capture this variable and columnName. Each
                // filter is materialized with ToList at once, so reassigning them for a later
                // clause cannot change results already produced.
                string[] valueArr = new string[] { "" };

                ContractCache cache = new ContractCache();

                // A new cache object is used per call; the account's whole contract set is loaded
                // and then narrowed in memory.
                iContractsEntities = cache.GetIContractCache(accountID).ToList<IContractsEntity>();
                // A contract without an IsFinalized column is excluded, as is any value other than
                // exactly "Yes".
                iContractsEntities = iContractsEntities.Where(x => x.ContainsKey("IsFinalized") && x["IsFinalized"].StringValue == "Yes").ToList<IContractsEntity>();
                // An empty path or the literal "All" skips this filter; otherwise the match is
                // exact and case-sensitive.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    iContractsEntities = iContractsEntities.Where(x => x.ContainsKey("BusinessAreaPath") && x["BusinessAreaPath"].StringValue == businessAreaPath).ToList<IContractsEntity>();

                string columnName = string.Empty;
                List<string> multipleValueForColumn = new List<string>();

                if (!string.IsNullOrEmpty(filterBy))
                {
                    // filterBy is a ';'-separated list of clauses, each "Column:v1~v2". Example:
                    // "Status:Active~Closed;Counterparty:7~9" gives clause Status with [Active,
                    // Closed] and clause Counterparty with [7, 9]. Clauses apply one after
                    // another, so the result is their intersection.
                    string[] arr1 = filterBy.Split(';');
                    foreach (string s in arr1)
                    {
                        // The column is the text before the first ':' and the values are the text
                        // after the last ':', so any middle segments of a clause with extra colons
                        // are not used.
                        columnName = s.Split(':').First();
                        

                        // Empty values, such as those from a trailing '~', are skipped. The list
                        // branches use the whole value list at once and break after the first
                        // non-empty value. Only the date-range branch runs once per value,
                        // narrowing the set again for each range.
                        foreach (string f in s.Split(':').Last().Split('~'))
                        {
                            if (!string.IsNullOrEmpty(f))
                            {
                                DateTime dtFromDate;
                                DateTime dtToDate;
                                // A value is a date range when it contains " to " and the column
                                // is not one of the listed text columns. The form is "MM/dd/yyyy
                                // to MM/dd/yyyy", with both ends inclusive.
                                if (columnName != "Status" && columnName != "BusinessAreaPath" && columnName != "ContractArea" && columnName != "ContractType" && columnName != "Counterparty" && columnName != "Renewable" && f.Contains(" to "))
                                {
                                    string[] dates = new string[] { " to " };
                                    string[] dates1 = f.Split(dates, StringSplitOptions.RemoveEmptyEntries);
                                    // If parsing fails, the out value is DateTime.MinValue: a bad
                                    // lower bound removes the lower limit, and a bad upper bound
                                    // matches nothing. A value with nothing after " to " leaves
                                    // one element, so indexing [1] throws and the method returns
                                    // null.
                                    DateTime.TryParseExact(dates1[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dtFromDate);
                                    DateTime.TryParseExact(dates1[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dtToDate);
                                    // Every branch that filters also requires EndDate to be later
                                    // than now. So any clause that is applied drops contracts that
                                    // have already ended, while an unfiltered run keeps them.
                                    DateTime DateVal = DateTime.Now;

                                    // The DateTime value is compared against these midnight bounds, so any time
                                    // of day on the "to" date falls after it.
                                    iContractsEntities = iContractsEntities.Where(x => x.ContainsKey(columnName) && x[columnName].DateTime >= dtFromDate && x[columnName].DateTime <= dtToDate && x.ContainsKey("EndDate") && x["EndDate"].DateTime > DateVal).ToList<IContractsEntity>();

                                }
                                else if (columnName == "Status" && f != "All" && f != "0")
                                {
                                    // Status values are used as split, untrimmed. A contract
                                    // matches on ContractStatus, or on DocStatus when it is also
                                    // flagged IsLatest. If the first non-empty value is not All or
                                    // 0, a later "All" is just one more string to match.
                                    valueArr = s.Split(':').Last().Split('~');
                                    iContractsEntities = iContractsEntities.Where(x => (x.ContainsKey("ContractStatus") && valueArr.Contains(x["ContractStatus"].StringValue) || (x.ContainsKey("DocStatus") && valueArr.Contains(x["DocStatus"].StringValue) && x["IsLatest"].BooleanValue == true)) && (x.ContainsKey("EndDate") && x["EndDate"].DateTime > DateTime.Now)).ToList<IContractsEntity>();
                                    break;

                                }
                                else if (columnName == "Counterparty" && f != "All" && f != "0")
                                {
                                    valueArr = s.Split(':').Last().Split('~');
                                    // Selected IDs are trimmed and blanks dropped, and the stored
                                    // ID is trimmed too. So "7 ~ 9" splits into "7 " and " 9" and
                                    // matches stored IDs "7" and "9".
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    iContractsEntities = iContractsEntities.Where(x => x.ContainsKey("CounterpartyNameID") && valueArr.Contains(x["CounterpartyNameID"].StringValue!=null ? x["CounterpartyNameID"].StringValue.Trim() : "") && x.ContainsKey("EndDate") && x["EndDate"].DateTime > DateTime.Now).ToList<IContractsEntity>();
                                    break;
                                }
                                else if (columnName == "CompanyProfile" && f != "All" && f != "0")
                                {
                                    valueArr = s.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    // Same trimmed, exact ID matching as the counterparty branch,
                                    // applied to CompanyProfileID.
                                    iContractsEntities = iContractsEntities.Where(x => x.ContainsKey("CompanyProfileID") && valueArr.Contains(x["CompanyProfileID"].StringValue != null ? x["CompanyProfileID"].StringValue.Trim() : "") && x.ContainsKey("EndDate") && x["EndDate"].DateTime > DateTime.Now).ToList<IContractsEntity>();
                                    break;
                                }
                                else if (columnName == "Approvers" && f != "All" && f != "0")
                                {
                                    valueArr = s.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    // The whole stored ApproverIDs string must equal one selected
                                    // value after trimming. A contract holding several IDs in that
                                    // one string matches only if exactly that string was selected.
                                    iContractsEntities = iContractsEntities.Where(x => x.ContainsKey("ApproverIDs") && x["ApproverIDs"] != null && valueArr.Contains(x["ApproverIDs"].StringValue != null ? x["ApproverIDs"].StringValue.Trim() : "") && x.ContainsKey("EndDate") && x["EndDate"].DateTime > DateTime.Now).ToList<IContractsEntity>();
                                    break;
                                }
                                else if (columnName == "Reviewers" && f != "All" && f != "0")
                                {
                                    valueArr = s.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    // Same whole-string, trimmed matching as approvers, applied to
                                    // ReviewerIDs.
                                    iContractsEntities = iContractsEntities.Where(x => x.ContainsKey("ReviewerIDs") && x["ReviewerIDs"] != null && valueArr.Contains(x["ReviewerIDs"].StringValue != null ? x["ReviewerIDs"].StringValue.Trim() : "") && x.ContainsKey("EndDate") && x["EndDate"].DateTime > DateTime.Now).ToList<IContractsEntity>();
                                    break;
                                }
                                else if (columnName == "Signees" && f != "All" && f != "0")
                                {
                                    valueArr = s.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    // Same whole-string, trimmed matching, applied to SigneeIDs,
                                    // with the same future EndDate requirement.
                                    iContractsEntities = iContractsEntities.Where(x => x.ContainsKey("SigneeIDs") && valueArr.Contains(x["SigneeIDs"].StringValue != null ? x["SigneeIDs"].StringValue.Trim() : "") && x.ContainsKey("EndDate") && x["EndDate"].DateTime > DateTime.Now).ToList<IContractsEntity>();
                                    break;
                                }
                                else if (columnName == "ContractManagers" && f != "All" && f != "0")
                                {
                                    valueArr = s.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    // Same whole-string, trimmed matching, applied to
                                    // ContractManagerIDs.
                                    iContractsEntities = iContractsEntities.Where(x => x.ContainsKey("ContractManagerIDs") && x["ContractManagerIDs"] != null && valueArr.Contains(x["ContractManagerIDs"].StringValue != null ? x["ContractManagerIDs"].StringValue.Trim() : "") && x.ContainsKey("EndDate") && x["EndDate"].DateTime > DateTime.Now).ToList<IContractsEntity>();
                                    break;
                                }
                                else if ((columnName == "Status" || columnName == "Counterparty" || columnName == "CompanyProfile" || columnName == "Approvers" || columnName == "Reviewers" || columnName == "Signees" || columnName == "ContractManagers") && (f == "All" || f == "0"))
                                {
                                    // For these columns, All or 0 as the first non-empty value
                                    // means the clause applies no filter at all.
                                    break;
                                }
                                else
                                {
                                    // Any other column, including ContractType, ContractArea,
                                    // Renewable and BusinessAreaPath, matches the stored string
                                    // exactly and untrimmed. Here All and 0 have no special
                                    // meaning and are matched literally.
                                    valueArr = s.Split(':').Last().Split('~');
                                    iContractsEntities = iContractsEntities.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue) && x.ContainsKey("EndDate") && x["EndDate"].DateTime > DateTime.Now).ToList<IContractsEntity>();
                                    break;
                                }
                            }
                        }
                    }
                }

                List<ContractsEntity> contractsEntitiesList = new List<ContractsEntity>();
                // One OperationContext is shared by every copy in the loop.
                OperationContext iopcontext = new OperationContext();
                foreach (var item in iContractsEntities)
                {
                    ContractsEntity objContractsEntity = new ContractsEntity();
                    // Each cached entity is copied by writing its properties out and reading them
                    // into a new ContractsEntity, so callers receive new instances rather than the
                    // cached objects.
                    objContractsEntity.ReadEntity(
                        item.WriteEntity(iopcontext),
                        iopcontext);
                    // Keys and timestamp are assigned explicitly after the round trip, so the copy
                    // carries them whatever the property dictionary holds.
                    objContractsEntity.RowKey = item.RowKey;
                    objContractsEntity.PartitionKey = item.PartitionKey;
                    objContractsEntity.Timestamp = item.Timestamp;
                    contractsEntitiesList.Add(objContractsEntity);
                }
                contractsEntities = contractsEntitiesList;
                // This Where is deferred and runs when the sequence is first enumerated, which may
                // be after this method returns and outside this try block.
                contractsEntities = contractsEntities.Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes");

                // permission
                if (!string.IsNullOrEmpty(userID))
                {
                    // Permissions apply only when a user ID is given; an empty userID returns
                    // every contract that passed the filters.
                    contractsEntities = GetContractsByPermission(accountID, userID, contractsEntities);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                // All filter arguments are logged with the exception; the method then falls
                // through and returns null.
                objErrorLog.LogError(ex, "ReportManager : GetRenewalandExpirationsContractSummary", accountID, LogPriority.Normal.ToString(), ModuleType.ContractServices.ToString(), LogType.ClassMethodLog.ToString(), businessAreaPath, userID, filterBy);
            }

            return contractsEntities;
        }

        /// <summary>
        /// Method to Send Report Link to Email
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="reportTitle"></param>
        /// <param name="sendBy"></param>
        /// <param name="description"></param>
        /// <param name="sendTo"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public bool SendReportShare(string tenantID, string reportTitle, string sendBy, string description, string sendTo, string filename)
        {
            // Becomes true once every recipient is processed. A missing External Share alert also
            // yields true, with no mail sent.
            bool Success = false;

            try
            {
               
                // This default sender is used unless the account has a notification email and
                // branding is enabled.
                string FromId = "no-reply@cyveRa.example";
                string dateFormat = "MM/dd/yyyy";
                string strHeader = "";
                string strFooter = "";
                string FooterURL = "";


                
                string UserName = "";
                string Email = "";

                // Settings may be absent; each field below keeps its default when the entity is
                // null or the field is empty.
                AccountSettingEntity accountsettingentity = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(tenantID, "AccountSetting");
                if (accountsettingentity != null && !string.IsNullOrEmpty(accountsettingentity.DateFormat)) dateFormat = accountsettingentity.DateFormat.ToLower().Replace("mm", "MM");
                if (accountsettingentity != null && !string.IsNullOrEmpty(accountsettingentity.NotificationEmail)) { 
                    if (accountsettingentity.CompanyBrandingFeature) FromId = accountsettingentity.NotificationEmail; }
                if (accountsettingentity != null && !string.IsNullOrEmpty(accountsettingentity.EmailHeader))
                {                    
                    strHeader = accountsettingentity.EmailHeader;
                }
                if (accountsettingentity != null && !string.IsNullOrEmpty(accountsettingentity.EmailFooter))
                {                   
                    strFooter = accountsettingentity.EmailFooter;
                }
                if (accountsettingentity != null && !string.IsNullOrEmpty(accountsettingentity.EmailFooterUrl))
                {                   
                    FooterURL = accountsettingentity.EmailFooterUrl;
                }

                // sendTo is a ';'-separated recipient list; here only the ends of the whole string
                // are trimmed.
                string[] ToGroups = sendTo.Trim().Split(';');
                AlertsEntity shareAlert = null;
                // The template is the Alerts row whose EventName is "External Share"; if there is
                // none, nothing is sent.
                shareAlert = objUtilityManager.GetSingleEntity<AlertsEntity>(tenantID, "Alerts", "EventName", "External Share");

                if (shareAlert != null)
                {
                    string strEmailSubject = shareAlert.AlertTitle;
                    string strEmailTemplate = shareAlert.AlertText;
                    #region Generate Notification

                    // Subject and body are rendered once for all recipients; only the body has its
                    // inserted values HTML-encoded.
                    strEmailTemplate = GenerateNotificationDescriptionShare(tenantID, reportTitle, sendBy, description, shareAlert.AlertText, false);
                    strEmailSubject = GenerateNotificationDescriptionShare(tenantID, reportTitle, sendBy, description, shareAlert.AlertTitle, true);

                    // Entries that are empty or whitespace, such as one after a trailing ';', are
                    // dropped.
                    ToGroups = ToGroups.Where(m => !string.IsNullOrEmpty(m.Trim())).ToArray();
                    foreach (string gp in ToGroups)
                    {
                        // Each recipient starts from the shared rendered body, so one person's
                        // name is never carried into the next message.
                        string strDescription = strEmailTemplate;

                        // Two forms are accepted: "Name~email" and "Name(email)". Example: "N (e)"
                        // gives UserName "N " with its trailing space and Email "e". An entry with
                        // neither '~' nor '(' throws on the [1] index; earlier recipients have
                        // already been mailed and the method returns false.
                        if (gp.IndexOf('~') > -1)
                        {
                            string[] splitGP = gp.Split('~');
                            UserName = splitGP[0];
                            Email = splitGP[1];
                        }
                        else
                        {
                            UserName = gp.Split('(')[0];
                            Email = gp.Split('(')[1];
                            Email = Email.Split(')')[0];
                        }

                        // Only the user name is per recipient. The contract-related placeholders
                        // are filled with NA, and {Task URL} is removed at send time.
                        strDescription = strDescription.Replace("{User Name}", System.Net.WebUtility.HtmlEncode(UserName));
                        strDescription = strDescription.Replace("{Expires In}", "NA");
                        strDescription = strDescription.Replace("{Legal Entity}", "NA");
                        strDescription = strDescription.Replace("{Business Area}", "NA");
                        strDescription = strDescription.Replace("{Cover Sheet URL}", "NA");
                        strDescription = strDescription.Replace("{Counterparty Name}", "NA");
                        objUtilityManager.SendEmail(FromId, Email, UserName, Email, strEmailSubject, strDescription.Replace("{Task URL}", ""), "", filename, true, strHeader, strFooter, FooterURL,"");
                    }
                    #endregion
                }

                // Reached only if no lookup, parse or send call threw.
                Success = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                // The report details and the raw recipient list are logged with the exception.
                objErrorLog.LogError(ex, "ReportManager : SendReportShare", tenantID, LogPriority.Normal.ToString(), ModuleType.ContractServices.ToString(), LogType.ClassMethodLog.ToString(), reportTitle, sendBy, description, sendTo, filename);
            }

            return Success;
        }

        /// <summary>
        /// Same flow as SendReportShare, but recipients must use the "Name(email)" form and each
        /// message goes through SendEmailSchedule.
        /// </summary>
        public bool SendReportShareSchedule(string tenantID, string reportTitle, string sendBy, string description, string sendTo, string filename)
        {
            bool Success = false;

            try
            {

                string FromId = "no-reply@cyveRa.example";
                string dateFormat = "MM/dd/yyyy";
                string strHeader = "";
                string strFooter = "";
                string FooterURL = "";



                string UserName = "";
                string Email = "";

                AccountSettingEntity accountsettingentity = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(tenantID, "AccountSetting");
                if (accountsettingentity != null && !string.IsNullOrEmpty(accountsettingentity.DateFormat)) dateFormat = accountsettingentity.DateFormat.ToLower().Replace("mm", "MM");
                if (accountsettingentity != null && !string.IsNullOrEmpty(accountsettingentity.NotificationEmail))
                {
                    if (accountsettingentity.CompanyBrandingFeature) FromId = accountsettingentity.NotificationEmail;
                }
                if (accountsettingentity != null && !string.IsNullOrEmpty(accountsettingentity.EmailHeader))
                {
                    strHeader = accountsettingentity.EmailHeader;
                }
                if (accountsettingentity != null && !string.IsNullOrEmpty(accountsettingentity.EmailFooter))
                {
                    strFooter = accountsettingentity.EmailFooter;
                }
                if (accountsettingentity != null && !string.IsNullOrEmpty(accountsettingentity.EmailFooterUrl))
                {
                    FooterURL = accountsettingentity.EmailFooterUrl;
                }

                // All spaces are removed from the whole list first, so "First Last(e)" yields
                // UserName "FirstLast" and Email "e".
                string[] ToGroups = sendTo.Replace(" ", "").Trim().Split(';');
                AlertsEntity shareAlert = null;
                shareAlert = objUtilityManager.GetSingleEntity<AlertsEntity>(tenantID, "Alerts", "EventName", "External Share");

                if (shareAlert != null)
                {
                    string strEmailSubject = shareAlert.AlertTitle;
                    string strEmailTemplate = shareAlert.AlertText;
                    #region Generate Notification

                    strEmailTemplate = GenerateNotificationDescriptionShare(tenantID, reportTitle, sendBy, description, shareAlert.AlertText, false);
                    strEmailSubject = GenerateNotificationDescriptionShare(tenantID, reportTitle, sendBy, description, shareAlert.AlertTitle, true);

                    ToGroups = ToGroups.Where(m => !string.IsNullOrEmpty(m.Trim())).ToArray();
                    foreach (string gp in ToGroups)
                    {
                        string strDescription = strEmailTemplate;

                            // Only the parenthesised form is parsed. An entry without '(' throws
                            // on the [1] index, ending the run with false after earlier recipients
                            // were sent.
                            UserName = gp.Split('(')[0];
                            Email = gp.Split('(')[1];
                            Email = Email.Split(')')[0];

                        strDescription = strDescription.Replace("{User Name}", System.Net.WebUtility.HtmlEncode(UserName));
                        strDescription = strDescription.Replace("{Expires In}", "NA");
                        strDescription = strDescription.Replace("{Legal Entity}", "NA");
                        strDescription = strDescription.Replace("{Business Area}", "NA");
                        strDescription = strDescription.Replace("{Cover Sheet URL}", "NA");
                        strDescription = strDescription.Replace("{Counterparty Name}", "NA");
                        objUtilityManager.SendEmailSchedule(FromId, Email, UserName, Email, strEmailSubject, strDescription.Replace("{Task URL}", ""), "", filename, true, strHeader, strFooter, FooterURL, "");
                    }
                    #endregion
                }

                Success = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "ReportManager : SendReportShareSchedule", tenantID, LogPriority.Normal.ToString(), ModuleType.ContractServices.ToString(), LogType.ClassMethodLog.ToString(), reportTitle, sendBy, description, sendTo, filename);
            }

            return Success;
        }

        /// <summary>
        /// Method to Generate Notificated Description
        /// </summary>
        /// <param name="alertText"></param>
        /// <returns></returns>
        private string GenerateNotificationDescriptionShare(string TenantID, string reportTitle, string sendBy, string Comment, string alertText, bool IsSubject)
        {


            // The {Collaboration Of} token becomes "Report" in the subject and "report" in the
            // body. A null template throws here and the caller's catch reports failure.
            if (IsSubject)
                alertText = alertText.Replace("{Collaboration Of}", "Report");
            else
                alertText = alertText.Replace("{Collaboration Of}", "report");

            // Title, sender and comment are HTML-encoded only for the body template, which holds
            // markup; the subject keeps them as typed.
            if (!IsSubject)
            {
                reportTitle = System.Net.WebUtility.HtmlEncode(reportTitle);
                sendBy = System.Net.WebUtility.HtmlEncode(sendBy);
                Comment = System.Net.WebUtility.HtmlEncode(Comment);
            }

            // Encoding comes before substitution, so a title "A<B" is inserted into the body as
            // "A&lt;B" and shows as text.
            alertText = alertText.Replace("{Item Title}", reportTitle);
            alertText = alertText.Replace("{Shared By}", sendBy);
            alertText = alertText.Replace("{Comment}", Comment);

            // The task and document link captions are stripped, leaving those anchors with no
            // visible text in the report email.
            alertText = alertText.Replace(">View Task Details", ">");
            alertText = alertText.Replace(">View Document", ">");

            return alertText;
        }

        /// <summary>
        /// Method to Dispose objects defined
        /// </summary>
        public void Dispose()
        {
            ReportManager o = new ReportManager();
            // Releases the table handler created on demand by the summary method; nothing happens
            // if it was never created.
            if (tbl != null) tbl.Dispose();
        }
    }

}
