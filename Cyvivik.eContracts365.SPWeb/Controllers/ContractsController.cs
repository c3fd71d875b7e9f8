/*
 * Serves the contract pages of a SharePoint-hosted MVC app and the JSON endpoints used when a
 * contract is shared with external users. Most page actions only return their view. Several first
 * call GetCurrentUser when the session has no AccountID: it finds the tenant account from the
 * SPHostUrl query value, gets a SharePoint access token and stores tenant and user keys in Session
 * for later requests. The JSON endpoints pass their work to ContractManager, log any exception
 * through the shared objErrorLog, and return the exception message as JSON.
 * ShareContractCompleteByUser marks one external user complete and queues XML activity messages.
 * When no user is left "In Progress", it closes the collaboration, may move the contract status
 * forward, notifies the creator, records activity and swaps in the collaboration copies of the
 * documents; the two Generate helpers fill the placeholders in the notification text.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ClientContext = Microsoft.SharePoint.Client.ClientContext;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.oAuthManager;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    using AccountManager = Cyvivik.eContracts365.AccountManager.AccountManager;
    using ContractManager = Cyvivik.eContracts365.ContractManager.ContractManager;
    using DocumentManager = Cyvivik.eContracts365.DocumentManager.DocumentManager;
    using General = Cyvivik.eContracts365.General.General;
    using NotificationManager = Cyvivik.eContracts365.General.NotificationManager;
    using UserActivityManager = Cyvivik.eContracts365.General.UserActivityManager;
    using UtilityManager = Cyvivik.eContracts365.UtilityManager.UtilityManager;

    /// <summary>
    /// Each action creates its own manager objects, and the only state shared between requests is
    /// what GetCurrentUser puts into Session.
    /// </summary>
    public class ContractsController : Controller
    {
        /// <summary>
        /// One logger per controller instance. Every catch block creates a new one if this field is
        /// null before logging, so logging does not depend on this initializer having run.
        /// </summary>
        private ErrorLogManager.eContracts365ErrorLog objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
        // GET: Contracts
        /// <summary>
        ///     This is the home page on Dashboard.
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            // Session is filled lazily: GetCurrentUser runs only while AccountID is missing, so it
            // runs once per session after the account is found, and again on each visit while no
            // account matches.
            if (HttpContext.Session["AccountID"] == null)
                GetCurrentUser();
            return View();
        }

        /// <summary>
        /// Unlike Index, this view renders without trying to fill the session.
        /// </summary>
        public ActionResult Index_New()
        {
            return View();
        }

        /// <summary>
        ///     Renders Contract Details page.
        /// </summary>
        /// <returns></returns>
        [SharePointContextFilter]
        public ActionResult ContractDetails(string contractid)
        {
            // Runs after SharePointContextFilter; the contractid argument is not read here, only
            // the session is prepared before the view renders.
            if (HttpContext.Session["AccountID"] == null)
                GetCurrentUser();
            return View();
        }

        /// <summary>
        /// Renders without the session check that ContractDetails performs.
        /// </summary>
        public ActionResult ViewContract(string contractid)
        {
            return View();
        }

        /// <summary>
        ///     Renders Create Contract page.
        /// </summary>
        /// <returns></returns>
        public ActionResult CreateContract()
        {
            // Same lazy session setup as Index before the create form renders.
            if (HttpContext.Session["AccountID"] == null)
                GetCurrentUser();
            return View();
        }

        /// <summary>
        /// Plain view, no session setup.
        /// </summary>
        public ActionResult EditContract()
        {
            return View();
        }

        /// <summary>
        ///     This Action used to render Contract Summary page.
        /// </summary>
        /// <returns></returns>
        public ActionResult ContractSummary()
        {
            // Plain view, no session setup.
            return View();
        }

        /// <summary>
        ///     This Action used to render Contract Pipeline Page
        /// </summary>
        /// <returns></returns>
        [FeatureActionFilters]
        public ActionResult Pipeline()
        {
            // FeatureActionFilters runs before this body; the action itself only returns the view.
            return View();
        }

        /// <summary>
        ///     This Action used to render Contract Document Page
        /// </summary>
        /// <returns></returns>
        public ActionResult Documents()
        {
            // Plain view, no session setup.
            return View();
        }

        /// <summary>
        /// Builds the tenant's business areas into a tree and places its JSON in ViewBag.Source; an
        /// area whose ParentBusinessAreaID equals its own RowKey is treated as the root.
        /// </summary>
        private void GetBusinessAreas()
        {
            // With no AccountID in session nothing happens and ViewBag.Source is not set at all.
            if (Session["AccountID"] != null)
            {
                var objGeneral = new General();
                var TenantID = Convert.ToString(Session["AccountID"]);
                // Starts empty so that any failure below still leaves the view an empty string.
                var jsonBusinessArea = "";
                try
                {
                    // Keyed by RowKey so parents can be found directly; a duplicate RowKey makes
                    // ToDictionary throw, which the outer catch logs, leaving the JSON empty.
                    Dictionary<string, BusinessAreasEntity> dictBusinessAreasEntity =
                        objGeneral.GetBusinessAreas(TenantID).ToDictionary(loc => loc.RowKey);
                    // Links each non-root area under its parent. Example: A (parent A), B (parent
                    // A), C (parent B) gives A.ChildrenData = [B] and B.ChildrenData = [C].
                    foreach (var loc in dictBusinessAreasEntity.Values)
                        if (loc.ParentBusinessAreaID != loc.RowKey)
                            try
                            {
                                // A parent RowKey that is not in the dictionary throws here; the
                                // inner catch logs it and the loop goes on, so that area and its
                                // subtree are simply left out of the tree.
                                dictBusinessAreasEntity[loc.ParentBusinessAreaID].ChildrenData.Add(loc);
                            }
                            catch (Exception ex)
                            {
                                if (objErrorLog == null)
                                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                                objErrorLog.LogError(ex, "ContractsController : GetBusinessAreas", TenantID,
                                    ErrorLogManager.LogPriority.Medium.ToString(),
                                    ErrorLogManager.ModuleType.ContractCentral.ToString(),
                                    ErrorLogManager.LogType.Job.ToString());
                            }

                    // First throws when no area points to itself, which the outer catch turns into
                    // an empty result; with several roots only the first one found is serialized.
                    var rootNode = dictBusinessAreasEntity.Values.First(loc =>
                        loc.ParentBusinessAreaID == loc.RowKey);
                    // camelCase names are what make the literal "childrenData" in the Replace
                    // below match the property.
                    var settings = new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        Formatting = Formatting.Indented
                    };
                    jsonBusinessArea = JsonConvert.SerializeObject(rootNode, settings);
                    // Removes empty child arrays as text. It matches only the indented form with
                    // one space and a trailing comma, so an empty array that is the last property
                    // of an object stays in the JSON.
                    jsonBusinessArea = jsonBusinessArea.Replace("\"childrenData\": [],", "");
                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                        objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "ContractsController : GetBusinessAreas", TenantID,
                        ErrorLogManager.LogPriority.Medium.ToString(),
                        ErrorLogManager.ModuleType.ContractCentral.ToString(),
                        ErrorLogManager.LogType.Job.ToString());
                }

                // Set after the try, so a failed build still gives the view an empty string.
                ViewBag.Source = jsonBusinessArea;
            }
        }

        /// <summary>
        ///     This Action used to render Contract Summary Page
        /// </summary>
        /// <returns></returns>
        public ActionResult Create()
        {
            // Only returns the view.
            return View();
        }

        public ActionResult Edit(int id)
        {
            // The id is not read; only the view is returned.
            return View();
        }

        //
        // GET: /Contracts/Delete/5

        public ActionResult Delete(int id)
        {
            // Only the view is returned; nothing is deleted here.
            return View();
        }

        /// <summary>
        /// Called by page actions when the session has no AccountID. It resolves the account from
        /// SPHostUrl, sets tenant keys, sets the app credentials for TokenHelper, gets an access
        /// token, then loads the SharePoint user and stores user keys in Session.
        /// </summary>
        public void GetCurrentUser()
        {
            var SPHostUrl = "";
            // When the query string has no SPHostUrl, the lookup below uses an empty string.
            if (HttpContext.Request.QueryString["SPHostUrl"] != null)
                SPHostUrl = Convert.ToString(HttpContext.Request.QueryString["SPHostUrl"]);

            var objAccountManager = new AccountManager();
            var accountDetails = new AccountsEntity();
            // Every session key below is set only when an account matches this host URL.
            accountDetails = objAccountManager.GetAccountByHostURL(SPHostUrl);
            if (accountDetails != null)
            {
                // The tenant keys are stored before any token work, so even if that work fails,
                // AccountID is set and the page actions will not call this method again in this
                // session.
                HttpContext.Session["AccountID"] = accountDetails.PartitionKey;
                HttpContext.Session["SPHostUrl"] = accountDetails.HostURL;
                HttpContext.Session["APIKey"] = accountDetails.ApiKey;

                var TenantID = accountDetails.PartitionKey;
                var appClientID = accountDetails.ClientID;
                var appClientSecret = accountDetails.ClientSecret;
                // TokenHelper.ClientId and ClientSecret are assigned on the type, so the values
                // are shared by every request in the process until the next assignment; they must
                // be set before the token calls below.
                TokenHelper.ClientId = appClientID;
                TokenHelper.ClientSecret = appClientSecret;
                //Getting the uri from string.
                var hostUri = new Uri(SPHostUrl);

                var accessToken = "";

                try
                {
                    // First source for the token: the user token of the current SharePoint
                    // context, if one exists.
                    var spContext = SharePointContextProvider.Current.GetSharePointContext(HttpContext);
                    if (spContext != null) accessToken = spContext.UserAccessTokenForSPHost;

                    // When the request carries a context token, it wins. The token is checked
                    // against this request's authority and exchanged below for a new access token
                    // for the host.
                    string contextToken = TokenHelper.GetContextTokenFromRequest(Request);

                    if (contextToken != null)
                    {
                        Uri currentUri = Request.Url;
                        SharePointContextToken spContextToken = null;
                        spContextToken = TokenHelper.ReadAndValidateContextToken(contextToken, currentUri.Authority);
                        // Only the refresh-token call is wrapped, so its failure is logged and the
                        // access-token exchange still runs.
                        try
                        {
                            var refreshToken2 = TokenHelper.GetRefreshToken(SPHostUrl, contextToken, currentUri.Authority);
                        }
                        catch (Exception ex)
                        {
                            if (objErrorLog == null)
                                objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                            objErrorLog.LogError(ex, "ContractsController : GetCurrentUser", TenantID,
                                ErrorLogManager.LogPriority.Medium.ToString(),
                                ErrorLogManager.ModuleType.ContractCentral.ToString(),
                                ErrorLogManager.LogType.Job.ToString());
                        }

                        // Asks for a token for the SharePoint host's authority, not this app's.
                        var newAccessToken = TokenHelper.GetAccessToken(spContextToken, hostUri.Authority);
                        accessToken = newAccessToken.AccessToken;
                    }

                    // Without any token the user keys stay unset and nothing is logged.
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        //Finally getting the client context
                        ClientContext clientContext =
                            TokenHelper.GetClientContextWithAccessToken(hostUri.ToString(), accessToken);
                        var web = clientContext.Web;
                        // Two round trips: the first loads the web, the second loads its
                        // CurrentUser; Id, LoginName and Title are read only after the second.
                        clientContext.Load(web);
                        clientContext.ExecuteQuery();
                        clientContext.Load(web.CurrentUser);
                        clientContext.ExecuteQuery();
                        HttpContext.Session["CurrentUserId"] = clientContext.Web.CurrentUser.Id;
                        HttpContext.Session["CurrentUserLoginName"] = clientContext.Web.CurrentUser.LoginName;
                        // The login name is split on '|' and only its last part is used, e.g.
                        // "x|y|name" gives "name". Both branches then apply Uri.EscapeUriString
                        // and HttpUtility.UrlEncode, so OEmail holds a URL-encoded value.
                        if (clientContext.Web.CurrentUser.LoginName.Split('|').Last().Contains("\\"))
                            HttpContext.Session["OEmail"] = HttpUtility.UrlEncode(
                                Uri.EscapeUriString(System.Text.RegularExpressions.Regex.Replace(
                                    clientContext.Web.CurrentUser.LoginName.Split('|').Last() ?? "", @"\\", "\\")));
                        else
                            HttpContext.Session["OEmail"] = HttpUtility.UrlEncode(
                                Uri.EscapeUriString(clientContext.Web.CurrentUser.LoginName.Split('|').Last()));
                        // UserName is URL-encoded too, so readers must decode it; UserTitle below
                        // is the raw first word.
                        HttpContext.Session["UserName"] = HttpUtility.UrlEncode(
                            Uri.EscapeUriString(clientContext.Web.CurrentUser.Title));
                        // First word of the display title, e.g. "First Last" gives "First"; a
                        // title with no spaces is kept whole.
                        HttpContext.Session["UserTitle"] = clientContext.Web.CurrentUser.Title.Split(' ').First();

                        // MaxRequestLength is stored as the fixed string "100000" whenever the
                        // httpRuntime section exists; the section's own value is not read.
                        var section = ConfigurationManager.GetSection("system.web/httpRuntime") as HttpRuntimeSection;
                        if (section != null)
                            HttpContext.Session["MaxRequestLength"] = "100000";

                        // Looks up the app's user record by the same last part of the login name;
                        // UserID is set only when that record exists.
                        var user = objAccountManager.GetUserDetails(accountDetails.PartitionKey, "",
                            clientContext.Web.CurrentUser.LoginName.Split('|').Last(), "");
                        if (user != null)
                            HttpContext.Session["UserID"] = user.RowKey;
                    }
                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                        objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "ContractsController : GetCurrentUser", TenantID,
                        ErrorLogManager.LogPriority.Medium.ToString(),
                        ErrorLogManager.ModuleType.ContractCentral.ToString(),
                        ErrorLogManager.LogType.Job.ToString());
                }
            }
        }

        /// <summary>
        ///     This Action used to render Contract Summary Page
        /// </summary>
        /// <returns></returns>
        [FeatureActionFilters]
        public ActionResult BulkContractCreate()
        {
            // FeatureActionFilters runs before this body; the action only returns the view.
            return View();
        }

        public ActionResult Shared(string contractid)
        {
            // Same lazy session setup as the other page actions before the shared-contract view
            // renders.
            if (HttpContext.Session["AccountID"] == null)
                GetCurrentUser();
            return View();
        }

        /// <summary>
        ///     Gets collaboration comment
        /// </summary>
        /// <param name="accountid"></param>
        /// <param name="collaborationid"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult GetContractCollaborationComment(string accountid, string collaborationid)
        {
            // Stays null only if the lookup throws; a null result from the lookup returns early
            // below.
            IEnumerable<ContractCollaborationComment> contractCollaborationComment = null;
            var lstContext = new List<ContractCollaborationComment>();

            try
            {
                contractCollaborationComment =
                    new ContractManager().GetContractCollaborationComment(accountid, collaborationid);
                // A null result gives the plain string "No contract found" rather than an empty
                // array.
                if (contractCollaborationComment == null)
                {
                    return Json("No contract found", JsonRequestBehavior.AllowGet);
                }

                // Puts the oldest comment first and the rest newest first. Example: PostDates 1,
                // 2, 3, 4 give 1, 4, 3, 2; an empty list stays empty and serializes as "[]".
                var ordered = contractCollaborationComment.ToList().OrderBy(x => x.PostDate).ToList();
                var ordered1 = ordered.FirstOrDefault();
                var ordered2 = ordered.Skip(1).ToList().OrderByDescending(x => x.PostDate).ToList();
                if (ordered1 != null) ordered2.Insert(0, ordered1);
                contractCollaborationComment = ordered2.AsEnumerable();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "ContractsController : GetContractCollaborationComment", accountid,
                    ErrorLogManager.LogPriority.Medium.ToString(),
                    ErrorLogManager.ModuleType.ContractCentral.ToString(),
                    ErrorLogManager.LogType.Job.ToString(), collaborationid);
                // Failures return the exception message as a JSON string, so callers must tell it
                // apart from data.
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            // The list is serialized by Newtonsoft and then wrapped by MVC Json, so the client
            // gets a JSON string that holds JSON text and must parse it twice.
            return Json(JsonConvert.SerializeObject(contractCollaborationComment), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        ///     Gets collaboration link for external users
        /// </summary>
        /// <param name="accountid"></param>
        /// <param name="collaborationid"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult GetContractCollaborationLink(string accountid, string collaborationid, string UserName,
            string ContractID)
        {
            // Builds the access link to the Shared page for one collaboration user, or returns an
            // empty string when no user matches.
            var contractCollaboration = new ContractCollaboration();
            IEnumerable<ContractCollaborationUser> contractCollaborationUser = null;
            var url = "";
            try
            {
                var cm = new ContractManager();
                contractCollaboration = cm.GetContractCollaborationDetail(accountid, collaborationid);
                // Both lookups run before either result is checked, so a missing collaboration
                // still costs the user query.
                contractCollaborationUser = cm.GetContractCollaborationUserStatus(accountid, collaborationid, "");
                if (contractCollaboration == null)
                {
                    return Json("No contract found", JsonRequestBehavior.AllowGet);
                }

                if (contractCollaborationUser == null)
                {
                    return Json("No Users found", JsonRequestBehavior.AllowGet);
                }

                // The user is matched on SendTo equal to UserName; the first match wins, and no
                // match leaves url as "".
                var user = contractCollaborationUser.FirstOrDefault(x => x.SendTo == UserName);
                // The link is the SiteUrl app setting plus /Contracts/Shared with AccountID,
                // ContractID, UserName (the user's EmailID) and Code (the user's RowKey). The
                // values are joined without URL encoding.
                if (user != null)
                    url = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl")) +
                          "/Contracts/Shared?AccountID=" + accountid + "&ContractID=" + ContractID + "&UserName=" +
                          user.EmailID + "&Code=" + user.RowKey;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "ContractsController : GetContractCollaborationComment", accountid,
                    ErrorLogManager.LogPriority.Medium.ToString(),
                    ErrorLogManager.ModuleType.ContractCentral.ToString(),
                    ErrorLogManager.LogType.Job.ToString(), collaborationid);
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            // On success the link goes back as a plain JSON string.
            return Json(url, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        ///     Gets contract collaboration user information
        /// </summary>
        /// <param name="accountid"></param>
        /// <param name="username"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult GetContractCollaborationUser(string accountid, string username, string code)
        {
            // Returns one collaboration user found by account, user name and code.
            ContractCollaborationUser contractCollaborationUser = null;

            try
            {
                // The code must match together with the user name, as in the Code value of the
                // link built by GetContractCollaborationLink.
                contractCollaborationUser =
                    new ContractManager().GetContractCollaborationUser(accountid, username, code);
                if (contractCollaborationUser == null)
                {
                    return Json("No contract found", JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "ContractsController : GetContractCollaborationUser", accountid,
                    ErrorLogManager.LogPriority.Medium.ToString(),
                    ErrorLogManager.ModuleType.ContractCentral.ToString(),
                    ErrorLogManager.LogType.Job.ToString(), username, code);
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            // Unlike the other getters, the entity goes straight to MVC Json, so the client gets
            // an object, not JSON text inside a string.
            return Json(contractCollaborationUser, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        ///     Posts collaboration comment
        /// </summary>
        /// <param name="accountid"></param>
        /// <param name="contractCollaborationComment"></param>
        /// <returns></returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult PostShareComment(string accountid,
            ContractCollaborationComment contractCollaborationComment)
        {
            // Only the result of saving the comment decides the success message. The notification
            // steps after it either finish or throw into the catch.
            var blnStatus = false;
            try
            {
                var cm = new ContractManager();
                // The comment is saved first. An exception in the notification steps then returns
                // the exception message even though the comment may already be stored.
                blnStatus = cm.CreateContractCollaborationComment(accountid, contractCollaborationComment);

                ContractCollaboration objCollaboration = null;
                objCollaboration = cm.GetContractCollaborationDetail(accountid,
                    contractCollaborationComment.ContractCollaborationID);
                // Notification happens only when the collaboration exists and the account defines
                // the "New Comment to Task by External User" alert.
                if (objCollaboration != null)
                {
                    var um = new UtilityManager();
                    var objContract = cm.GetContractDetails(accountid, "", objCollaboration.ContractID, "", "");
                    var alert = new NotificationManager();
                    AlertsEntity objAlert = null;
                    objAlert = alert.GetAlertDetailByEventName(accountid, "New Comment to Task by External User");
                    if (objAlert != null)
                    {
                        // Defaults that the account settings below may override.
                        var dateFormat = "MM/dd/yyyy";
                        var fromEmail = "no-reply@notifications.example";
                        var EmailHeader = "";
                        var EmailFooter = "";
                        var EmailFooterUrl = "";
                        var objAccountSettings =
                            um.GetSingleEntityByAccountID<AccountSettingEntity>(accountid, "AccountSetting");
                        if (objAccountSettings != null && !string.IsNullOrEmpty(objAccountSettings.DateFormat))
                            dateFormat = objAccountSettings.DateFormat.ToLower().Replace("mm", "MM");
                        // A custom sender address is used only when it is set and the branding
                        // feature is on.
                        if (objAccountSettings != null && !string.IsNullOrEmpty(objAccountSettings.NotificationEmail) &&
                            objAccountSettings.CompanyBrandingFeature)
                            fromEmail = objAccountSettings.NotificationEmail;
                        if (objAccountSettings != null && !string.IsNullOrEmpty(objAccountSettings.EmailHeader))
                            EmailHeader = objAccountSettings.EmailHeader;
                        if (objAccountSettings != null && !string.IsNullOrEmpty(objAccountSettings.EmailFooter))
                            EmailFooter = objAccountSettings.EmailFooter;
                        if (objAccountSettings != null && !string.IsNullOrEmpty(objAccountSettings.EmailFooterUrl))
                            EmailFooterUrl = objAccountSettings.EmailFooterUrl;

                        var EventName = objAlert.AlertTitle;
                        var EventDescription = objAlert.AlertText;

                        // The description uses the HTML-encoded comment in the AlertText template,
                        // while the title below uses the raw comment in the AlertTitle template,
                        // prefixed with the event name.
                        EventDescription = GenerateNotificationDescriptionShareComent(accountid,
                            contractCollaborationComment.PostBy, objContract.ContractTitle, objContract.RowKey,
                            HttpUtility.HtmlEncode(contractCollaborationComment.Comment), objAlert.AlertText, objContract.BusinessArea);

                        EventName = objAlert.EventName + ": " + GenerateNotificationDescriptionShareComent(accountid,
                                        contractCollaborationComment.PostBy, objContract.ContractTitle,
                                        objContract.RowKey,
                                        contractCollaborationComment.Comment, objAlert.AlertTitle,
                                        objContract.BusinessArea);

                        var notification = new NotificationManager();
                        var objNotification = new NotificationsEntity();
                        objNotification.ContractID = objCollaboration.ContractID;
                        objNotification.Category = "Comment";
                        objNotification.NotificationDate = DateTime.UtcNow;
                        objNotification.NotificationTitle = EventName;
                        objNotification.UserDismissed = "No";
                        objNotification.Priority = "Medium";
                        objNotification.NotificationDescription = EventDescription;
                        // The notification and the email both go to the user who created the
                        // collaboration.
                        objNotification.UserID = objCollaboration.CreatedBy;
                        notification.CreateNotification(accountid, objNotification);

                        // The creator's id is passed as the fourth argument, so the lookup is by
                        // user id rather than by login name.
                        var objUserDetails = new AccountManager().GetUserDetails(accountid, "", "",
                            objCollaboration.CreatedBy);
                        um.SendEmail(fromEmail, objUserDetails.EmailID, objCollaboration.CreatedBy,
                            objCollaboration.CreatedBy, objNotification.NotificationTitle,
                            EventDescription, dateFormat, "", true,
                            EmailHeader, EmailFooter, EmailFooterUrl, "");
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                // On failure the posted comment is serialized to XML and logged with Critical
                // priority, so the input can be seen in the log.
                var xs = new System.Xml.Serialization.XmlSerializer(contractCollaborationComment.GetType());
                var sw = new StringWriter();
                xs.Serialize(sw, contractCollaborationComment);
                var Data = sw.ToString();
                objErrorLog.LogError(ex, "ContractsController : Post", accountid,
                    ErrorLogManager.LogPriority.Critical.ToString(),
                    ErrorLogManager.ModuleType.ContractCentral.ToString(),
                    ErrorLogManager.LogType.Job.ToString(), Data);
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            // The success reply uses DenyGet, which suits this POST action; the other replies
            // allow GET.
            if (blnStatus)
                return Json("Send for Sharing", JsonRequestBehavior.DenyGet);
            return Json("Sending Contract for Signature Failed", JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        ///     Gets contract collaboration detail
        /// </summary>
        /// <param name="accountid"></param>
        /// <param name="collaborationid"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult GetContractCollaboration(string accountid, string collaborationid)
        {
            ContractCollaboration contractCollaboration = null;
            // The literal text "{accountid}" is rejected before any lookup.
            if (accountid == "{accountid}")
            {
                return Json("Invalid account id", JsonRequestBehavior.AllowGet);
            }

            try
            {
                contractCollaboration = new ContractManager().GetContractCollaborationDetail(accountid, collaborationid);
                if (contractCollaboration == null)
                {
                    return Json("No contract found", JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "ContractsController : GetContractCollaboration", accountid,
                    ErrorLogManager.LogPriority.Medium.ToString(),
                    ErrorLogManager.ModuleType.ContractCentral.ToString(),
                    ErrorLogManager.LogType.Job.ToString(), collaborationid);
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            // Serialized twice, like the comment list: the client must parse a JSON string that
            // holds JSON text.
            return Json(JsonConvert.SerializeObject(contractCollaboration), JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        ///     Share Contract complete by external users
        /// </summary>
        /// <param name="accountid">Accounts ID of the contract</param>
        /// <param name="username">USername of External User</param>
        /// <param name="code">Sharing Code</param>
        /// <returns></returns>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult ShareContractCompleteByUser(string accountid, string username, string code)
        {
            // Stays false when the user is not found, so an unknown user or code gets the failure
            // message without any exception.
            var blnStatus = false;
            try
            {
                var cm = new ContractManager();
                ContractCollaborationUser objCollaboraionUser = null;
                ContractCollaboration objCollaboration = null;

                // Filled and saved only on the path where the whole collaboration completes.
                var objactivity = new UserActivityEntity();
                objCollaboraionUser = cm.GetContractCollaborationUser(accountid, username, code);
                if (objCollaboraionUser != null)
                {
                    // Status is set before saving so the saved record and the queued message below
                    // both carry "Complete".
                    objCollaboraionUser.Status = "Complete";
                    blnStatus = cm.CompleteContractCollaborationUser(accountid, objCollaboraionUser);
                    IEnumerable<ContractCollaborationUser> objUsers = null;
                    // Asked after this user's completion is saved, so the current user is no
                    // longer counted among those "In Progress".
                    objUsers = cm.GetContractCollaborationUserStatus(accountid,
                        objCollaboraionUser.ContractCollaborationID, "In Progress");
                    objCollaboration = cm.GetContractCollaborationDetail(accountid,
                        objCollaboraionUser.ContractCollaborationID);

                    var objContract = cm.GetContractDetails(accountid, "", objCollaboration.ContractID, "", "");
                    // Messages for the "contracts" queue are XML built by string joining; values
                    // are inserted without escaping.
                    var lstMessage = string.Empty;
                    lstMessage += "<Message>";
                    lstMessage += "<TenantID>" + accountid + "</TenantID>";
                    lstMessage += "<ItemID>" + objCollaboraionUser.RowKey + "</ItemID>";
                    lstMessage += "<ContractID>" + objCollaboration.ContractID + "</ContractID>";
                    lstMessage += "<Action>ContractShare</Action>";
                    lstMessage += "<ItemStatus>" + objCollaboraionUser.Status + "</ItemStatus>";
                    lstMessage += "<ItemCategory>ContractCollaborationUser</ItemCategory>";
                    // Joining a bool with a string gives "True" or "False", so the element text is
                    // "True".
                    lstMessage += "<isUpdate>" + true + "</isUpdate>";
                    lstMessage += "<Contract>ContractActivity</Contract>";
                    lstMessage += "</Message>";
                    var objQringH = new QueueStorageHandler("contracts");
                    objQringH.InsertMessage(lstMessage);
                    // No user left "In Progress" means this was the last one, so the whole
                    // collaboration is closed.
                    if (objUsers.Count() == 0)
                    {
                        objCollaboration.Status = "Complete";

                        // ShareWorkflow is changed only in memory; it is saved only if the
                        // auto-status branch below calls UpdateContract.
                        objContract.ShareWorkflow = "Complete";
                        cm.CompleteContractCollaboration(accountid, objCollaboration);
                        lstMessage = string.Empty;
                        lstMessage += "<Message>";
                        lstMessage += "<TenantID>" + accountid + "</TenantID>";
                        lstMessage += "<ItemID>" + objCollaboration.RowKey + "</ItemID>";
                        lstMessage += "<ContractID>" + objCollaboration.ContractID + "</ContractID>";
                        lstMessage += "<Action>ContractShare</Action>";
                        lstMessage += "<ItemStatus>" + objCollaboration.Status + "</ItemStatus>";
                        lstMessage += "<ItemCategory>ContractCollaboration</ItemCategory>";
                        lstMessage += "<isUpdate>" + true + "</isUpdate>";
                        lstMessage += "<Contract>ContractActivity</Contract>";
                        lstMessage += "</Message>";
                        objQringH.InsertMessage(lstMessage);

                        // The status moves automatically only when the collaboration asks for it
                        // and the contract is not finalized.
                        if (objCollaboration.AutoUpdateStatus == "Yes" &&
                            objContract.IsFinalized != "Yes")
                        {
                            var prevStatus = objContract.Status;

                            // The fixed target status, also used as CurStatus in the status
                            // message below.
                            string strAutoStatus = "Negotiation Complete";

                            // Built before Status changes, so the Undo link carries the old
                            // status; the HTML is stored on the contract for the UI to show.
                            objContract.StatusChangedAlert = "The status of this contract was automatically updated to '" + strAutoStatus + "'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + objContract.Status + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                            objContract.PreviousStatus = objContract.Status;
                            objContract.Status = strAutoStatus;
                            // The last argument is passed as true; the contract then holds the new
                            // Status, PreviousStatus, the alert HTML and ShareWorkflow.
                            cm.UpdateContract(accountid, objCollaboration.ContractID, objContract, true);
                            // Save in Activity Table
                            lstMessage = string.Empty;
                            lstMessage += "<Message>";
                            lstMessage += "<TenantID>" + accountid + "</TenantID>";
                            lstMessage += "<ItemTitle>" + objContract.ContractTitle + "</ItemTitle>";
                            lstMessage += "<ItemID>" + objContract.RowKey + "</ItemID>";
                            lstMessage += "<ParentItemID></ParentItemID>";
                            lstMessage += "<ParentItemName></ParentItemName>";
                            lstMessage += "<ContractID>" + objContract.RowKey + "</ContractID>";
                            lstMessage += "<Action>ContractCreation</Action>";
                            lstMessage += "<User>" + username + "</User>";
                            lstMessage += "<ItemStatus>" + objContract.Status + "</ItemStatus>";
                            if (objContract.IsFinalized != "Yes")
                                lstMessage += "<ItemCategory>PipelineStatus</ItemCategory>";
                            else
                                lstMessage += "<ItemCategory>ContractStatus</ItemCategory>";
                            // DateTime.Now gives local time formatted by the current culture,
                            // unlike the UtcNow values used elsewhere in this method.
                            lstMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                            lstMessage += "<isUpdate>" + false + "</isUpdate>";
                            lstMessage += "<Contract>ContractActivity</Contract>";
                            lstMessage += "</Message>";
                            objQringH.InsertMessage(lstMessage);

                            var dm = new DocumentManager();
                            List<DocumentEntity> lstDocs =
                                dm.GetContractDocumentsWithFoldersAll(accountid, objContract.RowKey).ToList();
                            // Only the first document marked IsPrimary "Yes" takes the new status;
                            // with none marked, the documents are not changed.
                            if (lstDocs.Count > 0)
                            {
                                DocumentEntity objDoc = null;
                                objDoc = lstDocs.ToArray().FirstOrDefault(DL => DL.IsPrimary == "Yes");
                                if (objDoc != null)
                                {
                                    objDoc.DocumentStatus = objContract.Status;
                                    objDoc.ModifiedBy = objContract.ModifiedBy;
                                    objDoc.Modified = DateTime.UtcNow;
                                    // Merged directly into the ContractDocuments table, not
                                    // through DocumentManager.
                                    new TableStorageHandler()
                                        .Merge("ContractDocuments", objDoc, true);
                                }
                            }
                            lstMessage = "";
                            lstMessage += "<Message>";
                            lstMessage += "<TenantID>" + accountid + "</TenantID>";
                            lstMessage += "<ContractID>" + objCollaboration.ContractID + "</ContractID>";
                            lstMessage += "<PrevStatus>" + prevStatus + "</PrevStatus>";
                            lstMessage += "<CurStatus>" + strAutoStatus + "</CurStatus>";
                            lstMessage += "<Contract>StatusUpdated</Contract>";
                            lstMessage += "</Message>";
                            // The status change goes through ContractManager.AddContractMessage,
                            // not the queue handler used above.
                            cm.AddContractMessage(lstMessage);
                        }

                        IEnumerable<ContractCollaborationUser> objContractCollaborationUsers = null;

                        objContractCollaborationUsers = cm.GetContractCollaborationUserStatus(accountid,
                            objCollaboraionUser.ContractCollaborationID, "");
                        // Joins every SendTo with "; ", e.g. a, b, c gives "a; b; c". Aggregate
                        // without a seed throws on an empty list, which the outer catch turns into
                        // the exception message.
                        var sendTo = objContractCollaborationUsers.Select(i => i.SendTo)
                            .Aggregate((i, j) => i + "; " + j);

                        var objNotification = new NotificationManager();
                        AlertsEntity objAlert = null;
                        // The creator is notified only when the account defines the "External
                        // Share Finish" alert; the activity and document steps below run either
                        // way.
                        objAlert = objNotification.GetAlertDetailByEventName(accountid, "External Share Finish");
                        if (objAlert != null)
                        {
                            var um = new UtilityManager();
                            var dateFormat = "MM/dd/yyyy";
                            var fromEmail = "no-reply@notifications.example";
                            var EmailHeader = "";
                            var EmailFooter = "";
                            var EmailFooterUrl = "";
                            var objAccountSettings =
                                um.GetSingleEntityByAccountID<AccountSettingEntity>(accountid, "AccountSetting");
                            // Same normalization as in PostShareComment, e.g. "DD/MM/YYYY" becomes
                            // "dd/MM/yyyy".
                            if (objAccountSettings != null && !string.IsNullOrEmpty(objAccountSettings.DateFormat))
                                dateFormat =
                                    objAccountSettings.DateFormat.ToLower().Replace("mm", "MM");
                            if (objAccountSettings != null &&
                                !string.IsNullOrEmpty(objAccountSettings.NotificationEmail) &&
                                objAccountSettings.CompanyBrandingFeature)
                                fromEmail = objAccountSettings.NotificationEmail;
                            if (objAccountSettings != null && !string.IsNullOrEmpty(objAccountSettings.EmailHeader))
                                EmailHeader = objAccountSettings.EmailHeader;
                            if (objAccountSettings != null && !string.IsNullOrEmpty(objAccountSettings.EmailFooter))
                                EmailFooter = objAccountSettings.EmailFooter;
                            if (objAccountSettings != null && !string.IsNullOrEmpty(objAccountSettings.EmailFooterUrl))
                                EmailFooterUrl = objAccountSettings.EmailFooterUrl;

                            var EventName = objAlert.AlertTitle;
                            var EventDescription = objAlert.AlertText;

                            // The description uses the AlertText template and the title below uses
                            // AlertTitle, both filled with the same contract values and
                            // participant list.
                            EventDescription = GenerateNotificationDescriptionShare(accountid, objContract.ContractTitle,
                                objContract.RowKey,
                                sendTo, objAlert.AlertText, objContract.BusinessArea);

                            EventName = objAlert.EventName + ": " + GenerateNotificationDescriptionShare(accountid,
                                            objContract.ContractTitle,
                                            objContract.RowKey,
                                            sendTo, objAlert.AlertTitle, objContract.BusinessArea);

                            var objAlertNotification = new NotificationManager();
                            var objAlertMsgNotification = new NotificationsEntity();
                            objAlertMsgNotification.ContractID = objContract.RowKey;
                            objAlertMsgNotification.Category = "Contract";
                            objAlertMsgNotification.NotificationDate = DateTime.UtcNow;
                            objAlertMsgNotification.NotificationTitle = EventName;
                            objAlertMsgNotification.UserDismissed = "No";
                            objAlertMsgNotification.Priority = "Medium";
                            objAlertMsgNotification.NotificationDescription = EventDescription;
                            // As with comments, the notification and email go to the
                            // collaboration's creator.
                            objAlertMsgNotification.UserID = objCollaboration.CreatedBy;
                            objAlertNotification.CreateNotification(accountid, objAlertMsgNotification);

                            var objUserDetails = new AccountManager().GetUserDetails(accountid, "", "",
                                objCollaboration.CreatedBy);
                            um.SendEmail(fromEmail, objUserDetails.EmailID, objCollaboration.CreatedBy,
                                objCollaboration.CreatedBy, objAlertMsgNotification.NotificationTitle,
                                EventDescription, dateFormat, "", true,
                                EmailHeader, EmailFooter, EmailFooterUrl, "");
                        }
                        // ContractTitle is left empty; only the contract id ties this activity to
                        // the contract.
                        objactivity.Activity = "Contract Sharing Negotiation Complete.";
                        objactivity.Object = "Contract";
                        objactivity.ObjectID = objContract.RowKey;
                        objactivity.ParentObject = "";
                        objactivity.ParentObjectID = "";
                        objactivity.ContractTitle = "";
                        var objActivityMgr = new UserActivityManager();
                        objActivityMgr.CreateUserActivity(accountid, objactivity);

                        // Document replacement has its own try with an empty catch, so any failure
                        // here is silently ignored and does not change the response.
                        try
                        {
                            var objbh = new BlobStorageHandler();
                            var dmgr = new DocumentManager();
                            var lstDocument = dmgr.GetContractDocuments(accountid, objContract.RowKey);
                            if (lstDocument != null)
                                foreach (var document in lstDocument)
                                {
                                    var url = document.CollaborationURL;
                                    // Only documents that have a collaboration copy are replaced.
                                    if (url != "")
                                    {
                                        Stream objStream = objbh.GetDocumentFromPath(url);

                                        // File names come from the last URL segment. Example:
                                        // ".../report_acc1_doc9.docx", with account acc1 and
                                        // document RowKey doc9, gives extension "docx" and, after
                                        // the two Replace calls, file name "report.docx".
                                        var fileWoutExt =
                                            url.Split('/').Last().Split('.')
                                                .First();
                                        var extension = url.Split('/').Last().Split('.').Last();
                                        var fileName = 
                                            url.Split('/')
                                                .Last();
                                        fileName = fileName.Replace("_" + accountid, "");
                                        fileName = fileName.Replace("_" + document.RowKey, "");
                                        // The old URL is kept so the SharePoint file at that
                                        // address can be replaced.
                                        var oldUrl = document.DocumentUrl;
                                        // The new name is swapped into the stored URL in place of
                                        // the old DocumentName, so a URL that does not contain the
                                        // old name is left as it was.
                                        document.DocumentUrl = document.DocumentUrl.Replace(document.DocumentName,
                                            fileName);
                                        document.DocumentName = fileName;
                                        document.DocumentFormat = extension;
                                        document.Modified = DateTime.UtcNow;
                                        // The table record is updated before the file is replaced,
                                        // so a failed replace leaves the record pointing at the
                                        // new name.
                                        dmgr.UpdateDocument(accountid, document.RowKey, document);
                                        string path = "";
                                        for (var i = 3; i < document.DocumentUrl.Split('/').Count() - 1; i++)
                                        {
                                            path = path + "/" + document.DocumentUrl.Split('/')[i];
                                        }

                                        // Hands over the old URL, the folder path, the new URL and
                                        // name, the blob stream and the modifier so the document
                                        // is replaced in SharePoint.
                                        new oAuthManager.oAuthManager("").ReplaceDocumentInO365(accountid,
                                            oldUrl, path, document.DocumentUrl, document.DocumentName, objStream, document.ModifiedBy);
                                    }
                                }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "ContractsController : ShareContractCompleteByUser", accountid,
                    ErrorLogManager.LogPriority.Medium.ToString(),
                    ErrorLogManager.ModuleType.ContractCentral.ToString(),
                    ErrorLogManager.LogType.Job.ToString(), username, code);
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            // Success reports only whether this user's completion was saved; the later steps
            // either finish or throw into the catch.
            if (blnStatus)
                return Json("Send for Sharing", JsonRequestBehavior.DenyGet);
            return Json("Sending Contract for Sharing Failed", JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Fills the share-complete template. It reloads the contract by id to fill legal entity,
        /// business area, cover sheet and counterparty, and uses "[Not Available]" where a value is
        /// empty or the contract is not found.
        /// </summary>
        private string GenerateNotificationDescriptionShare(string TenantID,
            string contractTitle, string ContractID, string Participants, string alertText, string BusinessArea)
        {
            var cm = new ContractManager();
            var objContract = cm.GetContractDetails(TenantID, "", ContractID, "", "");
            // This placeholder is always replaced with the fixed text "Contract Record".
            alertText = alertText.Replace("{Collaboration Of}", "Contract Record");
            alertText = alertText.Replace("{Item Title}", contractTitle);
            if (Participants != "" && Participants != null)
                alertText = alertText.Replace("{Participants}", Participants);
            else
                alertText = alertText.Replace("{Participants}", "[Not Available]");
            // If the contract is not found, its four placeholders stay in the text unchanged.
            if (objContract != null)
            {
                if (objContract.CompanyProfile != "" && objContract.CompanyProfile != null)
                    alertText = alertText.Replace("{Legal Entity}", objContract.CompanyProfile);
                else
                    alertText = alertText.Replace("{Legal Entity}", "[Not Available]");
                if (objContract.BusinessArea != "" && objContract.BusinessArea != null)
                    alertText = alertText.Replace("{Business Area}", objContract.BusinessArea);
                else
                    alertText = alertText.Replace("{Business Area}", "[Not Available]");
                // The cover sheet link wraps the summary blob URL in an embedded online viewer
                // address and adds wdStartOn=1.
                if (objContract.SummeryBlobURL != "" && objContract.SummeryBlobURL != null)
                    alertText = alertText.Replace("{Cover Sheet URL}",
                        "https://view.officeapps.live.com/op/embed.aspx?src=" + objContract.SummeryBlobURL +
                        "?wdStartOn=1");
                else
                    alertText = alertText.Replace("{Cover Sheet URL}", "[Not Available]");
                if (objContract.Counterparty != "" && objContract.Counterparty != null)
                    alertText = alertText.Replace("{Counterparty Name}", objContract.Counterparty);
                else
                    alertText = alertText.Replace("{Counterparty Name}", "[Not Available]");
            }

            // SPTenantURL stays empty when the account is not found, which leaves SPHostUrl empty
            // in the item link.
            var TenantURL = string.Empty;
            var SPTenantURL = string.Empty;
            var objAccounts = new AccountManager().GetAccountDetail(TenantID);
            if (objAccounts != null)
                SPTenantURL = objAccounts.HostURL;
            TenantURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
            // The item link opens ContractDetails on this site, with the tenant's SharePoint host
            // passed as SPHostUrl so that page can fill the session.
            alertText = alertText.Replace("{Item URL}",
                TenantURL + "/Contracts/ContractDetails?ContractID=" + ContractID + "&SPHostUrl=" + SPTenantURL);

            // The leading ">" limits the match to link text that directly follows a tag, turning
            // "View Task Details" into "View Contract Record".
            alertText = alertText.Replace(">View Task Details",
                ">View Contract Record");

            return alertText;
        }

        /// <summary>
        /// Fills the new-comment template without reloading the contract. A null argument removes
        /// its placeholder, because String.Replace treats a null replacement as empty.
        /// </summary>
        private string GenerateNotificationDescriptionShareComent(string TenantID, string User,
            string contractTitle, string ContractID, string comment, string alertText, string BusinessArea)
        {
            alertText = alertText.Replace("{User}", User);
            alertText = alertText.Replace("{Item Title}", contractTitle);
            alertText = alertText.Replace("{Comment}", comment);
            alertText = alertText.Replace("{Business Area}", BusinessArea);

            var TenantURL = string.Empty;
            var SPTenantURL = string.Empty;
            var objAccounts = new AccountManager().GetAccountDetail(TenantID);
            if (objAccounts != null)
                SPTenantURL = objAccounts.HostURL;
            TenantURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
            // Builds the same ContractDetails link as GenerateNotificationDescriptionShare.
            alertText = alertText.Replace("{Item URL}",
                TenantURL + "/Contracts/ContractDetails?ContractID=" + ContractID + "&SPHostUrl=" + SPTenantURL);

            return alertText;
        }

        /// <summary>
        /// Runs after SharePointContextFilter, then fills the session lazily like ContractDetails.
        /// </summary>
        [SharePointContextFilter]
        public ActionResult ContractDetailsNew(string contractid)
        {
            if (HttpContext.Session["AccountID"] == null)
                GetCurrentUser();
            return View();
        }

        /// <summary>
        /// Opens a page from an encrypted link id; the last '~'-separated part of the decrypted
        /// text is used as the account ID.
        /// </summary>
        public ActionResult Link(string id)

        {
            // The raw encrypted id goes to the view whether or not it decrypts to a known account.
            ViewBag.LinkID = id;

            if (!string.IsNullOrEmpty(id))
            {
                var am = new AccountManager();
                // Decrypt is outside any try, so an id that fails to decrypt makes it throw out of
                // the action.
                var AccountID = am.Decrypt(id);
                // Only the text after the last '~' is kept, e.g. "a~b~c" gives "c"; text with no
                // '~' is used whole.
                ViewBag.AccountID = AccountID.Split('~').Last();
                var accountdetails = am.GetAccountDetail(AccountID.Split('~').Last());
                // The API key reaches the view only when the account exists; otherwise
                // ViewBag.APIKey is left unset.
                if (accountdetails != null)
                    ViewBag.APIKey = accountdetails.ApiKey;
            }

            return View();
        }
        
        /// <summary>
        /// Renders Contract Record page.
        /// </summary>
        /// <param name="contractid">contract id</param>
        /// <returns></returns>
        [SharePointContextFilter]
        public ActionResult ContractRecord(string contractid)
        {
            // Runs after SharePointContextFilter and fills the session lazily like the other
            // detail pages.
            if (HttpContext.Session["AccountID"] == null)
                GetCurrentUser();
            return View();
        }
    }
}
