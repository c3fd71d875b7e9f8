/*
 * Serves the activity, task and log views, and fills the session with account and SharePoint user
 * details before some of them render. GetCurrentUser finds the account from the SPHostUrl query
 * value and stores its ID, host URL and API key in the session. It then gives the account's client
 * credentials to TokenHelper and gets an access token, either from the SharePoint context or from
 * a context token in the request. With that token it loads the current web user and stores the
 * user's ID, login name, encoded email, name and matching app user record. Errors after the
 * account lookup are logged and not rethrown.
 */
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365;
using Cyvivik.eContracts365.ErrorLogManager;
using System;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using Microsoft.SharePoint.Client;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public class ActivityController : Controller
    {
        /// <summary>
        /// Used only by the catch block in GetCurrentUser, which rebuilds it if it is null.
        /// </summary>
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        public ActionResult Index()
        {
            // Reloads the user only when UserName is missing, so later visits in the same session
            // skip the SharePoint round trips.
            if (HttpContext.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }
        public ActionResult TodoDetails()
        {
            return View();
        }
        public ActionResult Activity()
        {
            return View();
        }

        public ActionResult LogHistory()
        {
            return View();
        }
        [SharePointContextFilter]
        public ActionResult MyPendingActivity()
        {

            // Unlike Index and TaskDetails, this action refreshes the session on every request.
            GetCurrentUser();
            return View();
        }
        [SharePointContextFilter]
        public ActionResult TaskDetails()
        {
            // Checks AccountID, which is set before any token work, so an account whose user load
            // failed is not retried here.
            if (HttpContext.Session["AccountID"] == null)
            {
                GetCurrentUser();
            }

            return View();
        }
        public void GetCurrentUser()
        {
            // Stays empty when the query string has no SPHostUrl, and the account lookup then
            // receives an empty string.
            string spHostUrl = "";
            if (HttpContext.Request.QueryString["SPHostUrl"] != null)
                spHostUrl = Convert.ToString(HttpContext.Request.QueryString["SPHostUrl"]);
            AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
            AccountsEntity objAccountParam = new AccountsEntity();
            objAccountParam = objAccountManager.GetAccountByHostURL(spHostUrl);
            // When no account matches, the session is left unchanged and no token work runs.
            if (objAccountParam != null)
            {
                HttpContext.Session["AccountID"] = objAccountParam.PartitionKey;
                HttpContext.Session["SPHostUrl"] = objAccountParam.HostURL;
                HttpContext.Session["APIKey"] = objAccountParam.ApiKey;
                string clientId = objAccountParam.ClientID;
                string clientSecret = objAccountParam.ClientSecret;

                // These are static, so they hold the credentials of whichever account set them
                // last.
                TokenHelper.ClientId = clientId;
                TokenHelper.ClientSecret = clientSecret;
                Uri sharepointUrl = new Uri(spHostUrl);
                string accessToken = string.Empty;
                string refreshToken = string.Empty;
                try
                {
                    // Takes the token from the SharePoint context first; a context token in the
                    // request replaces it below.
                    SharePointContext spContext = SharePointContextProvider.Current.GetSharePointContext(HttpContext);
                    if (spContext != null)
                    {
                        accessToken = spContext.UserAccessTokenForSPHost;
                    }

                    string contextTokenString = TokenHelper.GetContextTokenFromRequest(Request);
                    if (contextTokenString != null)
                    {
                        Uri sharepointContextUrl = Request.Url;

                        SharePointContextToken contextTokenObj = null;
                        // Validated against the authority of this app's own request URL, not the
                        // SharePoint host.
                        contextTokenObj = TokenHelper.ReadAndValidateContextToken(contextTokenString, sharepointContextUrl.Authority);

                        try
                        {
                            // Failing to get a refresh token is swallowed, so the access token
                            // request below still runs.
                            refreshToken = TokenHelper.GetRefreshToken(spHostUrl, contextTokenString, sharepointContextUrl.Authority);
                            Session["RefreshToken"] = refreshToken;
                        }
                        catch (Exception ex)
                        {
                        }

                        accessToken = TokenHelper.GetAccessToken(contextTokenObj, sharepointUrl.Authority).AccessToken;
                    }

                    // Without a token no user keys are stored, but the account keys set above
                    // remain.
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharepointUrl.ToString(), accessToken);
                        Web web = clientContext.Web;
                        clientContext.Load(web);
                        // The web is loaded and executed first, then CurrentUser is loaded in a
                        // second round trip.
                        clientContext.ExecuteQuery();
                        clientContext.Load(web.CurrentUser);
                        clientContext.ExecuteQuery();
                        HttpContext.Session["CurrentUserId"] = clientContext.Web.CurrentUser.Id;
                        HttpContext.Session["CurrentUserLoginName"] = clientContext.Web.CurrentUser.LoginName;
                        if (clientContext.Web.CurrentUser.LoginName.Split('|').Last().Contains("\\"))
                        {
                            HttpContext.Session["OEmail"] = HttpUtility.UrlEncode(Uri.EscapeUriString(Regex.Replace(clientContext.Web.CurrentUser.LoginName.Split('|').Last() ?? "", @"\\", @"\")));
                        }
                        else
                        {
                            HttpContext.Session["OEmail"] = HttpUtility.UrlEncode(Uri.EscapeUriString(clientContext.Web.CurrentUser.LoginName.Split('|').Last()));
                        }
                        HttpContext.Session["UserName"] = HttpUtility.UrlEncode(Uri.EscapeUriString(clientContext.Web.CurrentUser.Title));
                        // Keeps only the first space-separated word of the display title.
                        HttpContext.Session["UserTitle"] = clientContext.Web.CurrentUser.Title.Split(' ').First();
                        if (ConfigurationManager.GetSection("system.web/httpRuntime") is HttpRuntimeSection)
                        {
                            // Stores the fixed value "100000" whenever the httpRuntime section
                            // exists; the configured limit is not read.
                            HttpContext.Session["MaxRequestLength"] = "100000";
                        }
                        // Finds the app's user record by account partition and the last login
                        // segment; its RowKey becomes UserID.
                        UsersEntity usersEntityParam = objAccountManager.GetUserDetails(objAccountParam.PartitionKey, "", clientContext.Web.CurrentUser.LoginName.Split('|').Last(), "");
                        if (usersEntityParam != null)
                        {
                            HttpContext.Session["UserID"] = usersEntityParam.RowKey;
                            HttpContext.Session["UserType"] = usersEntityParam.UserType;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                        objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "ActivityController : GetCurrentUser", "", LogPriority.Low.ToString(), ModuleType.UI.ToString(), LogType.Verbose.ToString());
                }
            }
        }
    }
}
