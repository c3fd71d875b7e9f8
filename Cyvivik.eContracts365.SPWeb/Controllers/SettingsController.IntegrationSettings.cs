/*
 * Handles JSON requests that read, delete and trigger integration settings for the account held in
 * Session["AccountID"]. Each action checks that session value first and answers with a plain JSON
 * string when it is missing. Storage work is passed to General.General. Any exception is logged
 * through eContracts365ErrorLog and turned into a JSON message rather than an error status. The
 * PUT action first marks the integration as not available to run now, then puts an XML message
 * naming the tenant, integration and user on the "contractintegrations" queue.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.WorkflowManager;
using Newtonsoft.Json;
using System;
using System.Net.Mail;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.SharePoint.Client;
using System.ServiceModel.Syndication;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public partial class SettingsController : Controller
    {
        #region Settings

        #region HttpGet

        [HttpGet]
        public ActionResult GetAllIntegrationSettingWithID(string IntegrationID)
        {
            ActionResult re;
            // The session check comes first because the later ToString calls on
            // Session["AccountID"] would throw on null.
            if (Session["AccountID"] != null)
            {
                try
                {
                    General.General ge = new General.General();
                    IntegrationSettingsEntity iEntity = ge.GetIntegrationSettings(Session["AccountID"].ToString(), IntegrationID);
                    // AllowGet is required here: MVC's Json refuses to answer a GET request by
                    // default and throws InvalidOperationException instead.
                    re = this.Json(iEntity, JsonRequestBehavior.AllowGet);
                }
                catch (Exception e)
                {
                    eContracts365ErrorLog eContracts365ErrorLogObj = new eContracts365ErrorLog();
                    eContracts365ErrorLogObj.LogError(e, "SettingsController : GetAllIntegrationSettingWithID", Session["AccountID"].ToString(), LogPriority.High.ToString(), ModuleType.SecurityManager.ToString(), LogType.Portal.ToString());

                    // The client receives the exception text as the JSON body.
                    re = this.Json(e.Message, JsonRequestBehavior.AllowGet);
                }

            }
            else
            {
                re = this.Json("Not Found", JsonRequestBehavior.AllowGet);
            }
            return re;
        }

        #endregion

        #region HttpDelete

        [HttpDelete]
        public ActionResult DeleteIntegrationSettings(string IntegrationID)
        {
            ActionResult re;
            if (Session["AccountID"] != null)
            {
                try
                {
                    General.General ge = new General.General();
                    ge.DeleteIntegrationSettings(Session["AccountID"].ToString(), IntegrationID);
                    // Json without a JsonRequestBehavior argument uses DenyGet, which suits this
                    // DELETE action; the caller gets the literal text "Task Deleted" on success.
                    re = this.Json("Task Deleted");
                }
                catch (Exception e)
                {
                    eContracts365ErrorLog eContracts365ErrorLogObj = new eContracts365ErrorLog();
                    eContracts365ErrorLogObj.LogError(e, "SettingsController : DeleteIntegrationSettings", Convert.ToString(Session["AccountID"]), LogPriority.Medium.ToString(), ModuleType.Settings.ToString(), LogType.Portal.ToString());

                    re = this.Json(e.Message, JsonRequestBehavior.DenyGet);
                }
            }
            else
            {
                re = this.Json("Not Found", JsonRequestBehavior.DenyGet);
            }
            return re;
        }

        #endregion

        #region HttpPut

        [HttpPut]
        [AntiForgeryToken]
        public ActionResult SendIntegrationSettings(string IntegrationID)
        {
            if (Session["AccountID"] != null)
            {
                try
                {

                    General.General ogeneral = new General.General();
                    IntegrationSettingsEntity isEntity = ogeneral.GetIntegrationSettings(Convert.ToString(Session["AccountID"]), IntegrationID);
                    // The flag is saved before the queue step, so if building or inserting the
                    // message throws, the stored value stays "No".
                    isEntity.IsRunnowAvailable = "No";
                    ogeneral.UpdateIntegrationSettings(isEntity);

                    // Only the first UserName form value is used. GetValues returns null when the
                    // field is absent, so the index throws, and the catch turns that into
                    // "Internal Server Error."
                    string user = Convert.ToString(System.Web.HttpContext.Current.Request.Form.GetValues("UserName")[0]);
                    // add to queue
                    string strBody = "";
                    strBody += "<Message>";
                    // SecurityElement.Escape replaces XML special characters with entities, so
                    // values cannot break the message structure; for example "A&B" becomes
                    // "A&amp;B".
                    strBody += "<TenantID>" + System.Security.SecurityElement.Escape(Convert.ToString(Session["AccountID"])) + "</TenantID>";
                    strBody += "<IntegrationID>" + System.Security.SecurityElement.Escape(IntegrationID) + "</IntegrationID>";
                    strBody += "<user>" + System.Security.SecurityElement.Escape(user) + "</user>";
                    strBody += "</Message>";

                    // The queue name ties this message to whatever reads the
                    // "contractintegrations" queue.
                    QueueStorageHandler QueueStorageHandlerObj = new QueueStorageHandler("contractintegrations");
                    QueueStorageHandlerObj.InsertMessage(strBody);
                }
                catch (Exception e)
                {
                    eContracts365ErrorLog eContracts365ErrorLogObj = new eContracts365ErrorLog();
                    eContracts365ErrorLogObj.LogError(e, "SettingsController : SendIntegrationSettings", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.SecurityManager.ToString(), LogType.Portal.ToString());
                    // Only a fixed text reaches the client here, while the full exception goes to
                    // the error log.
                    return this.Json("Internal Server Error.");
                }
            }
            else
            {
                return this.Json("Account ID Not Available");
            }
            // "ok" is returned only after the settings update and the queue insert have both
            // completed without an exception.
            return this.Json("ok");
        }

        #endregion

        #endregion
    }
}
