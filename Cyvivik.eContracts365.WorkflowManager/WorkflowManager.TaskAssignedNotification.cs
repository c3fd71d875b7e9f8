/*
 * Builds and delivers the notifications raised when a workflow task is assigned on a contract,
 * document, amendment or request. SendTaskNotification chooses an alert definition from the object
 * kind and task type, then loads the account's date format, sender and email branding. For
 * contract, document and amendment tasks that are not change requests, it also starts from a
 * built-in HTML card. The card, the alert text and the alert title all go through
 * GenerateNotificationDescriptionTask before object-specific tokens are filled from the matching
 * record. Each assignee resolved from the task's AssignTo value then gets a stored notification
 * and an email, with {Send To} replaced per recipient.
 */
using System;
using System.Linq;
using System.Collections;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Microsoft.WindowsAzure;
using System.Web;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.General;
using System.Web.Configuration;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        /// <summary>
        /// Object selects the record kind: "Contracts", "Documents", "Amendments" or "Requests".
        /// ObjectID is that record's key; for documents it may be a ';'-separated list, and only
        /// its first entry is looked up. The task supplies the account (PartitionKey), the task key
        /// (RowKey), the task type and the assignees. When SendSummary is "Yes", document tasks
        /// linked to a contract can get a cover-sheet link. The method returns nothing; its effects
        /// are the notification rows and emails it creates. It does nothing when the account has no
        /// alert configured for the chosen event.
        /// </summary>
        private void SendTaskNotification(string Object, string ObjectID, WorkflowTaskEntity task, string SendSummary)
        {
            // Source is passed as the last argument of SendEmail. It stays empty for change
            // requests, requests and unrecognised objects. The contract, document and amendment
            // branches below set it to the object kind.
            string Source = "";
            NotificationManager objNotificationManager = new NotificationManager();
            string Title = "";
            string Priority = "";
            string Description = "";
            // The task's partition key identifies the account, and every lookup and write below is
            // scoped to it.
            string Account = task.PartitionKey;
            AlertsEntity objAlerts;

            // A "Change Request" task always falls through to the generic "Task Assigned" alert,
            // as does any Object not listed, including "Requests". Example: Object "Documents"
            // with TaskType "Review" loads the "Document Review" alert. The same object with
            // TaskType "Change Request" loads "Task Assigned".
            if (Object == "Contracts" && task.TaskType != "Change Request")
                objAlerts = objNotificationManager.GetAlertDetailByEventName(Account, "Contract Approval");
            else if (Object == "Documents" && task.TaskType != "Change Request")
                objAlerts = objNotificationManager.GetAlertDetailByEventName(Account, "Document Review");
            else if (Object == "Amendments" && task.TaskType != "Change Request")
                objAlerts = objNotificationManager.GetAlertDetailByEventName(Account, "Amendment Approval");
            else
                objAlerts = objNotificationManager.GetAlertDetailByEventName(Account, "Task Assigned");

            // With no alert definition for the event, no notification is stored and no email is
            // sent to anyone.
            if (objAlerts != null)
            {
                AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
                string strHostURL = string.Empty;
                // The account's HostURL feeds the SPHostUrl query parameter of item links and
                // serves as the base URL for documents stored outside a "Contract Documents"
                // library. It stays empty when the account record is not found.
                AccountsEntity objAccount = objAccountManager.GetAccountDetail(task.PartitionKey);
                if (objAccount != null)
                    strHostURL = objAccount.HostURL;
                // The account settings record is optional. Each setting read from it below is
                // checked for null and emptiness separately, so a missing record leaves every
                // default in place.
                AccountSettingEntity objAccountSetting = objAccountManager.GetAccountSettingDetails(task.PartitionKey);
                // Defaults used when the account has no settings record or leaves a field empty:
                // month/day/year dates, a fixed no-reply sender, and no header, footer or footer
                // URL.
                string strDateFormat = "MM/dd/yyyy";
                string sender = "no-reply@notifications.example";
                string strEmailheader = "";
                string strEmailfooter = "";
                string strEmailfooterurl = "";
                // The stored format is lower-cased and then "mm" is turned back into "MM", because
                // lower-case mm means minutes in .NET format strings. Example: "DD/MM/YYYY"
                // becomes "dd/mm/yyyy" and then "dd/MM/yyyy". A format that uses "MMM" would come
                // out as "MMm", since only the paired letters are restored.
                if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.DateFormat))
                    strDateFormat = objAccountSetting.DateFormat.ToLower().Replace("mm", "MM");
                // The account's own notification address replaces the default sender only when it
                // is set and the company branding feature flag is true. An address set while
                // branding is off has no effect.
                if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.NotificationEmail))
                {
                    if (objAccountSetting.CompanyBrandingFeature == true)
                        sender = objAccountSetting.NotificationEmail;
                }
                // Header, footer and footer URL are each copied only when non-empty. They are
                // handed to SendEmail unchanged.
                if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailHeader))
                {
                    strEmailheader = objAccountSetting.EmailHeader;
                }
                if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailFooter))
                {
                    strEmailfooter = objAccountSetting.EmailFooter;
                }
                if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailFooterUrl))
                {
                    strEmailfooterurl = objAccountSetting.EmailFooterUrl;
                }
                // Source_desp holds the HTML card stored as the in-app notification description.
                // It stays empty for change requests, requests and any other object, which use the
                // alert text instead.
                string Source_desp = "";
                // Document review card: a greeting, the initiator line, document name, type and
                // due date, a review button, and an activity/comment footer. Its tokens {Send To},
                // {Intiator}, {DocumentName}, {DocumentType}, {Dou date}, {Task URL}, {Activity}
                // and {Comment} are matched literally by later Replace calls and by the helper.
                // They must keep this exact spelling and casing, or they will appear as raw text
                // in the message.
                if (Object == "Documents" && task.TaskType != "Change Request")
                {
                    Source_desp = "<table border='0' width='100%' cellspacing='0' cellpadding='0'>"
                    + " <tbody> "
                        + "<tr> "
                            + "<td style='padding: 20px 20px 10px 20px; ' align='center' valign='top' bgcolor='#ffffff'> "
                                + "<table border='0' width='100%' cellspacing='0' cellpadding='0'> "
                                    + "<tbody> "
                                        + "<tr> "
                                            + "<td style='font-family: 'Trebuchet MS', Arial, Helvetica, sans-serif; font-size: 16px; color: #575656; text-align: left; line-height: 16px; width: 605px;' align='left' valign='top' bgcolor='#ffffff'>Hi {Send To},</td> "
                                            + "<td style='font-family: 'Trebuchet MS', Arial, Helvetica, sans-serif; font-size: 16px; color: #575656; text-align: left; line-height: 16px; width: 1px;' align='left' valign='top' bgcolor='#ffffff'>\u00A0</td> "
                                        + "</tr> "
                                        + "<tr> "
                                            + "<td style='font-family: 'Trebuchet MS', Arial, Helvetica, sans-serif; font-size: 13px; color: #646464; text-align: left; line-height: 16px; padding-top: 8px; padding-bottom: 8px; width: 605px;' align='left' valign='top' bgcolor='#ffffff'>{Intiator} has started a workflow.</td> "
                                            + "<td style='font-family: 'Trebuchet MS', Arial, Helvetica, sans-serif; font-size: 13px; color: #646464; text-align: left; line-height: 16px; padding-top: 8px; padding-bottom: 8px; width: 1px;' align='left' valign='top' bgcolor='#ffffff'>\u00A0</td> "
                                        + "</tr> "
                                        + "<tr> "
                                            + "<td style='width: 605px;' align='left' valign='top' bgcolor='#ffffff'> "
                                                + "<table width='100%' cellspacing='0' cellpadding='0'> "
                                                    + "<tbody> "
                                                        + "<tr> "
                                                            + "<td align='left' valign='top' bgcolor='#ffffff'> "
                                                                + "<table width='100%' cellspacing='0' cellpadding='0'> "
                                                                    + "<tbody> "
                                                                        + "<tr> "
                                                                            + "<td style='color: #57ad57; font-size: 24px; font-weight: bold; text-align: left; font-family: Trebuchet MS,Arial,Verdana,sans-serif;' align='center' valign='top' bgcolor='#ffffff'></td> "
                                                                            + "<td align='left' valign='top' bgcolor='#ffffff'> "
                                                                                + "<table width='100%' cellspacing='0' cellpadding='0'> "
                                                                                    + "<tbody> "
                                                                                        + "<tr> "
                                                                                            + "<td style='color: #226db5; font-size: 16px; text-align: left; font-family: Trebuchet MS,Arial,Verdana,sans-serif; padding-bottom: 10px; padding-top: 4px;' align='left' valign='top' bgcolor='#ffffff'>Start reviewing the Document</td> "
                                                                                        + "</tr> "
                                                                                        + "<tr> "
                                                                                            + "<td align='left' valign='top' bgcolor='#ffffff'> "
                                                                                                + "<table width='100%' cellspacing='0' cellpadding='0'> "
                                                                                                    + "<tbody> "
                                                                                                        + "<tr> "
                                                                                                            + "<td style='font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #6a6464; font-size: 11px;' align='left' valign='top' bgcolor='#ffffff'><span style='font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #929292; font-size: 11px;'>Document Name:</span> {DocumentName}</td> "
                                                                                                        + "</tr> "
                                                                                                        + "<tr> "
                                                                                                            + "<td style='font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #6a6464; font-size: 11px;' align='left' valign='top' bgcolor='#ffffff'><span style='font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #929292; font-size: 11px;'>Document Type: </span>{DocumentType}</td> "
                                                                                                        + "</tr> "
                                                                                                        + "<tr> "
                                                                                                            + "<td style='font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #6a6464; font-size: 11px;' align='left' valign='top' bgcolor='#ffffff'><span style='font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #929292; font-size: 11px;'>Due Date:</span> {Dou date}</td> "
                                                                                                        + "</tr> "
                                                                                                    + "</tbody> "
                                                                                                + "</table> "
                                                                                            + "</td> "
                                                                                        + "</tr> "
                                                                                    + "</tbody> "
                                                                                + "</table> "
                                                                            + "</td> "
                                                                            + "<td align='right' valign='middle' bgcolor='#ffffff'> "
                                                                                + "<table width='200' cellspacing='0' cellpadding='0'> "
                                                                                    + "<tbody> "
                                                                                        + "<tr> <td align='center' valign='top' bgcolor='#57ad57'><a style='color: #ffffff; text-decoration: none; font-family: Arial,Helvetica,sans-serif; font-size: 13px; font-weight: normal; line-height: 18px; padding-top: 8px; padding-bottom: 8px; display: block;' title='Review Document' href='{Task URL}'>Review Document Workflow</a></td> "
                                                                                        + "</tr> "
                                                                                    + "</tbody> "
                                                                                + "</table> "
                                                                            + "</td> "
                                                                        + "</tr> "
                                                                    + "</tbody> "
                                                                + "</table> "
                                                            + "</td> "
                                                            + "<td style='width: 1px;' align='left' valign='top' bgcolor='#ffffff'>\u00A0</td> "
                                                        + "</tr> "
                                                    + "</tbody> "
                                                + "</table> "
                                            + "</td> "
                                        + "</tr> "
                                        + "<tr> "
                                            + "<td style='padding-top: 10px; padding-bottom: 10px;' align='left' valign='top' bgcolor='ffffff'> "
                                                + "<table width='100%' cellspacing='0' cellpadding='0'> "
                                                    + "<tbody> "
                                                        + "<tr> "
                                                            + "<td style='font-size: 0%;' bgcolor='#acacac' width='1' height='2'>\u00A0</td> "
                                                        + "</tr> "
                                                    + "</tbody> "
                                                + "</table> "
                                            + "</td> "
                                        + "</tr> "
                                        + "<tr> "
                                            + "<td style='font-family: Arial,Helvetica,sans-serif; font-size: 11px; color: #9a9a9a; text-align: left; padding-right: 20px; padding-left: 20px; padding-bottom: 10px;' align='center' valign='top' bgcolor='#ffffff'> "
                                                + "<table width='100%' cellspacing='0' cellpadding='0'> "
                                                    + "<tbody> "
                                                        + "<tr> "
                                                            + "<td style='color: #226db5; font-weight: bold; font-size: 16px; text-align: left; font-family: Arial,Verdana,sans-serif; padding-bottom: 8px;' align='left' valign='top' bgcolor='#ffffff'>Recent Comments & Activities</td> "
                                                        + "</tr> "
                                                        + "<tr> "
                                                            + "<td style='font-family: Trebuchet MS,Arial,Helvetica,sans-serif; font-size: 11px; color: #646464; text-align: left; line-height: 15px; padding-bottom: 5px;' align='left' valign='top' bgcolor='#ffffff'><u>Activity</u> : {Activity}</td> "
                                                        + "</tr> "
                                                        + "<tr> "
                                                            + "<td style='font-family: Trebuchet MS,Arial,Helvetica,sans-serif; font-size: 11px; color: #646464; text-align: left; line-height: 15px; padding-bottom: 5px;' align='left' valign='top' bgcolor='#ffffff'><u>Comment</u> : {Comment}</td> "
                                                        + "</tr> "
                                                    + "</tbody> "
                                                + "</table> "
                                            + "</td> "
                                        + "</tr> "
                                    + "</tbody> "
                                + "</table>";
                    // The card goes through GenerateNotificationDescriptionTask with the same
                    // arguments used for the alert text further down. This gives both strings the
                    // same helper substitutions before the document branch fills the
                    // document-specific tokens.
                    Source_desp = GenerateNotificationDescriptionTask(Object, ObjectID, task, Source_desp, false, strDateFormat, strHostURL, "");
                }

                else if (Object == "Contracts" && task.TaskType != "Change Request")
                {
                    // Contract approval card with the same greeting and footer as the document
                    // card. Its body shows {Contract Name}, {CounterpartyName} and {Dou date},
                    // plus a "View Contract Record" button whose href is the {Item URL} token. The
                    // contract branch below fills {Contract Name}, {CounterpartyName} and {Item
                    // URL} after the helper has run.
                    Source_desp = "<table border=\"0\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\">"
                + " <tbody> "
                    + "<tr> "
                        + "<td style=\"padding: 20px 20px 10px 20px; \" align=\"center\" valign=\"top\" bgcolor=\"#ffffff\"> "
                            + "<table border=\"0\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                + "<tbody> "
                                    + "<tr style=\"height: 16px;\"> "
                                        + "<td style=\"font-family: 'Trebuchet MS', Arial, Helvetica, sans-serif; font-size: 16px; color: #575656; text-align: left; line-height: 16px; height: 16px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\">Hi {Send To},</td> "
                                    + "</tr> "
                                    + "<tr style=\"height: 16px;\"> "
                                        + "<td style=\"font-family: 'Trebuchet MS', Arial, Helvetica, sans-serif; font-size: 13px; color: #646464; text-align: left; line-height: 16px; padding-top: 8px; padding-bottom: 8px; height: 16px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\">{Intiator} has started a workflow.</td> "
                                    + "</tr> "
                                    + "<tr style=\"height: 98px;\"> "
                                        + "<td style=\"height: 98px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"> "
                                            + "<table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                                + "<tbody> "
                                                    + "<tr> "
                                                        + "<td align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"> "
                                                            + "<table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                                                + "<tbody> "
                                                                    + "<tr> "
                                                                        + "<td style=\"color: #57ad57; font-size: 24px; font-weight: bold; text-align: left; font-family: Trebuchet MS,Arial,Verdana,sans-serif;\" align=\"center\" valign=\"top\" bgcolor=\"#ffffff\"></td> "
                                                                        + "<td align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"> "
                                                                            + "<table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                                                                + "<tbody> "
                                                                                    + "<tr> <td style=\"color: #226db5; font-size: 16px; text-align: left; font-family: Trebuchet MS,Arial,Verdana,sans-serif; padding-bottom: 10px; padding-top: 4px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\">Start viewing the Contract Record</td> </tr> <tr> <td align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"> <table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                                                                + "<tbody> "
                                                                                    + "<tr> <td style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #6a6464; font-size: 11px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"><span style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #929292; font-size: 11px;\">Contract Record Name:</span> {Contract Name}</td> </tr> <tr> <td style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #6a6464; font-size: 11px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"><span style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #929292; font-size: 11px;\">Counterparty:</span> {CounterpartyName}</td> </tr> <tr> <td style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #6a6464; font-size: 11px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"><span style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #929292; font-size: 11px;\">Due Date:</span> {Dou date}</td> </tr> </tbody> </table> </td> </tr> </tbody> </table> </td> </tr> </tbody> </table> </td> <td align=\"right\" valign=\"middle\" bgcolor=\"#ffffff\"> <table width=\"200\" cellspacing=\"0\" cellpadding=\"0\"> <tbody> <tr> <td align=\"center\" valign=\"top\" bgcolor=\"#57ad57\"><a style=\"color: #ffffff; text-decoration: none; font-family: Arial,Helvetica,sans-serif; font-size: 13px; font-weight: normal; line-height: 18px; padding-top: 8px; padding-bottom: 8px; display: block;\" title=\"View Contract Details\" href=\"{Item URL}\">View Contract Record</a></td> </tr> </tbody> </table> </td> </tr> </tbody> </table> "
                                        + "</td> "
                                    + "</tr> "
                                    + "<tr style=\"height: 18px;\"> "
                                        + "<td style=\"height: 18px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\">\u00A0</td> "
                                    + "</tr> "
                                + "</tbody> "
                            + "</table> "
                        + "</td> "
                    + "</tr> "
                    + "<tr> "
                        + "<td style=\"padding-top: 10px; padding-bottom: 10px;\" align=\"left\" valign=\"top\" bgcolor=\"ffffff\"> "
                            + "<table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                + "<tbody> "
                                    + "<tr> "
                                        + "<td style=\"font-size: 0%;\" bgcolor=\"#acacac\" width=\"1\" height=\"2\">\u00A0</td> "
                                    + "</tr> "
                                + "</tbody> "
                            + "</table> "
                        + "</td> "
                    + "</tr> "
                    + "<tr> "
                        + "<td style=\"font-family: Arial,Helvetica,sans-serif; font-size: 11px; color: #9a9a9a; text-align: left; padding-right: 20px; padding-left: 20px; padding-bottom: 10px;\" align=\"center\" valign=\"top\" bgcolor=\"#ffffff\"> "
                            + "<table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                + "<tbody> "
                                    + "<tr> "
                                        + "<td style=\"color: #226db5; font-weight: bold; font-size: 16px; text-align: left; font-family: Arial,Verdana,sans-serif; padding-bottom: 8px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\">Recent Comments & Activities</td> "
                                    + "</tr> "
                                    + "<tr> "
                                        + "<td style=\"font-family: Trebuchet MS,Arial,Helvetica,sans-serif; font-size: 11px; color: #646464; text-align: left; line-height: 15px; padding-bottom: 5px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"><u>Activity</u> : {Activity}</td> "
                                    + "</tr> "
                                    + "<tr> "
                                        + "<td style=\"font-family: Trebuchet MS,Arial,Helvetica,sans-serif; font-size: 11px; color: #646464; text-align: left; line-height: 15px; padding-bottom: 5px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"><u>Comment</u> : {Comment}</td> "
                                    + "</tr> "
                                + "</tbody> "
                            + "</table> "
                        + "</td> "
                    + "</tr> "
                + "</tbody> "
            + "</table>";
                    // Same helper pass as for the document card, so any token the helper handles
                    // is filled before the contract-specific replacements below.
                    Source_desp = GenerateNotificationDescriptionTask(Object, ObjectID, task, Source_desp, false, strDateFormat, strHostURL, "");
                }
                else if (Object == "Amendments" && task.TaskType != "Change Request")
                {
                    // Amendment approval card, using the same markup and tokens as the contract
                    // card. In the amendment branch, {Contract Name}, {CounterpartyName} and {Item
                    // URL} are filled from the parent contract of the amendment rather than from
                    // the amendment itself.
                    Source_desp = "<table border=\"0\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\">"
                + " <tbody> "
                    + "<tr> "
                        + "<td style=\"padding: 20px 20px 10px 20px; \" align=\"center\" valign=\"top\" bgcolor=\"#ffffff\"> "
                            + "<table border=\"0\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                + "<tbody> "
                                    + "<tr style=\"height: 16px;\"> "
                                        + "<td style=\"font-family: 'Trebuchet MS', Arial, Helvetica, sans-serif; font-size: 16px; color: #575656; text-align: left; line-height: 16px; height: 16px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\">Hi {Send To},</td> "
                                    + "</tr> "
                                    + "<tr style=\"height: 16px;\"> "
                                        + "<td style=\"font-family: 'Trebuchet MS', Arial, Helvetica, sans-serif; font-size: 13px; color: #646464; text-align: left; line-height: 16px; padding-top: 8px; padding-bottom: 8px; height: 16px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\">{Intiator} has started a workflow.</td> "
                                    + "</tr> "
                                    + "<tr style=\"height: 98px;\"> "
                                        + "<td style=\"height: 98px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"> "
                                            + "<table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                                + "<tbody> "
                                                    + "<tr> "
                                                        + "<td align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"> "
                                                            + "<table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                                                + "<tbody> "
                                                                    + "<tr> "
                                                                        + "<td style=\"color: #57ad57; font-size: 24px; font-weight: bold; text-align: left; font-family: Trebuchet MS,Arial,Verdana,sans-serif;\" align=\"center\" valign=\"top\" bgcolor=\"#ffffff\"></td> "
                                                                        + "<td align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"> "
                                                                            + "<table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                                                                + "<tbody> "
                                                                                    + "<tr> <td style=\"color: #226db5; font-size: 16px; text-align: left; font-family: Trebuchet MS,Arial,Verdana,sans-serif; padding-bottom: 10px; padding-top: 4px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\">Start viewing the Contract Record</td> </tr> <tr> <td align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"> <table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                                                                + "<tbody> "
                                                                                    + "<tr> <td style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #6a6464; font-size: 11px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"><span style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #929292; font-size: 11px;\">Contract Record Name:</span> {Contract Name}</td> </tr> <tr> <td style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #6a6464; font-size: 11px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"><span style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #929292; font-size: 11px;\">Counterparty:</span> {CounterpartyName}</td> </tr> <tr> <td style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #6a6464; font-size: 11px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"><span style=\"font-family: Trebuchet MS,Arial,Verdana,sans-serif; color: #929292; font-size: 11px;\">Due Date:</span> {Dou date}</td> </tr> </tbody> </table> </td> </tr> </tbody> </table> </td> </tr> </tbody> </table> </td> <td align=\"right\" valign=\"middle\" bgcolor=\"#ffffff\"> <table width=\"200\" cellspacing=\"0\" cellpadding=\"0\"> <tbody> <tr> <td align=\"center\" valign=\"top\" bgcolor=\"#57ad57\"><a style=\"color: #ffffff; text-decoration: none; font-family: Arial,Helvetica,sans-serif; font-size: 13px; font-weight: normal; line-height: 18px; padding-top: 8px; padding-bottom: 8px; display: block;\" title=\"View Contract Details\" href=\"{Item URL}\">View Contract Record</a></td> </tr> </tbody> </table> </td> </tr> </tbody> </table> "
                                        + "</td> "
                                    + "</tr> "
                                    + "<tr style=\"height: 18px;\"> "
                                        + "<td style=\"height: 18px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\">\u00A0</td> "
                                    + "</tr> "
                                + "</tbody> "
                            + "</table> "
                        + "</td> "
                    + "</tr> "
                    + "<tr> "
                        + "<td style=\"padding-top: 10px; padding-bottom: 10px;\" align=\"left\" valign=\"top\" bgcolor=\"ffffff\"> "
                            + "<table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                + "<tbody> "
                                    + "<tr> "
                                        + "<td style=\"font-size: 0%;\" bgcolor=\"#acacac\" width=\"1\" height=\"2\">\u00A0</td> "
                                    + "</tr> "
                                + "</tbody> "
                            + "</table> "
                        + "</td> "
                    + "</tr> "
                    + "<tr> "
                        + "<td style=\"font-family: Arial,Helvetica,sans-serif; font-size: 11px; color: #9a9a9a; text-align: left; padding-right: 20px; padding-left: 20px; padding-bottom: 10px;\" align=\"center\" valign=\"top\" bgcolor=\"#ffffff\"> "
                            + "<table width=\"100%\" cellspacing=\"0\" cellpadding=\"0\"> "
                                + "<tbody> "
                                    + "<tr> "
                                        + "<td style=\"color: #226db5; font-weight: bold; font-size: 16px; text-align: left; font-family: Arial,Verdana,sans-serif; padding-bottom: 8px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\">Recent Comments & Activities</td> "
                                    + "</tr> "
                                    + "<tr> "
                                        + "<td style=\"font-family: Trebuchet MS,Arial,Helvetica,sans-serif; font-size: 11px; color: #646464; text-align: left; line-height: 15px; padding-bottom: 5px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"><u>Activity</u> : {Activity}</td> "
                                    + "</tr> "
                                    + "<tr> "
                                        + "<td style=\"font-family: Trebuchet MS,Arial,Helvetica,sans-serif; font-size: 11px; color: #646464; text-align: left; line-height: 15px; padding-bottom: 5px;\" align=\"left\" valign=\"top\" bgcolor=\"#ffffff\"><u>Comment</u> : {Comment}</td> "
                                    + "</tr> "
                                + "</tbody> "
                            + "</table> "
                        + "</td> "
                    + "</tr> "
                + "</tbody> "
            + "</table>";
                    // Helper pass for the amendment card. The amendment branch then fills the
                    // remaining contract and counterparty tokens.
                    Source_desp = GenerateNotificationDescriptionTask(Object, ObjectID, task, Source_desp, false, strDateFormat, strHostURL, "");
                }

                // The alert's own text and title are expanded here, before the object branches
                // run, so tokens the helper leaves untouched can still be replaced below. The
                // title call passes true and the description calls pass false for the same flag.
                Description = GenerateNotificationDescriptionTask(Object, ObjectID, task, objAlerts.AlertText, false, strDateFormat, strHostURL, "");
                Title = GenerateNotificationDescriptionTask(Object, ObjectID, task, objAlerts.AlertTitle, true, strDateFormat, strHostURL, "");
                // The priority is read from the alert, but the stored notification below gets its
                // own fixed priority value.
                Priority = objAlerts.Priority;

                // TaskButton may hold {0} format slots that string.Format fills with the task key
                // when the email is sent. SummaryText is appended to the email body only when a
                // cover-sheet link is built.
                string TaskButton = "";
                string SummaryText = "";
                string strSiteURL = string.Empty;
                // strSiteURL starts empty, so this first check always passes and the cloud
                // configuration setting "SiteUrl" is read first. When that yields nothing, the
                // web.config AppSettings entry of the same name is used. An empty result makes
                // every link below a relative path.
                if (string.IsNullOrEmpty(strSiteURL))
                    strSiteURL = Microsoft.Azure.CloudConfigurationManager.GetSetting("SiteUrl");
                if (string.IsNullOrEmpty(strSiteURL))
                    strSiteURL = System.Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));

                // One notification entity is prepared and reused for every recipient. Its SeriesID
                // is generated once here, so all copies created in the loop carry the same series
                // key.
                NotificationsEntity objNotification = new NotificationsEntity();
                objNotification.ContractID = "";
                objNotification.SeriesID = objTableStorage.GenerateRowKey();

                // Only the holder matching Object is filled. objContract can also be loaded by the
                // document and amendment branches, for summary links and parent-contract details.
                ContractsEntity objContract = null;
                DocumentEntity objDocument = null;
                RequestEntity objRequest = null;
                AmendmentsEntity objAmendment = null;
                // Contract tasks: the title is filled from the contract record, and both the alert
                // text and the card get the contract name, counterparty and details link.
                if (Object == "Contracts")
                {
                    if (task.TaskType != "Change Request")
                    {
                        Source = "Contracts";
                    }
                    ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                    // ObjectID is used directly as the contract key. The other filter arguments
                    // are passed empty.
                    objContract = objContractManager.GetContractDetails(task.PartitionKey, "", ObjectID,"","");
                    // The title is plain text, so it receives the raw contract title. Both {Item
                    // Title} and {Item URL} become that title, because a title line carries no
                    // link.
                    Title = Title.Replace("{Item Title}", objContract.ContractTitle);
                    Title = Title.Replace("{Item URL}", objContract.ContractTitle);

                    // Values placed into HTML are HTML-encoded. Example: a title "A & B" becomes
                    // "A &amp; B" in the description and the card, while the title keeps "A & B".
                    Description = Description.Replace("{Item Title}", HttpUtility.HtmlEncode(objContract.ContractTitle));
                    Source_desp = Source_desp.Replace("{Item Title}", HttpUtility.HtmlEncode(objContract.ContractTitle));
                    Description = Description.Replace("{Contract Name}", HttpUtility.HtmlEncode(objContract.ContractTitle));
                    Source_desp = Source_desp.Replace("{Contract Name}", HttpUtility.HtmlEncode(objContract.ContractTitle));
                    Description = Description.Replace("{CounterpartyName}", HttpUtility.HtmlEncode(objContract.Counterparty));
                    Source_desp = Source_desp.Replace("{CounterpartyName}", HttpUtility.HtmlEncode(objContract.Counterparty));
                    Description = Description.Replace("{Item URL}", strSiteURL + "/Contracts/ContractDetails?ContractID=" + objContract.RowKey + "&SPHostUrl=" + strHostURL);
                    Source_desp = Source_desp.Replace("{Item URL}", strSiteURL + "/Contracts/ContractDetails?ContractID=" + objContract.RowKey + "&SPHostUrl=" + strHostURL);
                    // This links the stored notification to the contract, so it can be found by
                    // contract.
                    objNotification.ContractID = ObjectID;
                    // The approve and reject links differ only in their Status value. They are
                    // substituted into the alert description only: the built-in card has no
                    // {Approve} or {Reject} tokens.
                    string TaskUrl = strSiteURL + "/General/EmailTask?Account=" + Account + "&Type=Workflow&TaskID=" + task.RowKey + "&Status=Approved"; //Contract Approval Workflow
                    string RejectTaskUrl = strSiteURL + "/General/EmailTask?Account=" + Account + "&Type=Workflow&TaskID=" + task.RowKey + "&Status=Rejected"; //Contract Approval Workflow
                    Description = Description.Replace("{Approve}", TaskUrl);
                    Description = Description.Replace("{Reject}", RejectTaskUrl);
                }
                else if (Object == "Documents")
                {
                    // Document tasks report "Documents" as their source unless they are change
                    // requests.
                    if (task.TaskType != "Change Request")
                    {
                        Source = "Documents";
                    }
                    DocumentManager.DocumentManager objDocumentManager = new DocumentManager.DocumentManager();

                    // ObjectID can carry several document keys separated by ';'. Example: "D1;D2"
                    // splits into two parts, so only "D1" is looked up. A single key "D1" takes
                    // the else branch.
                    if (ObjectID.Split(';').Length > 1)
                    {
                        objDocument = objDocumentManager.GetDocumentDetails(task.PartitionKey, ObjectID.Split(';').First());

                        // tempButton is an anchor showing the encoded document name. Its href is
                        // filled once the document URL has been worked out.
                        string tempButton = "<a href='{Item URL}'>" + HttpUtility.HtmlEncode(objDocument.DocumentName) + "</a>";
                        Description = Description.Replace("{DocumentName}", HttpUtility.HtmlEncode(objDocument.DocumentName));
                        Source_desp = Source_desp.Replace("{DocumentName}", HttpUtility.HtmlEncode(objDocument.DocumentName));

                        // A document type of "0", null or empty is shown as "-". Any other value
                        // is HTML-encoded.
                        if (objDocument.DocumentType != "0" && objDocument.DocumentType != null && objDocument.DocumentType != "")
                        {
                            Description = Description.Replace("{DocumentType}", HttpUtility.HtmlEncode(objDocument.DocumentType));
                            Source_desp = Source_desp.Replace("{DocumentType}", HttpUtility.HtmlEncode(objDocument.DocumentType));
                        }
                        else
                        {
                            Description = Description.Replace("{DocumentType}", "-");
                            Source_desp = Source_desp.Replace("{DocumentType}", "-");
                        }

                        // {SiteUrl} and {accID} are substituted only on this multi-document path.
                        // On the single-document path they stay untouched after the helper pass.
                        Description = Description.Replace("{SiteUrl}", strSiteURL);
                        Source_desp = Source_desp.Replace("{SiteUrl}", strSiteURL);
                        Description = Description.Replace("{accID}", Account);
                        Source_desp = Source_desp.Replace("{accID}", Account);

                        // Title tokens get the raw document name. Description and card tokens get
                        // the encoded name.
                        Title = Title.Replace("{Item Title}", objDocument.DocumentName);
                        Description = Description.Replace("{Item Title}", HttpUtility.HtmlEncode(objDocument.DocumentName));
                        Source_desp = Source_desp.Replace("{Item Title}", HttpUtility.HtmlEncode(objDocument.DocumentName));

                        Title = Title.Replace("{Item URL}", objDocument.DocumentName);

                        string DocURL = objDocument.DocumentUrl;
                        int indexURL = DocURL.IndexOf("Contract Documents");
                        if (indexURL > -1)
                        {
                            DocURL = DocURL.Substring(0, indexURL);
                            DocURL = DocURL.Substring(0, DocURL.LastIndexOf("/"));
                        }
                        else
                            DocURL = strHostURL;


                        // The extension is the text after the last '.' in the URL and is compared
                        // case-sensitively. Example: "Report.v2.docx" yields "docx", which
                        // matches, while "A.DOCX" does not. A URL with no dot yields the whole
                        // URL, which never matches.
                        string[] officeDocType = { "doc", "xls", "ppt", "docx", "xlsx", "pptx", "dotx" };
                        if (officeDocType.Contains(objDocument.DocumentUrl.Split('.').Last()))
                        {
                            // Office files open through the WopiFrame viewer page under the
                            // derived base, with the full document URL as sourcedoc. Any other
                            // file links straight to its stored URL, and the base computed above
                            // is then discarded.
                            DocURL = DocURL + "/_layouts/WopiFrame.aspx?sourcedoc=" + objDocument.DocumentUrl + "&action=default";
                        }
                        else
                        {
                            DocURL = objDocument.DocumentUrl;
                        }

                        // The URL is attribute-encoded because it is placed inside href attributes
                        // in both strings.
                        Description = Description.Replace("{Item URL}", HttpUtility.HtmlAttributeEncode(DocURL));
                        Source_desp = Source_desp.Replace("{Item URL}", HttpUtility.HtmlAttributeEncode(DocURL));

                        // The anchor gets the same encoded URL, and then it replaces any
                        // {DocumentName} still present.
                        tempButton = tempButton.Replace("{Item URL}", HttpUtility.HtmlAttributeEncode(DocURL));
                        Description = Description.Replace("{DocumentName}", tempButton);
                        Source_desp = Source_desp.Replace("{DocumentName}", tempButton);
                        // With summaries requested and the document tied to a contract, the
                        // contract is loaded here. The shared contract-link block after both
                        // document paths loads it again and builds the summary link.
                        if (SendSummary == "Yes" && objDocument.ContractID != null && objDocument.ContractID != "")
                        {
                            ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                            objContract = objContractManager.GetContractDetails(task.PartitionKey, "", objDocument.ContractID,"","");
                        }
                    }
                    else
                    {
                        // With a single key, the whole ObjectID is the document key.
                        objDocument = objDocumentManager.GetDocumentDetails(task.PartitionKey, ObjectID);

                        Title = Title.Replace("{Item Title}", objDocument.DocumentName);
                        Description = Description.Replace("{Item Title}", HttpUtility.HtmlEncode(objDocument.DocumentName));
                        Source_desp = Source_desp.Replace("{Item Title}", HttpUtility.HtmlEncode(objDocument.DocumentName));


                        string tempButton = "<a href='{Item URL}'>" + HttpUtility.HtmlEncode(objDocument.DocumentName) + "</a>";

                        // The same document-type rule as the multi-document path: "0", null or
                        // empty is shown as "-".
                        if (objDocument.DocumentType != "0" && objDocument.DocumentType != null && objDocument.DocumentType != "")
                        {
                            Description = Description.Replace("{DocumentType}", HttpUtility.HtmlEncode(objDocument.DocumentType));
                            Source_desp = Source_desp.Replace("{DocumentType}", HttpUtility.HtmlEncode(objDocument.DocumentType));
                        }
                        else
                        {
                            Description = Description.Replace("{DocumentType}", "-");
                            Source_desp = Source_desp.Replace("{DocumentType}", "-");
                        }
                        // In the title, {Item URL} is filled with the document name, as on the
                        // other path.
                        Title = Title.Replace("{Item URL}", objDocument.DocumentName);

                        // The base URL is derived the same way as on the multi-document path: cut
                        // before "Contract Documents" and trim the trailing slash, or fall back to
                        // the host URL.
                        string DocURL = objDocument.DocumentUrl;
                        int indexURL = DocURL.IndexOf("Contract Documents");
                        if (indexURL > -1)
                        {
                            DocURL = DocURL.Substring(0, indexURL);
                            DocURL = DocURL.Substring(0, DocURL.LastIndexOf("/"));
                        }
                        else
                            DocURL = strHostURL;


                        string[] officeDocType = { "doc", "xls", "ppt", "docx", "xlsx", "pptx", "dotx" };
                        if (officeDocType.Contains(objDocument.DocumentUrl.Split('.').Last()))
                        {
                            DocURL = DocURL + "/_layouts/WopiFrame.aspx?sourcedoc=" + objDocument.DocumentUrl + "&action=default";
                        }
                        else
                        {
                            // Only on this path are spaces in a non-Office URL escaped. Example:
                            // ".../My File.pdf" becomes ".../My%20File.pdf". No other characters
                            // are changed.
                            DocURL = objDocument.DocumentUrl;
                            DocURL = DocURL.Replace(" ", "%20");
                        }

                        Description = Description.Replace("{Item URL}", HttpUtility.HtmlAttributeEncode(DocURL));
                        Source_desp = Source_desp.Replace("{Item URL}", HttpUtility.HtmlAttributeEncode(DocURL));
                        tempButton = tempButton.Replace("{Item URL}", HttpUtility.HtmlAttributeEncode(DocURL));

                        // Here {DocumentName} is still present, so it becomes the clickable anchor
                        // rather than plain text.
                        Description = Description.Replace("{DocumentName}", tempButton);
                        Source_desp = Source_desp.Replace("{DocumentName}", tempButton);
                    }
                    // A document linked to a contract ties the notification to that contract.
                    // Standalone documents keep the empty ContractID set earlier.
                    if (!string.IsNullOrEmpty(objDocument.ContractID))
                    {
                        objNotification.ContractID = objDocument.ContractID;
                        if (SendSummary == "Yes" && objDocument.ContractID != null && objDocument.ContractID != "")
                        {
                            ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                            // The cover-sheet link is added only when the contract exists and has
                            // a non-empty SummeryBlobURL. The URL is path-encoded, so spaces
                            // become %20. SummaryText is appended to the email body only and is
                            // not added to the stored notification.
                            objContract = objContractManager.GetContractDetails(task.PartitionKey, "", objDocument.ContractID,"","");
                            if (objContract != null)
                            {
                                if (objContract.SummeryBlobURL != null && objContract.SummeryBlobURL != "")
                                {
                                    SummaryText = "<br/><br/><table cellpadding=\"0\" cellspacing=\"0\" style=\"width: 100%;\"><tbody><tr><td style=\"width: 100%;\" align=\"left\"><b>To see the Cover Sheet of contract record </b><a style=\"text-decoration: none; color: #0072c6; \" href=\"" + HttpUtility.UrlPathEncode(objContract.SummeryBlobURL) + "\">Click here</a>.</td></tr></tbody></table>";
                                }
                            }
                        }
                    }
                    // The review-complete link uses Status=Reviewed. Only the alert description
                    // can contain {CompleteReview}.
                    string TaskUrl = strSiteURL + "/General/EmailTask?Account=" + Account + "&Type=Workflow&TaskID=" + task.RowKey + "&Status=Reviewed"; //Document Review Workflow
                    Description = Description.Replace("{CompleteReview}", TaskUrl);
                }
                else if (Object == "Requests")
                {
                    // Request tasks set no Source and use no built-in card. Their notification
                    // description is always the expanded alert text.
                    objRequest = GetRequestDetails(task.PartitionKey, ObjectID, "");
                    Title = Title.Replace("{Item Title}", objRequest.RequestTitle);
                    Description = Description.Replace("{Item Title}", HttpUtility.HtmlEncode(objRequest.RequestTitle));
                    Title = Title.Replace("{Item URL}", objRequest.RequestTitle);
                    // The item link points to the request details page, with the account host URL
                    // passed as SPHostUrl.
                    Description = Description.Replace("{Item URL}", strSiteURL + "/Pipeline/RequestDetails?RequestID=" + objRequest.RowKey + "&SPHostUrl=" + strHostURL);
                    // The notification is linked to the request instead of a contract, so
                    // ContractID stays empty.
                    objNotification.RequestID = objRequest.RowKey;
                    if (task.TaskType != "Change Request")
                    {
                        // The button block has two {0} slots, one in the approve link and one in
                        // the reject link. Both are filled with the task key at send time.
                        // Example: task key "T7" gives ...TaskID=T7&Status=Approved and
                        // ...TaskID=T7&Status=Rejected. For a change request the block stays
                        // empty, so nothing is appended.
                        TaskButton = "<br/><br/><table cellpadding=\"0\" cellspacing=\"0\" style=\"width: 100%;\"><tbody><tr><td style=\"width: 100%;\" align=\"left\"><b>Completed this Task?</b><br/><a style=\"text-decoration: none; color: #0072c6;\" href=\"" + strSiteURL + "/General/EmailTask?Account=" + Account + "&Type=Workflow&TaskID={0}&Status=Approved\">Click here </a>to confirm that you've Approved this Request.<br/><a style=\"text-decoration: none; color: #0072c6;\" href=\"" + strSiteURL + "/General/EmailTask?Account=" + Account + "&Type=Workflow&TaskID={0}&Status=Rejected\"> Click here </a>to inform that you've Rejected this Request.</td></tr></tbody></table>";
                    }
                    else
                    {
                        TaskButton = "";
                    }
                }
                else if (Object == "Amendments")
                {
                    // Amendment tasks: the title uses the amendment title, while the description
                    // and the card are mostly filled from the parent contract found through the
                    // amendment's ContractID.
                    objAmendment = GetAmendmentDetails(task.PartitionKey, ObjectID);
                    Title = Title.Replace("{Item Title}", objAmendment.AmendmentTitle);
                    Title = Title.Replace("{Item URL}", objAmendment.AmendmentTitle);
                    objNotification.ContractID = objAmendment.ContractID;
                    if (task.TaskType != "Change Request")
                    {
                        Source = "Amendments";
                    }
                    ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                    objContract = objContractManager.GetContractDetails(task.PartitionKey, "", objAmendment.ContractID,"","");
                    // {Contract Record title} is replaced only in the title, with the parent
                    // contract's raw title.
                    Title = Title.Replace("{Contract Record title}", objContract.ContractTitle);
                    Description = Description.Replace("{Item Title}", HttpUtility.HtmlEncode(objContract.ContractTitle));
                    Source_desp = Source_desp.Replace("{Item Title}", HttpUtility.HtmlEncode(objContract.ContractTitle));
                    Description = Description.Replace("{Contract Name}", HttpUtility.HtmlEncode(objContract.ContractTitle));
                    Source_desp = Source_desp.Replace("{Contract Name}", HttpUtility.HtmlEncode(objContract.ContractTitle));
                    Description = Description.Replace("{AmendmentType}", HttpUtility.HtmlEncode(objAmendment.AmendmentType));
                    Source_desp = Source_desp.Replace("{AmendmentType}", HttpUtility.HtmlEncode(objAmendment.AmendmentType));
                    // An empty counterparty on the parent contract is shown as "[Not Available]".
                    // Any other value is HTML-encoded.
                    if (objContract.Counterparty != "")
                    {
                        Description = Description.Replace("{CounterpartyName}", HttpUtility.HtmlEncode(objContract.Counterparty));
                        Source_desp = Source_desp.Replace("{CounterpartyName}", HttpUtility.HtmlEncode(objContract.Counterparty));
                    }
                    else
                    {
                        Description = Description.Replace("{CounterpartyName}", "[Not Available]");
                        Source_desp = Source_desp.Replace("{CounterpartyName}", "[Not Available]");
                    }

                    // {AmendmentName} and {AmendmentType} come from the amendment itself, encoded
                    // for HTML.
                    Description = Description.Replace("{AmendmentName}", HttpUtility.HtmlEncode(objAmendment.AmendmentTitle));
                    Source_desp = Source_desp.Replace("{AmendmentName}", HttpUtility.HtmlEncode(objAmendment.AmendmentTitle));
                    // The item link opens the parent contract's details page, not the amendment.
                    Description = Description.Replace("{Item URL}", strSiteURL + "/Contracts/ContractDetails?ContractID=" + objContract.RowKey + "&SPHostUrl=" + strHostURL);
                    Source_desp = Source_desp.Replace("{Item URL}", strSiteURL + "/Contracts/ContractDetails?ContractID=" + objContract.RowKey + "&SPHostUrl=" + strHostURL);
                    objNotification.ContractID = objAmendment.ContractID;
                    // These are the same approve and reject links as for contracts, keyed by this
                    // task. They are substituted into the alert description only.
                    string TaskUrl = strSiteURL + "/General/EmailTask?Account=" + Account + "&Type=Workflow&TaskID=" + task.RowKey + "&Status=Approved"; //Contract Approval Workflow
                    string RejectTaskUrl = strSiteURL + "/General/EmailTask?Account=" + Account + "&Type=Workflow&TaskID=" + task.RowKey + "&Status=Rejected"; //Contract Approval Workflow
                    Description = Description.Replace("{Approve}", TaskUrl);
                    Description = Description.Replace("{Reject}", RejectTaskUrl);

                }


                // These fields are the same for every recipient. The stored priority is always
                // "Medium", whatever priority the alert defines.
                objNotification.Category = "Task";
                objNotification.NotificationDate = DateTime.UtcNow;
                objNotification.NotificationTitle = Title;
                objNotification.UserDismissed = "No";
                objNotification.Priority = "Medium";
                // Card-based objects store the filled card, and all other cases store the expanded
                // alert text. The loop below overwrites this value again for each recipient.
                if (Object == "Documents" && task.TaskType != "Change Request")
                {
                    objNotification.NotificationDescription = Source_desp;
                }
                else if (Object == "Contracts" && task.TaskType != "Change Request")
                {
                    objNotification.NotificationDescription = Source_desp;
                }
                else if (Object == "Amendments" && task.TaskType != "Change Request")
                {
                    objNotification.NotificationDescription = Source_desp;
                }
                else
                {
                    objNotification.NotificationDescription = Description;
                }
                // AssignTo is passed whole to resolve users and groups into individual recipients.
                // It is also passed unchanged as the fourth argument of SendEmail.
                string users = task.AssignTo;

                Hashtable hsttable = new Hashtable();
                // In the returned table, each key is the name used for {Send To} and as the
                // notification's UserID. Its value is passed as the second argument of SendEmail.
                // An empty table means no notifications and no emails.
                hsttable = GetUserFromGroupAndUser(task.PartitionKey, users);

                // Hashtable enumeration order is not defined, so recipients are processed in no
                // guaranteed order.
                foreach (DictionaryEntry de in hsttable)
                {
                    if (Object == "Documents" && task.TaskType != "Change Request")
                    {
                        // Each recipient's description is derived from the untouched card, so one
                        // person's name never carries over to the next iteration.
                        objNotification.NotificationDescription = Source_desp.Replace("{Send To}", de.Key.ToString());
                        
                    }

                    else if (Object == "Contracts" && task.TaskType != "Change Request")
                    {
                        objNotification.NotificationDescription = Source_desp.Replace("{Send To}", de.Key.ToString());
                    }

                    else if (Object == "Amendments" && task.TaskType != "Change Request")
                    {
                        objNotification.NotificationDescription = Source_desp.Replace("{Send To}", de.Key.ToString());
                    }

                    else
                    {
                        objNotification.NotificationDescription = Description.Replace("{Send To}", de.Key.ToString());
                    }
                    // The same entity object gets the recipient's UserID and description
                    // immediately before each CreateNotification call.
                    objNotification.UserID = de.Key.ToString();
                    // A notification row is written for each recipient in the task's account
                    // before that recipient's email is sent.
                    objNotificationManager.CreateNotification(task.PartitionKey, objNotification);
                    // The email body is always the expanded alert description with this
                    // recipient's name, followed by the optional cover-sheet link and the
                    // formatted request buttons. The card is used only for the stored
                    // notification, never in the email. The title, date format, branding values
                    // and Source are passed through to SendEmail unchanged.
                    objUtilityManager.SendEmail(sender, de.Value.ToString(), de.Key.ToString(), task.AssignTo, objNotification.NotificationTitle, Description.Replace("{Send To}", de.Key.ToString()) +"" + SummaryText + string.Format(TaskButton, task.RowKey), strDateFormat, "", true, strEmailheader, strEmailfooter, strEmailfooterurl, Source);
                }
            }
        }





    }
}
