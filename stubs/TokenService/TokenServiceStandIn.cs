// Stand-in for SharePoint's token service (Azure ACS, the add-in's "low-trust" OAuth server) and for the realm that a
// SharePoint site names when asked: answered in process, no request is sent. It knows one add-in, the ClientId and
// ClientSecret of the appSettings, and issues for it the tokens of the add-in flow as JWTs signed with that secret
// (HS256, as ACS signs the launch token), so that TokenHelper can read them back, also after a restart: the launch
// (context) token that names the user, the refresh token inside it, and access tokens for a refresh token.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Microsoft.SharePoint.Client;

namespace Microsoft.IdentityModel.S2S.Protocols.OAuth2
{
    /// <summary>
    /// The stand-in's own static entry point (not part of the S2S library): what the site and the token service answer,
    /// and the tokens that the host's install and launch hand to the add-in.
    /// </summary>
    public static class TokenServiceStandIn
    {
        /// <summary>The token service's own principal, the issuer of every token.</summary>
        public const string AcsPrincipal = "00000001-0000-0000-c000-000000000000";
        /// <summary>SharePoint's principal, the sender of the launch token and the audience of access tokens.</summary>
        public const string SharePointPrincipal = "00000003-0000-0ff1-ce00-000000000000";

        private static readonly TimeSpan ContextTokenLifetime = TimeSpan.FromHours(12);
        private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(180);
        private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(12);

        /// <summary>The registered add-in: ClientId from the appSettings.</summary>
        public static string ClientId { get { return ConfigurationManager.AppSettings["ClientId"]; } }

        /// <summary>The registered add-in's secret (base64): ClientSecret from the appSettings.</summary>
        public static string ClientSecret { get { return ConfigurationManager.AppSettings["ClientSecret"]; } }

        /// <summary>
        /// The realm (tenant id) that the site at this URL names in its WWW-Authenticate answer: one per host, the same
        /// in every run.
        /// </summary>
        public static string GetRealm(Uri siteUrl)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(siteUrl.Authority.ToLowerInvariant()));
                return new Guid(hash).ToString();
            }
        }

        /// <summary>
        /// The refresh token that the add-in keeps for the user of a site (the host's install gives it for the account).
        /// </summary>
        public static string IssueRefreshToken(string siteUrl, string loginName)
        {
            string realm = GetRealm(new Uri(siteUrl));
            return Sign(new JwtPayload(AcsPrincipal + "@" + realm, ClientId + "@" + realm,
                new[] { new Claim("nameid", loginName) }, DateTime.UtcNow, DateTime.UtcNow.Add(RefreshTokenLifetime)));
        }

        /// <summary>
        /// The launch (context) token that SharePoint posts when the user opens the add-in from the site: meant for the
        /// add-in at appAuthority (host[:port] of the add-in's pages), naming the user, and holding a refresh token. The
        /// user becomes the site's current user (Web.CurrentUser), as the user who launches the add-in is on SharePoint.
        /// </summary>
        public static string IssueContextToken(string siteUrl, string appAuthority, string loginName, string email, string title)
        {
            SharePointStandIn.SetCurrentUser(siteUrl, loginName, email, title);
            string realm = GetRealm(new Uri(siteUrl));
            Claim[] claims =
            {
                new Claim("nameid", loginName),
                new Claim("appctxsender", SharePointPrincipal + "@" + realm),
                new Claim("refreshtoken", IssueRefreshToken(siteUrl, loginName))
            };
            return Sign(new JwtPayload(AcsPrincipal + "@" + realm, ClientId + "/" + appAuthority + "@" + realm,
                claims, DateTime.UtcNow, DateTime.UtcNow.Add(ContextTokenLifetime)));
        }

        /// <summary>
        /// The token service's answer to a refresh token grant: the client ("id@realm") must be the registered add-in with
        /// its secret, and the refresh token one that was issued to it in the realm of the resource
        /// ("principal/host@realm"). Fails as the service does, with a WebException (400 or 401).
        /// </summary>
        public static OAuth2AccessTokenResponse IssueAccessToken(string clientId, string clientSecret, string refreshToken, string resource)
        {
            string realm = resource == null || !resource.Contains("@") ? null : resource.Substring(resource.LastIndexOf('@') + 1);
            if (string.IsNullOrEmpty(realm))
                throw Failure(400, "invalid_request", "The resource names no realm: " + resource);
            if (!string.Equals(clientId, ClientId + "@" + realm, StringComparison.OrdinalIgnoreCase) || clientSecret != ClientSecret)
                throw Failure(401, "invalid_client", "No add-in with this client id and secret is registered: " + clientId);

            JwtSecurityToken refresh;
            try
            {
                SecurityToken validated;
                new JwtSecurityTokenHandler().ValidateToken(refreshToken, Parameters(AcsPrincipal + "@" + realm, ClientId + "@" + realm), out validated);
                refresh = (JwtSecurityToken)validated;
            }
            catch (Exception ex)
            {
                throw Failure(400, "invalid_grant", "The refresh token is not valid for this client and realm: " + ex.Message);
            }

            string loginName = refresh.Claims.First(c => c.Type == "nameid").Value;
            DateTime expiresOn = DateTime.UtcNow.Add(AccessTokenLifetime);
            string accessToken = Sign(new JwtPayload(AcsPrincipal + "@" + realm, resource,
                new[] { new Claim("nameid", loginName), new Claim("actor", clientId) }, DateTime.UtcNow, expiresOn));
            return new OAuth2AccessTokenResponse { AccessToken = accessToken, TokenType = "Bearer", ExpiresOn = expiresOn, Resource = resource };
        }

        private static string Sign(JwtPayload payload)
        {
            SigningCredentials credentials = new SigningCredentials(Key(), SecurityAlgorithms.HmacSha256);
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(new JwtHeader(credentials), payload));
        }

        private static TokenValidationParameters Parameters(string issuer, string audience)
        {
            return new TokenValidationParameters { IssuerSigningKey = Key(), ValidIssuer = issuer, ValidAudience = audience };
        }

        private static SymmetricSecurityKey Key()
        {
            if (string.IsNullOrEmpty(ClientId) || string.IsNullOrEmpty(ClientSecret))
                throw new InvalidOperationException("The token service stand-in needs the ClientId and ClientSecret appSettings.");
            return new SymmetricSecurityKey(Convert.FromBase64String(ClientSecret));
        }

        private static WebException Failure(int status, string error, string description)
        {
            string reason = status == 401 ? "Unauthorized" : "Bad Request";
            return new WebException(string.Format(CultureInfo.InvariantCulture,
                "The remote server returned an error: ({0}) {1}. - {2}: {3}", status, reason, error, description), WebExceptionStatus.ProtocolError);
        }
    }
}
