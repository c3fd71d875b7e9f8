/*
 * Globally adds HandleErrorAttribute, which shows the Error view when custom errors are on.
 */
using System.Web;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
