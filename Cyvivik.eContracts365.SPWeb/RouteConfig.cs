/*
 * Ignores .axd handler URLs, then maps controller/action/id to MVC actions; an empty URL goes to
 * Home/Index, and id may be omitted.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace Cyvivik.eContracts365.SPWeb
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
