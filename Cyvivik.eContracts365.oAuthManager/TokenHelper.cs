using System;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Microsoft.IdentityModel.Tokens;
using Microsoft.SharePoint.Client;

namespace Cyvivik.eContracts365.oAuthManager
{
    /// <summary>
    /// Tokens of the SharePoint add-in (low-trust) flow: reads the launch (context) token that SharePoint posts,
    /// gets access tokens from SharePoint's token service with a refresh token, and opens a ClientContext on a site
    /// with an access token.
    /// </summary>
    public static class TokenHelper
    {
        /// <summary>SharePoint's principal id, the target of the add-in's access tokens.</summary>
        public const string SharePointPrincipal = "00000003-0000-0ff1-ce00-000000000000";

        private static readonly AsyncLocal<string> clientId = new AsyncLocal<string>();
        private static readonly AsyncLocal<string> clientSecret = new AsyncLocal<string>();

        /// <summary>
        /// The add-in's client id and secret (base64). Callers set them from the account before each use; a value set
        /// holds for the request or flow that set it (and the tasks it starts), so concurrent callers for other
        /// accounts do not see it. Where none is set they are the ClientId and ClientSecret appSettings.
        /// </summary>
        public static string ClientId
        {
            get { return clientId.Value ?? WebConfigurationManager.AppSettings.Get("ClientId"); }
            set { clientId.Value = value; }
        }

        public static string ClientSecret
        {
            get { return clientSecret.Value ?? WebConfigurationManager.AppSettings.Get("ClientSecret"); }
            set { clientSecret.Value = value; }
        }

        /// <summary>
        /// The context token of the request (form or query string "AppContext", "AppContextToken", "AccessToken" or
        /// "SPAppToken"), or null when it carries none.
        /// </summary>
        public static string GetContextTokenFromRequest(HttpRequestBase request)
        {
            string[] paramNames = { "AppContext", "AppContextToken", "AccessToken", "SPAppToken" };
            foreach (string paramName in paramNames)
            {
                if (!string.IsNullOrEmpty(request.Form[paramName]))
                {
                    return request.Form[paramName];
                }
                if (!string.IsNullOrEmpty(request.QueryString[paramName]))
                {
                    return request.QueryString[paramName];
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the context token and checks it: signed with the client secret, in its lifetime, and meant for this
        /// add-in at appHostName ("clientId/appHostName@realm"). Throws when it is not.
        /// </summary>
        public static SharePointContextToken ReadAndValidateContextToken(string contextTokenString, string appHostName)
        {
            TokenValidationParameters parameters = new TokenValidationParameters
            {
                IssuerSigningKey = new SymmetricSecurityKey(Convert.FromBase64String(ClientSecret)),
                ValidateIssuer = false,
                ValidateAudience = false
            };
            SecurityToken validatedToken;
            new JwtSecurityTokenHandler().ValidateToken(contextTokenString, parameters, out validatedToken);
            SharePointContextToken token = new SharePointContextToken((JwtSecurityToken)validatedToken);

            string principal = GetFormattedPrincipal(ClientId, appHostName, token.Realm);
            if (!token.Audiences.Any(audience => StringComparer.OrdinalIgnoreCase.Equals(audience, principal)))
            {
                throw new SecurityTokenInvalidAudienceException(
                    string.Format(CultureInfo.CurrentCulture, "\"{0}\" is not the intended audience \"{1}\"", principal, string.Join(", ", token.Audiences)));
            }
            return token;
        }

        /// <summary>
        /// The refresh token of a valid context token, which must come from the site at spHostUrl (the same realm).
        /// </summary>
        public static string GetRefreshToken(string spHostUrl, string contextTokenString, string appHostName)
        {
            SharePointContextToken contextToken = ReadAndValidateContextToken(contextTokenString, appHostName);
            string realm = GetRealmFromTargetUrl(new Uri(spHostUrl));
            if (!StringComparer.OrdinalIgnoreCase.Equals(realm, contextToken.Realm))
            {
                throw new SecurityTokenException("The context token was not issued for " + spHostUrl);
            }
            return contextToken.RefreshToken;
        }

        /// <summary>An access token for targetHost on behalf of the user who launched the add-in.</summary>
        public static OAuth2AccessTokenResponse GetAccessToken(SharePointContextToken contextToken, string targetHost)
        {
            return GetAccessToken(contextToken.RefreshToken, contextToken.TargetPrincipalName, targetHost, contextToken.Realm);
        }

        /// <summary>
        /// Asks SharePoint's token service for an access token to targetPrincipalName at targetHost in targetRealm,
        /// with the refresh token and the add-in's client id and secret.
        /// </summary>
        public static OAuth2AccessTokenResponse GetAccessToken(string refreshToken, string targetPrincipalName, string targetHost, string targetRealm)
        {
            string resource = GetFormattedPrincipal(targetPrincipalName, targetHost, targetRealm);
            string clientId = GetFormattedPrincipal(ClientId, null, targetRealm);
            return TokenServiceStandIn.IssueAccessToken(clientId, ClientSecret, refreshToken, resource);
        }

        /// <summary>The realm (tenant id) that the SharePoint site at targetApplicationUri names.</summary>
        public static string GetRealmFromTargetUrl(Uri targetApplicationUri)
        {
            return TokenServiceStandIn.GetRealm(targetApplicationUri);
        }

        /// <summary>A ClientContext on the site at targetUrl whose requests carry the access token.</summary>
        public static ClientContext GetClientContextWithAccessToken(string targetUrl, string accessToken)
        {
            ClientContext clientContext = new ClientContext(targetUrl);
            clientContext.AuthenticationMode = ClientAuthenticationMode.Anonymous;
            clientContext.FormDigestHandlingEnabled = false;
            clientContext.ExecutingWebRequest +=
                delegate (object oSender, WebRequestEventArgs webRequestEventArgs)
                {
                    webRequestEventArgs.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
                };
            return clientContext;
        }

        private static string GetFormattedPrincipal(string principalName, string hostName, string realm)
        {
            if (!string.IsNullOrEmpty(hostName))
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}/{1}@{2}", principalName, hostName, realm);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}@{1}", principalName, realm);
        }
    }
}
