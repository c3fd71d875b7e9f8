/*
 * Sends in-app notifications and HTML emails to a request's assignee and requestor when the
 * request changes, and reads request documents and requests by company profile from Azure table
 * storage. Both notify methods follow the same path: load the request, read the account's settings
 * and host URL, pick the site URL from configuration, build a subject and HTML body, then resolve
 * the recipients and create one notification and send one email per resolved entry. They share the
 * class's objUtilityManager, the lazily created objTableStorage and objErrorLog fields. All five
 * methods catch every exception and log it instead of throwing, so a failed call yields null or
 * nothing sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Collections;
using Microsoft.Azure;
using System.Web;
using System.Web.Configuration;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        /// <summary>
        /// Does nothing unless the request has an assignee; the body layout is chosen by category
        /// first and then by categoryname, and each resolved recipient gets both a stored
        /// notification and an email.
        /// </summary>
        public void NotifyUpdatedRequestData(string tenantID, string requestid, string modifiedby,string category,string action,string categoryname)
        {
            try
            {
                RequestEntity objRequests = new RequestEntity();
                // If this returns null, the AssignedTo check below throws and the catch only logs
                // it, so no notification is sent.
                objRequests = GetRequestDetails(tenantID, requestid, "");

                // An unassigned request produces no notification at all, not even to its
                // requestor.
                if (!string.IsNullOrEmpty(objRequests.AssignedTo))
                {

                    //get the email settings of account
                    string dateFormat = "MM/dd/yyyy";
                    // Default sender used unless the account has a notification email and company
                    // branding turned on.
                    string strfromaddress = "no-reply@notifications.example";
                    string eContracts365EmailHeader = "";
                    string eContracts365EmailFooter = "";
                    string eContracts365EmailFooterURL = "";
                    AccountSettingEntity objAccountSettingEntity = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(tenantID, "AccountSetting");

                    // Turns the stored format into a .NET pattern by lowercasing it and then
                    // restoring "MM" for months, e.g. "DD/MM/YYYY" becomes "dd/MM/yyyy"; a null
                    // settings entity keeps "MM/dd/yyyy".
                    if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.DateFormat))
                        dateFormat = objAccountSettingEntity.DateFormat.ToLower().Replace("mm", "MM");

                    // Both conditions must hold: a non-empty NotificationEmail alone does not
                    // change the sender when CompanyBrandingFeature is false.
                    if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.NotificationEmail))
                        if (objAccountSettingEntity.CompanyBrandingFeature)
                            strfromaddress = objAccountSettingEntity.NotificationEmail;

                    if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.EmailHeader))
                        eContracts365EmailHeader = objAccountSettingEntity.EmailHeader;

                    if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.EmailFooter))
                        eContracts365EmailFooter = objAccountSettingEntity.EmailFooter;

                    if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.EmailFooterUrl))
                        eContracts365EmailFooterURL = objAccountSettingEntity.EmailFooterUrl;

                    string hosturl = string.Empty;
                    // HostURL goes into the SPHostUrl query value of the details link; with no
                    // account row it stays empty and the link is still built.
                    AccountsEntity objAccount = objUtilityManager.GetSingleEntityByAccountID<AccountsEntity>(tenantID, "Accounts");
                    if (objAccount != null)
                        hosturl = objAccount.HostURL;
                    
                    NotificationManager notiMgr = new NotificationManager();

                    string notificationsubject="";
                    string notificationbody = "";

                    string SiteUrl = string.Empty;
                    // Cloud service configuration takes precedence; web.config appSettings is the
                    // fallback, and if neither has a value the links start with "/Pipeline"
                    // relative to nothing.
                    if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                        SiteUrl = CloudConfigurationManager.GetSetting("SiteUrl");

                    else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                        SiteUrl = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));

                    // The final else below pairs with this outer check, not with the inner
                    // categoryname chain, so "Metadata" updates skip all the HTML templates.
                    if(category!="Metadata")
                        if (categoryname == "Notes")
                        {
                            string sMsg = "";
                            // Notes layout: the user, the action and the encoded request title in
                            // one sentence, then the category text, then a link that opens the
                            // request details by its RowKey.
                            sMsg = sMsg + "<span style=\"color:rgb(101,101,101);font-family:verdana;font-size:small\">" + HttpUtility.HtmlEncode(modifiedby) + " " + action + " below notes to <span style=\"font-weight: 600;\">" + "'" + HttpUtility.HtmlEncode(objRequests.RequestTitle) + "'" + ".</span></span><br><br><br>" + "<span style=\"padding:11px 31px 3px 0px!important;color:#a6a6a6;font-size:14px\">" + category + "</span>" + "<br><br>"
                                 + "<span class=\"m_-6831321381781306019right-float\"><a href=\"" + SiteUrl + "/Pipeline/RequestDetails?RequestID=" + objRequests.RowKey + "&SPHostUrl=" + hosturl + "\" target=\"_blank\"><font color=\"#44A6D8\">View Request Details</font></a></span><br>";
                            notificationbody = sMsg;
                            // The subject is plain text, so it uses the raw user name and title
                            // rather than the HTML-encoded forms used in the body.
                            notificationsubject = "Request Updated: " + modifiedby + " " +  action + " notes to " + objRequests.RequestTitle + ".";
                        }
                        else if (categoryname == "Requests")
                        {
                            string sMsg = "";
                            // Requests layout puts the category text first, followed by who made
                            // the change and the details link.
                            sMsg = sMsg + "<span style=\"color:rgb(101,101,101);font-family:verdana;font-size:small\">"
                                 + category
                                 + "<br><br><br>" + "<span style=\"padding:11px 31px 3px 0px!important;color:#a6a6a6;font-size:13px\">Updated by</span>: " + HttpUtility.HtmlEncode(modifiedby)
                                 + "<br><br><span class=\"m_-6831321381781306019right-float\"><a href=\"" + SiteUrl + "/Pipeline/RequestDetails?RequestID=" + objRequests.RowKey + "&SPHostUrl=" + hosturl + "\" target=\"_blank\"><font color=\"#44A6D8\">View Request Details</font></a></span><br>";
                            notificationbody = sMsg;
                            notificationsubject = "Request Updated: " + objRequests.RequestTitle + " has been updated by " + modifiedby + ".";
                        }
                        else
                        {
                            string sMsg = "";
                            // Any other categoryname produces a "<category> has been <action> for
                            // Request '<title>'" sentence, then the modifier and the link.
                            sMsg = sMsg + "<span style=\"color:rgb(101,101,101);font-family:verdana;font-size:small\">" + HttpUtility.HtmlEncode(category) + " has been " + action + " for Request <span style=\"font-weight: 600;\">" + "'" + HttpUtility.HtmlEncode(objRequests.RequestTitle) + "'" + ".</span></span><br><br><br>"
                                 + "<span style=\"padding:11px 31px 3px 0px!important;color:#a6a6a6;font-size:13px\">Updated by</span>: " + HttpUtility.HtmlEncode(modifiedby)
                                 + "<br><br><span class=\"m_-6831321381781306019right-float\"><a href=\"" + SiteUrl + "/Pipeline/RequestDetails?RequestID=" + objRequests.RowKey + "&SPHostUrl=" + hosturl + "\" target=\"_blank\"><font color=\"#44A6D8\">View Request Details</font></a></span><br>";
                            notificationbody = sMsg;
                            notificationsubject = "Request Updated: " + objRequests.RequestTitle + " has been updated by " + modifiedby + ".";
                        }

                    else
                    {
                        // For metadata changes the action argument is already the finished body
                        // and is used exactly as passed.
                        notificationbody = action;
                        notificationsubject = "Request Updated: " + objRequests.RequestTitle + " has been updated by " + modifiedby + ".";
                    }
                        

                    // One entity is built once and reused for every recipient; only UserID changes
                    // inside the loop.
                    NotificationsEntity objNotification = new NotificationsEntity();
                    objNotification.ContractID = "";
                    objNotification.RequestID = objRequests.RowKey;
                    // The stored category is categoryname, not the category text that appears in
                    // the body.
                    objNotification.Category = categoryname;
                    // Stored in UTC; the account date format is passed separately to the email
                    // sender.
                    objNotification.NotificationDate = DateTime.UtcNow;
                    objNotification.NotificationTitle = notificationsubject;
                    objNotification.UserDismissed = "No";
                    objNotification.UserViewed = "No";
                    objNotification.Priority = "Low";
                    objNotification.NotificationDescription = notificationbody;

                    //Send the notification to Requestor and Assignee
                    string emailidarray = objRequests.AssignedTo + ";" + objRequests.Requestor;
                    // The table returned below replaces this empty instance; because Hashtable
                    // keys are unique, an assignee who is also the requestor is notified once.
                    Hashtable h = new Hashtable();
                    // Resolves the semicolon-joined assignee and requestor into key/value pairs;
                    // the key becomes the notification's UserID and both key and value are passed
                    // to SendEmail.
                    h = GetUserFromGroupAndUser(tenantID, emailidarray);
                    
                    foreach (DictionaryEntry d in h)
                    {
                        // Reassigned on every pass so each recipient's entity carries the same
                        // body.
                        objNotification.NotificationDescription = notificationbody;
                        objNotification.UserID = d.Key.ToString();
                        // The notification is created before the email, so an exception from
                        // SendEmail stops the loop but leaves this recipient's notification
                        // stored.
                        notiMgr.CreateNotification(tenantID, objNotification);
                        // The whole joined recipient string is also passed along with each single
                        // recipient, and the account header, footer and footer URL default to
                        // empty strings.
                        objUtilityManager.SendEmail(strfromaddress, d.Value.ToString(), d.Key.ToString(), emailidarray, objNotification.NotificationTitle, notificationbody, dateFormat, "", true, eContracts365EmailHeader, eContracts365EmailFooter, eContracts365EmailFooterURL, "");
                    }
                }
            }
            catch (Exception ex)
            {
                //handling exceptions and logging
                if (objErrorLog == null)
                {
                    // Logger is created on first use and kept in the shared field for later calls.
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The request id is logged with the error, since the method has no return value to
                // signal failure.
                objErrorLog.LogError(ex, "RequestManager : NotifyUpdatedRequestData", tenantID, LogPriority.High.ToString(), ModuleType.Requests.ToString(), LogType.Exception.ToString(), requestid);
            }
        }

        /// <summary>
        /// Returns every row of the RequestDocuments table whose partition key equals the account
        /// ID, or null if anything throws.
        /// </summary>
        public IEnumerable<RequestDocumentEntity> GetRequestDocumentAll(string accountID)
        {
            IEnumerable<RequestDocumentEntity> objRequestDocumentEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    // Storage handler is created lazily and shared with the other table-reading
                    // methods of the class.
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable tableStorage = objTableStorage.GetTableReference("RequestDocuments");

                // Creating the table when absent lets a new account get an empty list instead of a
                // missing-table error.
                tableStorage.CreateIfNotExists();

                //creates table query based on account Id

                TableQuery<RequestDocumentEntity> tableQuery = new TableQuery<RequestDocumentEntity>().Where
                        (TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                // Execute query to get all request document for given account id
                objRequestDocumentEntity = tableStorage.ExecuteQuery(tableQuery).ToList();
            }
            catch (Exception ex)
            {
                //handling exceptions and logging
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestDocumentDetailsByRequestID", accountID, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Exception.ToString());
            }
            // Null signals a logged failure, while an account with no documents gets an empty
            // list.
            return objRequestDocumentEntity;
        }

        /// <summary>
        /// Same flow as NotifyUpdatedRequestData, but the body is always the document-style layout
        /// and an action of "Multiple" lists several names taken from category.
        /// </summary>
        public void NotifyUpdatedRequestDataForDocuments(string tenantID, string requestid, string modifiedby, string category, string action, string categoryname)
        {
            try
            {
                RequestEntity objRequests = new RequestEntity();
                objRequests = GetRequestDetails(tenantID, requestid, "");

                // As in the other notify method, nothing is sent when the request has no assignee.
                if (!string.IsNullOrEmpty(objRequests.AssignedTo))
                {

                    //get the email settings of account
                    string dateFormat = "MM/dd/yyyy";
                    string strfromaddress = "no-reply@notifications.example";
                    string eContractsEmailHeader = "";
                    string eContractsEmailFooter = "";
                    string eContractsEmailFooterURL = "";
                    AccountSettingEntity objAccountSettingEntity = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(tenantID, "AccountSetting");

                    // Same format conversion as above, e.g. "MM/DD/YYYY" becomes "MM/dd/yyyy".
                    if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.DateFormat))
                        dateFormat = objAccountSettingEntity.DateFormat.ToLower().Replace("mm", "MM");

                    // The custom sender applies only with company branding enabled.
                    if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.NotificationEmail))
                        if (objAccountSettingEntity.CompanyBrandingFeature)
                            strfromaddress = objAccountSettingEntity.NotificationEmail;

                    if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.EmailHeader))
                        eContractsEmailHeader = objAccountSettingEntity.EmailHeader;

                    if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.EmailFooter))
                        eContractsEmailFooter = objAccountSettingEntity.EmailFooter;

                    if (objAccountSettingEntity != null && !string.IsNullOrEmpty(objAccountSettingEntity.EmailFooterUrl))
                        eContractsEmailFooterURL = objAccountSettingEntity.EmailFooterUrl;

                    string hosturl = string.Empty;
                    // Supplies the SPHostUrl value in the details link.
                    AccountsEntity objAccount = objUtilityManager.GetSingleEntityByAccountID<AccountsEntity>(tenantID, "Accounts");
                    if (objAccount != null)
                        hosturl = objAccount.HostURL;

                    NotificationManager notiMgr = new NotificationManager();

                    string notificationsubject = "";
                    string notificationbody = "";

                    string SiteUrl = string.Empty;
                    // Same site URL lookup order: cloud setting first, then web.config.
                    if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                        SiteUrl = CloudConfigurationManager.GetSetting("SiteUrl");

                    else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                        SiteUrl = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));

                    string sMsg = "";

                    // A single change produces "<category> has been <action> for Request
                    // '<title>'" followed by the modifier and the details link.
                    if (action != "Multiple")
                        sMsg = sMsg + "<span style=\"color:rgb(101,101,101);font-family:verdana;font-size:small\">" + HttpUtility.HtmlEncode(category) + " has been " + action + " for Request <span style=\"font-weight: 600;\">" + "'" + HttpUtility.HtmlEncode(objRequests.RequestTitle) + "'" + ".</span></span><br><br><br>"
                                 + "<span style=\"padding:11px 31px 3px 0px!important;color:#a6a6a6;font-size:13px\">Updated by</span>: " + HttpUtility.HtmlEncode(modifiedby)
                                 + "<br><br><span class=\"m_-6831321381781306019right-float\"><a href=\"" + SiteUrl + "/Pipeline/RequestDetails?RequestID=" + objRequests.RowKey + "&SPHostUrl=" + hosturl + "\" target=\"_blank\"><font color=\"#44A6D8\">View Request Details</font></a></span><br>";
                    else
                    {
                        // For "Multiple", category holds names joined by '~'; e.g. "a.pdf~
                        // b.docx~" yields "a.pdf" and "b.docx", the trailing empty piece being
                        // dropped. Empty pieces are removed before trimming, so a segment of
                        // spaces only is listed as an empty name.
                        var Categoryarray = category.Split('~').Where(u => !String.IsNullOrEmpty(u)).Select(x => x.Trim()).ToArray();
                        // categoryname is inserted here as the plural label, and it is also stored
                        // as the notification category.
                        sMsg = sMsg + "<span style=\"color:rgb(101,101,101);font-family:verdana;font-size:14px;\">Following " + categoryname + " have been added for Request <span style=\"font-weight: 600;\">" + "'" + HttpUtility.HtmlEncode(objRequests.RequestTitle) + "'" + ".</span></span><br><br>";
                        foreach (string i in Categoryarray)
                        {
                            // Each name is HTML-encoded and shown on its own quoted line.
                            sMsg = sMsg + "<div style=\"margin-bottom: 8px;width: 100%;\"><span " + "style=\"color: rgb(101,101,101);font-size: 13px;font-weight: bold;font-family: verdana;\">'" + HttpUtility.HtmlEncode(i) + "'</span></div>";
                        }
                        sMsg = sMsg + "<span style=\"padding:11px 31px 3px 0px!important;color:#a6a6a6;font-size:14px\">Updated by</span>: " + HttpUtility.HtmlEncode(modifiedby)
                                    + "<br><br><span class=\"m_-6831321381781306019right-float\"><a href=\"" + SiteUrl + "/Pipeline/RequestDetails?RequestID=" + objRequests.RowKey + "&SPHostUrl=" + hosturl + "\" target=\"_blank\"><font color=\"#44A6D8\">View Request Details</font></a></span><br>";

                    }

                    notificationbody = sMsg;
                    // The subject is the same for single and multiple changes and does not mention
                    // the action.
                    notificationsubject = "Request Updated: " + objRequests.RequestTitle + " has been updated by " + modifiedby + ".";                       

                    NotificationsEntity objNotification = new NotificationsEntity();
                    objNotification.ContractID = "";
                    objNotification.RequestID = objRequests.RowKey;
                    // The stored category is categoryname.
                    objNotification.Category = categoryname;
                    objNotification.NotificationDate = DateTime.UtcNow;
                    objNotification.NotificationTitle = notificationsubject;
                    objNotification.UserDismissed = "No";
                    objNotification.UserViewed = "No";
                    objNotification.Priority = "Low";
                    objNotification.NotificationDescription = notificationbody;

                    //Send the notification to Requestor and Assignee
                    string emailidarray = objRequests.AssignedTo + ";" + objRequests.Requestor;
                    Hashtable h = new Hashtable();
                    // Recipients are resolved from the assignee and requestor the same way as in
                    // NotifyUpdatedRequestData, with duplicate keys collapsed.
                    h = GetUserFromGroupAndUser(tenantID, emailidarray);

                    foreach (DictionaryEntry d in h)
                    {
                        objNotification.NotificationDescription = notificationbody;
                        objNotification.UserID = d.Key.ToString();
                        // One stored notification per resolved entry, followed by its email.
                        notiMgr.CreateNotification(tenantID, objNotification);
                        objUtilityManager.SendEmail(strfromaddress, d.Value.ToString(), d.Key.ToString(), emailidarray, objNotification.NotificationTitle, notificationbody, dateFormat, "", true, eContractsEmailHeader, eContractsEmailFooter, eContractsEmailFooterURL, "");
                    }
                }
            }
            catch (Exception ex)
            {
                //handling exceptions and logging
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Failures are logged with the request id and nothing is returned.
                objErrorLog.LogError(ex, "RequestManager : NotifyUpdatedRequestDataForDocuments", tenantID, LogPriority.High.ToString(), ModuleType.Requests.ToString(), LogType.Exception.ToString(), requestid);
            }
        }


        /// <summary>
        /// Matches requests whose semicolon-separated CompanyProfile list contains the trimmed
        /// profile; e.g. "Acme; Beta;" splits to "Acme", " Beta", "", the empty piece is dropped,
        /// and trimming makes " Beta" match "Beta".
        /// </summary>
        public IEnumerable<RequestEntity> GetRequestsByCompanyprofileAll(string accountID, string companyprofile)
        {

            IEnumerable<RequestEntity> objRequests = null;
            try
            {
                // A null companyprofile throws here and the caught error makes the method return
                // null.
                companyprofile = companyprofile.Trim();
                // Loads every request of the account and filters in memory rather than in the
                // table query.
                objRequests = GetRequests(accountID);
                // Where is lazy, so this filter runs when the caller enumerates the result,
                // outside this try block. Matching uses case-sensitive string Equals, and requests
                // with a null CompanyProfile never match.
                objRequests = objRequests.Where(c => c.CompanyProfile != null && c.CompanyProfile.Split(';').Where(x => !String.IsNullOrEmpty(x)).Select(x =>  x).Any(x => x.Trim().Equals(companyprofile)));
                
            }
            catch (Exception ex)
            {
                //handling exceptions and logging
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequsetManager : GetRequestsByCompanyprofileAll", accountID, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Exception.ToString(), companyprofile);
            }
            // Null means a logged failure, for example a null companyprofile.
            return objRequests;
        }

        /// <summary>
        /// Builds an account-scoped CompanyProfile filter over the Requests table; the result is
        /// null unless a matched entity was found, and also after any caught exception.
        /// </summary>
        public IEnumerable<RequestEntity> GetRequestByCompanyProfile(string accountID, string companyprofile)
        {

            IEnumerable<RequestEntity> objRequestEntity = null;

            try
            {
                RequestEntity objRequestEntity2 = null;
                string front = companyprofile.Trim();
                if (objTableStorage == null)
                {
                    // Same lazy storage handler as in GetRequestDocumentAll.
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable tableStorage = objTableStorage.GetTableReference("Requests");

                // Creates the Requests table when it does not yet exist.
                tableStorage.CreateIfNotExists();

                // Pairing greater-or-equal with less-or-equal on the same value restricts the
                // match to a CompanyProfile exactly equal to the untrimmed argument.
                string sk1 = TableQuery.GenerateFilterCondition("CompanyProfile", QueryComparisons.GreaterThanOrEqual, companyprofile);
                string sk2 = TableQuery.GenerateFilterCondition("CompanyProfile", QueryComparisons.LessThanOrEqual, companyprofile);
                string companyProfileFilter = TableQuery.CombineFilters(sk1, TableOperators.And, sk2);
                // The partition key limits the filter to the given account's rows.
                string str = TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                        TableOperators.And, companyProfileFilter);

                //creates table query based on account Id and company profile
                TableQuery<ContractsEntity> _tableQuery = new TableQuery<ContractsEntity>().Where(str);

                if (objRequestEntity2 != null)
                {

                    List<RequestEntity> lst = new List<RequestEntity>();
                    lst.Add(objRequestEntity2);
                    // When an entity is set, it is returned as a single-element array.
                    objRequestEntity = lst.ToArray();
                }
            }
            catch (Exception ex)
            {
                //handling exceptions and logging
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The profile value is logged alongside the account ID.
                objErrorLog.LogError(ex, "RequsetManager : GetRequestByCompanyProfile", accountID, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Exception.ToString(), companyprofile);
            }
            // Null is returned both when no entity was found and when an exception was caught.
            return objRequestEntity;
        }        
    }
}
