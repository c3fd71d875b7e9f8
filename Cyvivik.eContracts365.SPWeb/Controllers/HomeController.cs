/*
 * Resolves the signed-in SharePoint user for an add-in web app and serves its pages. Index runs
 * GetCurrentUser only while the session has no UserName; GetCurrentUser finds the tenant account
 * by the SPHostUrl query value and gives TokenHelper that account's client credentials. It then
 * gets an access token, loads the current user through the SharePoint client object model, and
 * writes account and user values into the session. The ViewBag.IsEnable flag it sets decides
 * whether Index renders or redirects. Most other actions only render views, apart from the cache
 * listing in About and the upload extension check in DefaultView.
 */
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public class HomeController : Controller
    {
        #region "Base methods"

        [SharePointContextFilter]
        public ActionResult Index()
        {
            
            // Starting at "yes" lets a session that already holds UserName render without a
            // lookup; GetCurrentUser resets the flag to "no" and sets "yes" again only for an
            // enabled user record.
            ViewBag.IsEnable = "yes";
            // UserName is written only when a user record is found, so a session without a match
            // repeats the whole lookup on each Index request.
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            ViewBag.IsAuthenticated = true;
            if (Convert.ToString(ViewBag.IsEnable) == "yes")
                return View();
            else
                return RedirectToAction("UserDisabled", "Error");
        }
        public void GetCurrentUser()
        {
            // Any early exit (no account, no access token, an exception, or a missing or disabled
            // user record) leaves "no", and Index then redirects to UserDisabled.
            ViewBag.IsEnable = "no";
            string context_SPHostUrl = "";

            if (System.Web.HttpContext.Current.Request.QueryString["SPHostUrl"] != null)
            {
                context_SPHostUrl = Convert.ToString(System.Web.HttpContext.Current.Request.QueryString["SPHostUrl"]);
            }
            var accountManager = new AccountManager.AccountManager();
            var account = new AccountsEntity();
            // The lookup result replaces the empty entity created above; a null result skips
            // everything below, and the user stays disabled.
            account = accountManager.GetAccountByHostURL(context_SPHostUrl);

            if (account != null)
            {
                // These session values are stored before the token steps, so the catch block below
                // can tag its error log with the AccountID.
                System.Web.HttpContext.Current.Session["AccountID"] = account.PartitionKey;
                System.Web.HttpContext.Current.Session["SPHostUrl"]  = account.HostURL;
                System.Web.HttpContext.Current.Session["APIKey"] = account.ApiKey;
                string acc_ID = account.PartitionKey;
                string sp_ClientID        = account.ClientID;
                string sp_ClientSecret    = account.ClientSecret;
                // ClientId and ClientSecret are static, so they stay set to this account's values
                // for every later token call until another lookup overwrites them.
                TokenHelper.ClientId = sp_ClientID;
                TokenHelper.ClientSecret = sp_ClientSecret;

                // Built from the query-string host URL rather than account.HostURL; its Authority
                // is the target of the access token, and its string form is the site the client
                // context opens.
                var sp_Uri = new Uri(context_SPHostUrl);
                string accessToken = "";
                string refreshToken = "";

                try
                {
                    // A token from the SharePoint context comes first; if the request also carries
                    // a context token, the token obtained at the end of the block below replaces
                    // it.
                    var context = SharePointContextProvider.Current.GetSharePointContext(HttpContext);
                    if (context != null)
                    {
                        accessToken = context.UserAccessTokenForSPHost;
                    }
                    var token = TokenHelper.GetContextTokenFromRequest(Request);
                    if (token != null)
                    {
                        var hostWeb = Request.Url;
                        SharePointContextToken tokenScource = null;
                        // The context token is validated against the authority of this app's own
                        // request URL, not the SharePoint host.
                        tokenScource = TokenHelper.ReadAndValidateContextToken(token, hostWeb.Authority);
                        try
                        {
                            // A failure here is ignored: refreshToken stays empty, and the user
                            // record keeps its stored refresh token.
                            refreshToken = TokenHelper.GetRefreshToken(context_SPHostUrl, token, hostWeb.Authority);
                            System.Web.HttpContext.Current.Session["RefreshToken"] = refreshToken;
                        }
                        catch (Exception) { }
                        accessToken = TokenHelper.GetAccessToken(tokenScource, sp_Uri.Authority).AccessToken;
                    }

                    // Without an access token no user data is loaded, and IsEnable stays "no".
                    if (!String.IsNullOrEmpty(accessToken))
                    {
                        var clientContext = TokenHelper.GetClientContextWithAccessToken(sp_Uri.ToString(), accessToken);
                        Microsoft.SharePoint.Client.Web web = clientContext.Web;
                        clientContext.Load(web);
                        // The web is loaded in one round trip, and CurrentUser is loaded in a
                        // second one.
                        clientContext.ExecuteQuery();
                        clientContext.Load(web.CurrentUser);
                        clientContext.ExecuteQuery();

                        System.Web.HttpContext.Current.Session["CurrentUserId"] = web.CurrentUser.Id;
                        System.Web.HttpContext.Current.Session["CurrentUserLoginName"] = web.CurrentUser.LoginName;
                        // The login name is split on '|', and the last segment is the account
                        // part, so "a|b|name" gives "name". Both branches escape twice, first as a
                        // URI string and then URL-encoded, so a '%' made by the first step becomes
                        // "%25" in the second.
                        if (web.CurrentUser.LoginName.Split('|').Last().Contains(@"\"))
                        {
                            System.Web.HttpContext.Current.Session["OEmail"] = HttpUtility.UrlEncode(Uri.EscapeUriString(Regex.Replace(web.CurrentUser.LoginName.Split('|').Last()??"", @"\\", @"\")));
                        }
                        else
                        {
                            System.Web.HttpContext.Current.Session["OEmail"] = HttpUtility.UrlEncode(Uri.EscapeUriString(web.CurrentUser.LoginName.Split('|').Last()));
                        }
                        // Keeps only the first word of the display title, so "First Last" becomes
                        // "First".
                        System.Web.HttpContext.Current.Session["UserTitle"] = web.CurrentUser.Title.Split(' ').First();
                        
                        if (ConfigurationManager.GetSection("system.web/httpRuntime") is HttpRuntimeSection)
                        {
                            // The stored value is the fixed string "100000"; the configuration
                            // section is only tested for its type.
                            System.Web.HttpContext.Current.Session["MaxRequestLength"] = "100000";
                        }
                        // The user is looked up by the account partition and the raw last login
                        // segment, not the encoded OEmail value.
                        UsersEntity userData = accountManager.GetUserDetails(account.PartitionKey,"", web.CurrentUser.LoginName.Split('|').Last(), ""); 

                        if (userData != null)
                        {
                            System.Web.HttpContext.Current.Session["UserID"] = userData.RowKey;
                            System.Web.HttpContext.Current.Session["UserType"] = userData.UserType;
                            System.Web.HttpContext.Current.Session["UserName"] = userData.UserName;

                            // The value is trimmed and lowercased first, so " YES " counts as
                            // enabled; any other text leaves "no".
                            if (userData.IsEnabled.Trim().ToLower() == "yes")
                                ViewBag.IsEnable = "yes";

                            // The login date is saved on every lookup, including for disabled
                            // users.
                            userData.LastLoginDate = DateTime.Now;
                            // An empty refresh token does not overwrite the one already stored.
                            if (!String.IsNullOrEmpty(refreshToken))
                            {
                                userData.RefreshToken = refreshToken;
                            }
                            accountManager.UpdateUser(userData.PartitionKey, userData.RowKey, userData);
                        }

                    }
                }
                catch(Exception error)
                {
                    string AccountID = Convert.ToString(Session["AccountID"]);
                    eContracts365ErrorLog errorLog = new eContracts365ErrorLog();

                    errorLog.LogError(error, "HomeController : GetCurrentUser", AccountID, LogPriority.MEDIUM.ToString(), ModuleType.eContracts365.ToString(), LogType.eContracts365SPWeb.ToString());

                }
            }

            

            
        }

        /// <summary>
        /// Maps SharePoint permission level names onto three levels; for example "Collaborate"
        /// gives "View", and an unmatched name returns an empty string.
        /// </summary>
        private string GetPermission(string strPermissionLevel)
        {
            string strPermission = String.Empty;
            if (strPermissionLevel == "Full Control" || strPermissionLevel == "Manage")
            {
                strPermission = "Manage";
            }
            else if (strPermissionLevel == "Contribute")
            {
                strPermission = "Contribute";
            }
            else if (strPermissionLevel == "Collaborate" || strPermissionLevel == "View Only")
            {
                strPermission = "View";
            }
            return strPermission;
        }

        public Boolean InitialSetupRequired()
        {
            // Setup counts as required unless the first organisation says "No"; an exception also
            // leaves true.
            Boolean blInitial = true;
            try
            {
                LookupValuesManager lookupValuesManager = new LookupValuesManager();
                IEnumerable<OrganisationsEntity> organisationList = lookupValuesManager.GetOrganisations(Convert.ToString(Session["AccountID"]));
                if (organisationList != null)
                {
                    // An account with no organisations gets a blank entity for the view, and setup
                    // stays required.
                    if (organisationList.Count() == 0)
                    {
                        OrganisationsEntity organisationData = new OrganisationsEntity();
                        ViewBag.Organisation = organisationData;
                    }
                    else
                    {
                        OrganisationsEntity organisationData = new OrganisationsEntity();
                        // Only the first organisation is checked, and the comparison with "No" is
                        // case-sensitive.
                        organisationData = organisationList.FirstOrDefault();
                        ViewBag.Organisation = organisationData;
                        if (organisationData.ShowInitialSetup != null && organisationData.ShowInitialSetup == "No")
                        {
                            blInitial = false;
                        }
                    }
                }
                else
                {
                    // A null list yields an empty string instead of an entity, so the view
                    // receives either type.
                    ViewBag.Organisation = "";
                }
            }
            catch (Exception error)
            {
                string AccountID = Convert.ToString(Session["AccountID"]);
                eContracts365ErrorLog errorLog = new eContracts365ErrorLog();

                errorLog.LogError(error, "HomeController : InitialSetupRequired", AccountID, LogPriority.MEDIUM.ToString(), ModuleType.eContracts365.ToString(), LogType.eContracts365SPWeb.ToString());

            }

            ViewBag.InitialSetupRequired = blInitial;
            return blInitial;
        }

        public ActionResult About(string accid, string check, string del)
        {
            ViewBag.Message = "Your application description page.";
            // MemoryCache.Default is process-wide, so the listing and clearing cover entries from
            // every account.
            var cache = MemoryCache.Default;

            List<string> cacheKeys = new List<string>();

            // Keys are copied first, so removals below never run while the cache is being
            // enumerated.
            foreach (var element in cache)
            {
                cacheKeys.Add(element.Key);
            }

            // With check "y", every listed entry is removed, and the view still receives the keys
            // that were cleared.
            if (check == "y")
            {
                foreach (string cacheKey in cacheKeys)
                {
                    cache.Remove(cacheKey);
                }
            }

            // Sorted with the default string comparer for display.
            ViewBag.Cache = cacheKeys.OrderBy(s => s);
            return View();
        }

        public ActionResult Contact()
        {
            ViewBag.Message = "Your contact page.";

            return View();
        }
        [HttpPost, AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Contact(string post)
        {
            return View();
        }

        /// <summary>
        /// Like the actions that follow, this renders the view named after the action, with no
        /// model or ViewBag data.
        /// </summary>
        public ActionResult Dashboard()
        {
            return View();
        }




        public ActionResult Detail()
        {
            return View();
        }

        public ActionResult Forms()
        {
            return View();
        }

        public ActionResult Contracts()
        {
            return View();
        }

        public ActionResult Today()
        {
            return View();
        }
        #endregion "Base methods"

        #region "Angular changes"

        public ActionResult NewIndex()
        {
            return View();
        }

        public ActionResult actvities()
        {
            return View();
        }

        public ActionResult contractdetails()
        {
            return View();
        }

        public ActionResult contractdocuments()
        {
            return View();
        }

        public ActionResult contractrecord()
        {
            return View();
        }

        public ActionResult contracts_summery()
        {
            return View();
        }

        public ActionResult contractsearch()
        {
            return View();
        }

        public ActionResult contractsummary()
        {
            return View();
        }

        public ActionResult counterparty()
        {
            return View();
        }

        public ActionResult loghistroy()
        {
            return View();
        }

        public ActionResult new_doc()
        {
            return View();
        }

        public ActionResult share_document()
        {
            return View();
        }
        public ActionResult todos()
        {
            return View();
        }
        /// <summary>
        /// Without a valid anti-forgery token in the request, the attribute throws before the
        /// action body runs.
        /// </summary>
        [ValidateAntiForgeryToken]
        public ActionResult DefaultView()
        {
            HttpRequestBase httpRequest = Request;
            if (httpRequest.Files.Count > 0)
            {
                // Only these six extensions are accepted, compared in lowercase.
                string[] _extAry = new string[6] { "txt", "doc", "docx", "pdf", "xls", "xlsx" };
                // Only the first uploaded file is checked, and its extension is the text after the
                // last dot, so "Report.Final.PDF" gives "pdf". A name without a dot yields the
                // whole name, which passes only if it equals an allowed extension.
                string actFileName = httpRequest.Files[0].FileName.Split('.').Last().ToLowerInvariant();
                if (!_extAry.Contains(actFileName))
                {
                    return RedirectToAction("Index", "Error");
                }
            }
            return View();
        }
        #endregion "Angular changes"
    }
}
