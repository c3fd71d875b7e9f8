using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace Cyvivik.eContracts365.oAuthManager
{
    /// <summary>
    /// The launch (context) token that SharePoint posts to the add-in, as read by TokenHelper.ReadAndValidateContextToken.
    /// Its audience is "clientId/appHost@realm" and its sender "principal@realm".
    /// </summary>
    public class SharePointContextToken : JwtSecurityToken
    {
        public SharePointContextToken(JwtSecurityToken contextToken)
            : base(contextToken.RawData)
        {
        }

        /// <summary>The tenant's realm, the part of the audience after '@'.</summary>
        public string Realm
        {
            get
            {
                string audience = Audiences.FirstOrDefault() ?? string.Empty;
                return audience.Substring(audience.IndexOf('@') + 1);
            }
        }

        /// <summary>The principal that sent the token (SharePoint's), the part of "appctxsender" before '@'.</summary>
        public string TargetPrincipalName
        {
            get
            {
                string sender = GetClaimValue("appctxsender");
                return sender.Split('@')[0];
            }
        }

        /// <summary>The refresh token that gets access tokens for the user who launched the add-in.</summary>
        public string RefreshToken
        {
            get { return GetClaimValue("refreshtoken"); }
        }

        private string GetClaimValue(string claimType)
        {
            var claim = Claims.FirstOrDefault(c => c.Type == claimType);
            if (claim == null)
            {
                throw new InvalidOperationException("The context token has no \"" + claimType + "\" claim.");
            }
            return claim.Value;
        }
    }
}
