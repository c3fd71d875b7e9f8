using System;
using Cyvivik.eContracts365.oAuthManager;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;

namespace Cyvivik.eContracts365.SPWeb
{
    /// <summary>
    /// The SharePoint site that launched the add-in, as SharePointContextProvider keeps it in the session: the host
    /// web's URL and the launch (context) token that SharePoint sent, from which the user's access token for the host
    /// web is got when first asked for and kept until it is about to expire.
    /// </summary>
    public class SharePointContext
    {
        private readonly SharePointContextToken contextToken;
        private OAuth2AccessTokenResponse userAccessTokenForSPHost;

        public SharePointContext(Uri spHostUrl, string contextTokenString, SharePointContextToken contextToken)
        {
            SPHostUrl = spHostUrl;
            ContextToken = contextTokenString;
            this.contextToken = contextToken;
        }

        /// <summary>The host web's URL (SPHostUrl of the launch request).</summary>
        public Uri SPHostUrl { get; private set; }

        /// <summary>The launch token as SharePoint sent it.</summary>
        public string ContextToken { get; private set; }

        /// <summary>
        /// An access token for the host web on behalf of the user who launched the add-in (from the launch token's
        /// refresh token); a new one is asked for when the kept one expires within five minutes.
        /// </summary>
        public string UserAccessTokenForSPHost
        {
            get
            {
                if (userAccessTokenForSPHost == null || userAccessTokenForSPHost.ExpiresOn <= DateTime.UtcNow.AddMinutes(5))
                {
                    userAccessTokenForSPHost = TokenHelper.GetAccessToken(contextToken, SPHostUrl.Authority);
                }
                return userAccessTokenForSPHost.AccessToken;
            }
        }

        /// <summary>
        /// Whether this context serves a request for the host web at spHostUrl that carries the given launch token (or
        /// none): the same host web, the same token, and the token still in its lifetime.
        /// </summary>
        public bool IsValidFor(Uri spHostUrl, string contextTokenString)
        {
            return spHostUrl == SPHostUrl
                && (string.IsNullOrEmpty(contextTokenString) || contextTokenString == ContextToken)
                && contextToken.ValidTo > DateTime.UtcNow;
        }
    }
}
