using System.Web.Http;

namespace Cyvivik.eContracts365.SPWeb
{
    public class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API configuration and services
            // Every API request passes the API-key check and the input restriction.
            config.MessageHandlers.Add(new ApplicationAuthenticationHandler());
            config.MapHttpAttributeRoutes();
            // Web API routes
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
