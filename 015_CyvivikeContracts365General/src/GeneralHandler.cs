using System.Web;

namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// Reads values the web application keeps in the user's session.
    /// </summary>
    public static class GeneralHandler
    {
        /// <summary>
        /// To get a value from the current session
        /// </summary>
        /// <param name="key">key is the session key</param>
        /// <returns>return the value, or null outside a web request or when the session holds none</returns>
        public static object SessionGet(string key)
        {
            if (HttpContext.Current == null || HttpContext.Current.Session == null)
            {
                return null;
            }
            return HttpContext.Current.Session[key];
        }
    }
}
