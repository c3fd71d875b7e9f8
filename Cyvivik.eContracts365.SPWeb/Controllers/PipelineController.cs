/*
 * An MVC controller serves the pipeline and request pages. Most actions only return their view,
 * and the POST actions redirect to Index. RequestDetails first fills the session through
 * GetCurrentUser when no AccountID is stored yet. GetCurrentUser resolves the account from the
 * SPHostUrl query value and stores its id, host URL and API key. It then points the static
 * TokenHelper at that account's client credentials and gets a SharePoint access token. With the
 * token it loads the current web user, stores the user's identity fields in the session, and
 * finally looks up the matching user record.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.oAuthManager;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using TokenHelper = Cyvivik.eContracts365.oAuthManager.TokenHelper;
using Microsoft.SharePoint.Client;
using System.Configuration;
using System.Web.Configuration;
using System.Text.RegularExpressions;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public class PipelineController : Controller
    {
        /// <summary>
        /// Shared by both catch blocks in GetCurrentUser, which recreate it if it is null before
        /// logging.
        /// </summary>
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        [FeatureActionFilters]
        public ActionResult Index()
        {
            return View();
        }

        [FeatureActionFilters]
        public ActionResult Details(string contractid)
        {
            return View();
        }

        public ActionResult Documents()
        {
            return View();
        }

        [FeatureActionFilters]
        public ActionResult Create()
        {
            return View();
        }

        [HttpPost]
        public ActionResult Create(FormCollection collection)
        {
            // The body only redirects to Index, so the catch branch that returns the view is
            // reached only if building the redirect throws.
            try
            {
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }

        [FeatureActionFilters]
        public ActionResult Edit(int id)
        {
            return View();
        }

        [HttpPost]
        public ActionResult Edit(int id, FormCollection collection)
        {
            try
            {
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }

        [FeatureActionFilters]
        public ActionResult Delete(int id)
        {
            return View();
        }

        [HttpPost]
        public ActionResult Delete(int id, FormCollection collection)
        {
            try
            {
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }

        [FeatureActionFilters]
        public ActionResult CreateRequest()
        {
            ViewBag.Message = "Request Form.";
            return View();
        }

        [FeatureActionFilters]
        public ActionResult EditRequest()
        {
            ViewBag.Message = "Edit Request Form.";
            return View();
        }

        [SharePointContextFilter]
        public ActionResult RequestDetails()
        {
            // The account and user are resolved only once per session. GetCurrentUser sets
            // AccountID only when an account matches the host URL, so a failed lookup is tried
            // again on the next request.
            if (System.Web.HttpContext.Current.Session["AccountID"] == null)
            {
                GetCurrentUser();
            }
            ViewBag.Message = "Request Details Form.";
            return View();
        }

        [FeatureActionFilters]
        public ActionResult Pipelines()
        {
            ViewBag.Message = "Requests.";
            return View();
        }

        [FeatureActionFilters]
        public ActionResult Requests()
        {
            ViewBag.Message = "Requests.";
            return View();
        }
        public void GetCurrentUser()
        {
            // Stays empty when the query string has no SPHostUrl, and the account lookup below is
            // then called with an empty string.
            string SPHostUrl = "";
            if (System.Web.HttpContext.Current.Request.QueryString["SPHostUrl"] != null)
            {
                SPHostUrl = Convert.ToString(System.Web.HttpContext.Current.Request.QueryString["SPHostUrl"]);
            }
            // Get Account id 
            AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
            AccountsEntity objAccount = new AccountsEntity();
            objAccount = objAccountManager.GetAccountByHostURL(SPHostUrl);
            if (objAccount != null)
            {
                System.Web.HttpContext.Current.Session["AccountID"] = objAccount.PartitionKey;
                System.Web.HttpContext.Current.Session["SPHostUrl"] = objAccount.HostURL;

                //Get API Key
                System.Web.HttpContext.Current.Session["APIKey"] = objAccount.ApiKey;
                string accountid = objAccount.PartitionKey;

                string AppClientId = objAccount.ClientID;
                string AppClientSecret = objAccount.ClientSecret;

                // These are static, so every later token call in the process uses this account's
                // credentials until another request sets them.
                TokenHelper.ClientId = AppClientId;
                TokenHelper.ClientSecret = AppClientSecret;

                // Built before the try block, so a host URL that is not an absolute URI throws out
                // of this method instead of being logged.
                Uri sharepointUrl = new Uri(SPHostUrl);

                string accessToken = "";
                try
                {
                    // This token is kept only when the request carries no context token; the
                    // branch below replaces it.
                    SharePointContext spContext = Cyvivik.eContracts365.SPWeb.SharePointContextProvider.Current.GetSharePointContext(HttpContext);

                    if (spContext != null)
                    {
                        accessToken = spContext.UserAccessTokenForSPHost;
                    }
                    string contextTokenString = TokenHelper.GetContextTokenFromRequest(Request);
                    if (contextTokenString != null)
                    {
                        Uri currentURL = Request.Url;
                        SharePointContextToken contextToken = null;
                        // The context token is validated against the authority of the current
                        // request URL.
                        contextToken = TokenHelper.ReadAndValidateContextToken(contextTokenString, currentURL.Authority);

                        try
                        {
                            // A failure here is logged on its own and does not stop the access
                            // token request below.
                            string refreshToken = TokenHelper.GetRefreshToken(SPHostUrl, contextTokenString, currentURL.Authority);
                        }
                        catch (Exception ex)
                        {
                            if (objErrorLog == null)
                                objErrorLog = new eContracts365ErrorLog();
                            objErrorLog.LogError(ex, "PipelineController : GetCurrentUser", accountid, LogPriority.The_System_is_Unusable.ToString(), ModuleType.SPWeb.ToString(), LogType.LogError.ToString());
                        }

                        accessToken = TokenHelper.GetAccessToken(contextToken, sharepointUrl.Authority).AccessToken;
                    }
                    // With no token, the user session fields stay unset and nothing is logged.
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        var clientContext = TokenHelper.GetClientContextWithAccessToken(sharepointUrl.ToString(), accessToken);

                        var oWebsite = clientContext.Web;
                        // The web and its current user are loaded in two separate round trips.
                        clientContext.Load(oWebsite);
                        clientContext.ExecuteQuery();

                        clientContext.Load(oWebsite.CurrentUser);
                        clientContext.ExecuteQuery();

                        System.Web.HttpContext.Current.Session["CurrentUserId"] = clientContext.Web.CurrentUser.Id;
                        System.Web.HttpContext.Current.Session["CurrentUserLoginName"] = clientContext.Web.CurrentUser.LoginName;
                        // The login name is split on '|' and only the last segment is kept, so
                        // "a|b|c" gives "c".
                        string[] arrLoginName = clientContext.Web.CurrentUser.LoginName.Split('|');
                        string strLastPartLogin = arrLoginName.Last();
                        if (strLastPartLogin.Contains(@"\"))
                        {
                            // Names holding a backslash go through the regex replace first. In
                            // both branches the value is passed through EscapeUriString and then
                            // UrlEncode, so the '%' of any escape sequence gets encoded a second
                            // time.
                            System.Web.HttpContext.Current.Session["OEmail"] = System.Web.HttpUtility.UrlEncode(Uri.EscapeUriString((Regex.Replace((arrLoginName.Last()) ?? "", @"\\", @"\"))));
                        }
                        else
                        {
                            System.Web.HttpContext.Current.Session["OEmail"] = System.Web.HttpUtility.UrlEncode(Uri.EscapeUriString(arrLoginName.Last()));
                        }
                        System.Web.HttpContext.Current.Session["UserName"] = System.Web.HttpUtility.UrlEncode(Uri.EscapeUriString(clientContext.Web.CurrentUser.Title));
                        // Holds only the first space-separated word of the title, so "Ann Lee"
                        // gives "Ann", and it is stored without encoding.
                        System.Web.HttpContext.Current.Session["UserTitle"] = clientContext.Web.CurrentUser.Title.Split(' ').First();

                        // The fixed string "100000" is stored whenever the httpRuntime section
                        // resolves; no value is read from that section.
                        if (ConfigurationManager.GetSection("system.web/httpRuntime") is HttpRuntimeSection) { System.Web.HttpContext.Current.Session["MaxRequestLength"] = "100000"; }

                        // The user is matched by the account's partition key and the last login
                        // segment, and UserID is set only when a record is found.
                        UsersEntity user = objAccountManager.GetUserDetails(objAccount.PartitionKey, "", arrLoginName.Last(), "");
                        if (user != null)
                            System.Web.HttpContext.Current.Session["UserID"] = user.RowKey;
                    }
                }
                catch (Exception ex)
                {
                    // Session values already set before the failure stay in place; the error is
                    // logged with the account id.
                    if (objErrorLog == null)
                        objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "PipelineController : GetCurrentUser", accountid, LogPriority.The_System_is_Unusable.ToString(), ModuleType.SPWeb.ToString(), LogType.LogError.ToString());
                }
            }
        }
    }
}
