using System;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.oAuthManager;

namespace Cyvivik.eContracts365.SPWeb
{
    /// <summary>
    /// The launch check of the pages that SharePoint opens: the request must name the host web (SPHostUrl) and either
    /// carry a valid launch token (SPAppToken) or belong to a session that was launched so. A GET request that names
    /// the host web but has no valid token is sent to SharePoint's AppRedirect page, which sends the user back with a
    /// fresh token (once: the return address carries SPHasRedirectedToSharePoint); any other request gets the Error view.
    /// </summary>
    public class SharePointContextFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            HttpContextBase httpContext = filterContext.HttpContext;
            if (SharePointContextProvider.Current.GetSharePointContext(httpContext) != null)
            {
                return;
            }

            Uri spHostUrl = SharePointContextProvider.GetSPHostUrl(httpContext.Request);
            if (spHostUrl != null && httpContext.Request.HttpMethod == "GET"
                && string.IsNullOrEmpty(httpContext.Request.QueryString["SPHasRedirectedToSharePoint"]))
            {
                filterContext.Result = new RedirectResult(GetAppRedirectUrl(spHostUrl, httpContext.Request.Url));
            }
            else
            {
                filterContext.Result = new ViewResult { ViewName = "Error" };
            }
        }

        /// <summary>
        /// SharePoint's AppRedirect page for this add-in, returning to the requested URL, where SharePoint puts the
        /// host web's standard tokens ({StandardTokens}: SPHostUrl, SPLanguage ...) in place of the ones removed here.
        /// </summary>
        private static string GetAppRedirectUrl(Uri spHostUrl, Uri requestUrl)
        {
            var query = HttpUtility.ParseQueryString(requestUrl.Query);
            foreach (string key in new[] { "SPHostUrl", "SPAppWebUrl", "SPLanguage", "SPClientTag", "SPProductNumber" })
            {
                query.Remove(key);
            }
            query.Add("SPHasRedirectedToSharePoint", "1");
            var returnUrl = new UriBuilder(requestUrl) { Query = query.ToString() }.Uri.AbsoluteUri;
            returnUrl = returnUrl.Insert(returnUrl.IndexOf("?") + 1, "{StandardTokens}&");
            return spHostUrl.AbsoluteUri.TrimEnd('/') + "/_layouts/15/AppRedirect.aspx?client_id=" + Uri.EscapeDataString(TokenHelper.ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(returnUrl);
        }
    }
}
