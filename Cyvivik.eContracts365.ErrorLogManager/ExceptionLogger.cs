using System;
using System.Web;

namespace Cyvivik.eContracts365.ErrorLogManager
{
    /// <summary>
    /// Logs a failure of a web action with the caller's address and user name, in the "ErrorLogs" partition of
    /// the account of the session.
    /// </summary>
    public static class ExceptionLogger
    {
        public static void LogError(string userHostAddress, string userName, Exception exception, string location)
        {
            object accountID = HttpContext.Current != null && HttpContext.Current.Session != null ? HttpContext.Current.Session["AccountID"] : null;
            new eContracts365ErrorLog().LogError(exception, location, Convert.ToString(accountID), LogPriority.Error.ToString(), ModuleType.GeneralSettings.ToString(), LogType.Application.ToString(),
                new string[] { userHostAddress, userName });
        }
    }
}
