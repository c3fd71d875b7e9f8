using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace Cyvivik.eContracts365.oAuthManager
{
    /// <summary>
    /// Signs the add-in's Azure AD application in to the directory (client id and key) and hands
    /// out the Azure AD Graph client or a Microsoft Graph access token. The settings are static:
    /// the caller sets them right before each use; ResourceUrl, which differs between callers,
    /// holds for the flow that set it.
    /// </summary>
    public static class AuthenticationHelper
    {
        public static string ADDomainName { get; set; }
        public static string ADDomainId { get; set; }
        public static string ADApplicationId { get; set; }
        public static string ADApplicationKey { get; set; }

        /// <summary>
        /// The sign-in authority, such as "https://login.windows.net/" followed by the domain name.
        /// </summary>
        public static string AuthString { get; set; }

        /// <summary>
        /// The service the token is asked for ("https://graph.windows.net" or "https://graph.microsoft.com").
        /// </summary>
        public static string ResourceUrl
        {
            get { return resourceUrl.Value; }
            set { resourceUrl.Value = value; }
        }

        private static readonly AsyncLocal<string> resourceUrl = new AsyncLocal<string>();

        /// <summary>
        /// An Azure AD Graph client for the directory ADDomainId under ResourceUrl, signed in as the application.
        /// </summary>
        public static ActiveDirectoryClient GetActiveDirectoryClientAsApplication()
        {
            Uri serviceRoot = new Uri(new Uri(ResourceUrl), ADDomainId);
            return new ActiveDirectoryClient(serviceRoot, async () => await AcquireTokenAsyncForApplication());
        }

        /// <summary>
        /// An access token of the application for ResourceUrl (Microsoft Graph).
        /// </summary>
        public static async Task<string> getAccessTokenForMicrosoftGraph()
        {
            return await AcquireTokenAsyncForApplication();
        }

        private static async Task<string> AcquireTokenAsyncForApplication()
        {
            AuthenticationContext authenticationContext = new AuthenticationContext(Authority(), false);
            ClientCredential clientCredential = new ClientCredential(ADApplicationId, ADApplicationKey);
            AuthenticationResult authenticationResult = await authenticationContext.AcquireTokenAsync(ResourceUrl, clientCredential);
            return authenticationResult.AccessToken;
        }

        /// <summary>
        /// AuthString; where the ADAuthority setting names another sign-in service (such as one on
        /// this machine), the same tenant path on that service.
        /// </summary>
        private static string Authority()
        {
            string authorityHost = CloudConfigurationManager.GetSetting("ADAuthority");
            if (string.IsNullOrEmpty(authorityHost))
                return AuthString;
            return authorityHost.TrimEnd('/') + new Uri(AuthString).AbsolutePath;
        }
    }
}
