// Stand-in for the SharePoint add-in token library (Microsoft.IdentityModel.S2S, Microsoft.IdentityModel.Extensions.dll,
// not served here): the OAuth2 access token response that TokenHelper hands back (callers read its AccessToken), and
// the S2S namespaces that the code names in using directives without calling anything in them.
using System;

namespace Microsoft.IdentityModel.S2S.Protocols.OAuth2
{
    /// <summary>The token service's answer to an access token request.</summary>
    public class OAuth2AccessTokenResponse
    {
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        public DateTime ExpiresOn { get; set; }
        public string Resource { get; set; }
    }
}

namespace Microsoft.IdentityModel.S2S.Tokens
{
    /// <summary>Nothing of this namespace is called; the type only makes the namespace exist.</summary>
    internal static class NamespaceMarker { }
}

namespace Microsoft.IdentityModel.S2S.Configuration
{
    /// <summary>Nothing of this namespace is called; the type only makes the namespace exist.</summary>
    internal static class NamespaceMarker { }
}
