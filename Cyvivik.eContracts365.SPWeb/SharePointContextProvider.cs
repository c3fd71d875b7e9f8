using System;
using System.Web;
using Cyvivik.eContracts365.oAuthManager;

namespace Cyvivik.eContracts365.SPWeb
{
    /// <summary>
    /// Gives the SharePointContext of a request: the one kept in the session for the request's SPHostUrl, or a new one
    /// made from the launch token that SharePoint sent with the request (SPAppToken ... on the form or query string).
    /// </summary>
    public class SharePointContextProvider
    {
        private const string SPHostUrlKey = "SPHostUrl";
        private const string SPContextKey = "SPContext";

        private static readonly SharePointContextProvider current = new SharePointContextProvider();

        /// <summary>The provider the add-in uses.</summary>
        public static SharePointContextProvider Current
        {
            get { return current; }
        }

        /// <summary>The host web's URL from the request's query string (SPHostUrl), or null when it names none (an http or https URL).</summary>
        public static Uri GetSPHostUrl(HttpRequestBase httpRequest)
        {
            Uri spHostUrl;
            if (Uri.TryCreate(httpRequest.QueryString[SPHostUrlKey], UriKind.Absolute, out spHostUrl)
                && (spHostUrl.Scheme == Uri.UriSchemeHttp || spHostUrl.Scheme == Uri.UriSchemeHttps))
            {
                return spHostUrl;
            }
            return null;
        }

        /// <summary>
        /// The SharePointContext of the request, or null when the request names no host web, or neither the session
        /// holds a context for it nor the request carries a valid launch token meant for this add-in (read with
        /// TokenHelper, whose ClientId and ClientSecret must be the add-in's).
        /// </summary>
        public SharePointContext GetSharePointContext(HttpContextBase httpContext)
        {
            Uri spHostUrl = GetSPHostUrl(httpContext.Request);
            if (spHostUrl == null)
            {
                return null;
            }

            string contextTokenString = TokenHelper.GetContextTokenFromRequest(httpContext.Request);
            SharePointContext spContext = httpContext.Session == null ? null : httpContext.Session[SPContextKey] as SharePointContext;
            if (spContext != null && spContext.IsValidFor(spHostUrl, contextTokenString))
            {
                return spContext;
            }
            if (string.IsNullOrEmpty(contextTokenString))
            {
                return null;
            }

            SharePointContextToken contextToken;
            try
            {
                contextToken = TokenHelper.ReadAndValidateContextToken(contextTokenString, httpContext.Request.Url.Authority);
            }
            catch (Exception)
            {
                // Not signed by the token service for this add-in, expired, or meant for another add-in or address.
                return null;
            }

            spContext = new SharePointContext(spHostUrl, contextTokenString, contextToken);
            if (httpContext.Session != null)
            {
                httpContext.Session[SPContextKey] = spContext;
            }
            return spContext;
        }
    }
}
