/*
 * Serves the pages of a SharePoint-hosted web app, and most of them first make sure the session
 * holds the current user's identity. GetCurrentUser finds the account registered for the SPHostUrl
 * query value and stores its ID, host URL and API key in session. It then gives TokenHelper that
 * account's client credentials, gets an access token from the SharePoint context or from the
 * request's context token, and copies the SharePoint current user's details into further session
 * keys. LogOut nulls most of those keys, so the pages that check UserName run the lookup again on
 * their next visit. UserProfile turns a flat list of business areas into a tree and hands it to
 * the view as JSON.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public class GeneralController : Controller
    {
        //
        // GET: /General/

        /// <summary>
        /// This method used for redirect page to index
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult SearchResult()
        {
            // The lookup runs only while UserName is missing. UserName is set only after an access
            // token was obtained, so a request whose lookup fails leaves it null, and the next
            // request tries again.
            if (System.Web.HttpContext.Current.Session["UserName"] == null) GetCurrentUser();
            return View();
        }

        public ActionResult AdvanceSearch()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null) GetCurrentUser();
            return View();
        }

        public ActionResult Alerts()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null) GetCurrentUser();
            return View();
        }

        public ActionResult HelpDocuments()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null) GetCurrentUser();
            return View();
        }

        /// <summary>
        /// Unlike the pages above, this action re-reads the user on every request, whatever the
        /// session already holds.
        /// </summary>
        [SharePointContextFilter]
        public ActionResult MyAlerts()
        {
            GetCurrentUser();
            return View();
        }
        public ActionResult AlertSetting()
        {
            return View();
        }

        public ActionResult UserProfile( string accountid)
        {
            try
            {
                string Source = "";
                // Areas are keyed by RowKey. A duplicate RowKey makes ToDictionary throw, which
                // the outer catch turns into a redirect to the error page.
                var businessareadata = new Cyvivik.eContracts365.General.General().GetBusinessAreas(accountid).ToDictionary(loc => loc.RowKey);
                foreach (var item in businessareadata.Values)
                {
                    // An area whose parent ID equals its own RowKey is a root, and every other
                    // area is appended to its parent's ChildrenData. For example, A(parent A),
                    // B(parent A), C(parent B) gives A→[B] and B→[C]. If the parent key is absent,
                    // the indexer throws, the error is logged as low priority, and that area is
                    // left out of the tree.
                    if (item.ParentBusinessAreaID != item.RowKey)
                    {
                        try
                        {
                            businessareadata[item.ParentBusinessAreaID].ChildrenData.Add(item);
                        }
                        catch (Exception ex)
                        {
                            new eContracts365ErrorLog().LogError(ex, "GeneralController : UserProfile", accountid, LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.Exception.ToString());
                        }
                    }
                }
                // Only the first root found is serialized. With no root, p is null and the
                // serializer writes the text null.
                BusinessAreasEntity p = businessareadata.Values.FirstOrDefault(loc => loc.ParentBusinessAreaID == loc.RowKey);
                var settings = new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    Formatting = Newtonsoft.Json.Formatting.Indented
                };
                Source = JsonConvert.SerializeObject(p, settings);
                // This drops empty child arrays from the indented JSON. The match needs the
                // trailing comma, so it only removes an empty array that is followed by another
                // property.
                Source = Source.Replace("\"childrenData\": [],", "");
                ViewBag.Source = Source;
                return View();
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "GeneralController : UserProfile", accountid, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString());
                // Any failure sends the user to Error/Index without passing an errorMessage.
                return RedirectToAction("Index", "Error");
            }
        }
        public ActionResult LogOut()
        {
            System.Web.HttpContext.Current.Session["AccountID"] = null;
            System.Web.HttpContext.Current.Session["SPHostUrl"] = null;
            System.Web.HttpContext.Current.Session["APIKey"] = null;
            System.Web.HttpContext.Current.Session["CurrentUserId"] = null;
            System.Web.HttpContext.Current.Session["CurrentUserLoginName"] = null;
            System.Web.HttpContext.Current.Session["OEmail"] = null;
            System.Web.HttpContext.Current.Session["UserName"] = null;
            System.Web.HttpContext.Current.Session["UserTitle"] = null;
            System.Web.HttpContext.Current.Session["MaxRequestLength"] = null;
            return View();
        }

        public void GetCurrentUser()
        {
            string hostWebUrl = "";


            // Without SPHostUrl the account is looked up by an empty string. If an account still
            // comes back, new Uri("") below throws, and the outer catch logs it.
            if (System.Web.HttpContext.Current.Request.QueryString["SPHostUrl"] != null)
            {
                hostWebUrl = @Convert.ToString(System.Web.HttpContext.Current.Request.QueryString["SPHostUrl"]);
            }

            AccountManager.AccountManager AccountInformation = new AccountManager.AccountManager();
            AccountsEntity Account = new AccountsEntity();
            // This call sits outside the try, so its exceptions reach the calling action.
            Account = AccountInformation.GetAccountByHostURL(hostWebUrl);

            try
            {
                if (Account != null)
                {
                    // Bind Session Variables                
                    System.Web.HttpContext.Current.Session["AccountID"] = Account.PartitionKey;
                    System.Web.HttpContext.Current.Session["SPHostUrl"] = Account.HostURL;
                    System.Web.HttpContext.Current.Session["APIKey"] = Account.ApiKey;
                    string accountPartitionkey = Account.PartitionKey;
                    string ClientID = Account.ClientID;
                    string ClientSecret = Account.ClientSecret;



                    // These are set on the TokenHelper type before any token call, so the token
                    // requests below use this account's credentials.
                    TokenHelper.ClientId = ClientID;
                    TokenHelper.ClientSecret = ClientSecret;

                    Uri spHostUrl = new Uri(hostWebUrl);

                    string accessToken = "";
                    try
                    {
                        // A token from the cached SharePoint context is taken first. If the
                        // request also carries a context token, that token is validated and the
                        // access token derived from it replaces the first one.
                        var spContext = SharePointContextProvider.Current.GetSharePointContext(HttpContext);
                        if (spContext != null)
                        {
                            accessToken = spContext.UserAccessTokenForSPHost;
                        }
                        var contextToken = TokenHelper.GetContextTokenFromRequest(Request);
                        if (contextToken != null)
                        {

                            Uri sharepointUrl = Request.Url;
                            SharePointContextToken contextToken1 = null;
                            contextToken1 = TokenHelper.ReadAndValidateContextToken(contextToken, sharepointUrl.Authority);
                            try
                            {
                                // Failures of the refresh-token call are swallowed and the access
                                // token is still requested.
                                TokenHelper.GetRefreshToken(hostWebUrl, contextToken, sharepointUrl.Authority);
                            }
                            catch (Exception ex)
                            {
                                //caught the exception. no need to capture because this error some time ignorable. 
                            }

                            accessToken = TokenHelper.GetAccessToken(contextToken1, spHostUrl.Authority).AccessToken;
                        }
                        // With no token, none of the user session keys are written. Any error in
                        // this block is swallowed silently, so nothing is logged.
                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(spHostUrl.ToString(), accessToken);

                            Web web = clientContext.Web;
                            clientContext.Load(web);
                            // This takes two round trips: one loads the web, the next loads its
                            // CurrentUser.
                            clientContext.ExecuteQuery();

                            clientContext.Load(web.CurrentUser);
                            clientContext.ExecuteQuery();

                            System.Web.HttpContext.Current.Session["CurrentUserId"] = clientContext.Web.CurrentUser.Id;
                            System.Web.HttpContext.Current.Session["CurrentUserLoginName"] = clientContext.Web.CurrentUser.LoginName;

                            // Only the part of the login name after its last '|' is used. Both
                            // branches escape and URL-encode that segment into OEmail; a segment
                            // containing a backslash first goes through the regex replacement.
                            if ((clientContext.Web.CurrentUser.LoginName).Split('|').Last().Contains(@"\"))
                            {
                                System.Web.HttpContext.Current.Session["OEmail"] =
                                    HttpUtility.UrlEncode(Uri.EscapeUriString(Regex.Replace((clientContext.Web.CurrentUser.LoginName).Split('|').Last() ?? "", @"\\", @"\")));
                        }
                        else
                        {
                            System.Web.HttpContext.Current.Session["OEmail"] = HttpUtility.UrlEncode(Uri.EscapeUriString((clientContext.Web.CurrentUser.LoginName).Split('|').Last()));
                        }
                            System.Web.HttpContext.Current.Session["UserName"] = HttpUtility.UrlEncode(Uri.EscapeUriString(clientContext.Web.CurrentUser.Title));
                            // The first word of the display name, so "First Last" gives "First".
                            System.Web.HttpContext.Current.Session["UserTitle"] = clientContext.Web.CurrentUser.Title.Split(' ').First();

                            //to handle request length if throws maximum request length exceeded
                            if (ConfigurationManager.GetSection("system.web/httpRuntime") is HttpRuntimeSection)
                            {
                                System.Web.HttpContext.Current.Session["MaxRequestLength"] = "100000";
                            }

                            // The user record is matched on the same login segment, and UserID is
                            // stored only when a record is found.
                            var UserData = AccountInformation.GetUserDetails(Account.PartitionKey, "", (clientContext.Web.CurrentUser.LoginName).Split('|').Last(), "");
                         
                            if (UserData!=null)
                            {
                                System.Web.HttpContext.Current.Session["UserID"] = UserData.RowKey;
                            }
                        }


                    }
                    catch (Exception ex)
                    {



                    }




                }
            }
            catch (Exception ex)
            {
                // AccountID may already have been set earlier in this same call, so the log entry
                // can carry the new account.
                new eContracts365ErrorLog().LogError(ex, "GeneralController : GetCurrentUser", Convert.ToString(Session["AccountID"]), LogPriority.Low.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString());
            }
        }
        public ActionResult BusinessAreas()
        {
            return View();
        }

        public ActionResult EmailTask()
        {
            return View();
        }

        public ActionResult EmailRenewalTask()
        {
            return View();
        }
        /// <summary>
        /// Like MyAlerts, this re-reads the user on every request under the SharePoint context
        /// filter.
        /// </summary>
        [SharePointContextFilter]

        public ActionResult MyCalendar()
        {
            GetCurrentUser();
            return View();
        }
    }
}
