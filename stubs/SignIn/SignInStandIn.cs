// Stand-in for the web site's sign-in (the outside sign-in service that signs a user in to the site and gives the
// user's roles, which User.IsInRole answers from; not to be had here). For each request of a launched session (the
// SharePoint launch puts the user in the session, Session["UserName"]) it signs that user in: the request's User and
// the thread's principal carry the user's name and the roles ("Roles") that the install data (the HostInstallFile
// setting: stubs/HostInstall/account.json) gives that user; any other user is signed in without roles. Called from
// Global.asax (Application_PostAcquireRequestState), once the session is there.
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using Newtonsoft.Json.Linq;

namespace SignInService
{
    public static class SignInStandIn
    {
        // The install data, read once: it does not change while the site runs.
        static JObject installData;

        public static void SignIn(HttpContextBase context)
        {
            if (context.Session == null || context.Session["UserName"] == null)
                return;
            string userName = HttpUtility.UrlDecode(Uri.UnescapeDataString(Convert.ToString(context.Session["UserName"])));
            string dataFile = WebConfigurationManager.AppSettings["HostInstallFile"];
            JObject data = installData = installData ?? (string.IsNullOrEmpty(dataFile) ? new JObject() : JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataFile))));
            string[] roles = (string)data["UserName"] == userName && data["Roles"] != null ? data["Roles"].ToObject<string[]>() : new string[0];
            context.User = Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(userName), roles);
        }
    }
}
