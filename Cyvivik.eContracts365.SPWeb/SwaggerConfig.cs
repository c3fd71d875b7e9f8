using System;
using System.Web.Http;
using Swashbuckle.Application;
using System.Reflection;
using System.Linq;
using System.Web.Http.Description;
using System.Xml.XPath;
using System.Web;
using System.Web.Caching;

namespace Cyvivik.eContracts365.SPWeb
{
    /// <summary>
    /// Sets up the Swagger document and UI on the global Web API configuration.
    /// </summary>
    public class SwaggerConfig
    {
        public static void Register()
        {
            var thisAssembly = typeof(SwaggerConfig).Assembly;

            GlobalConfiguration.Configuration
                .EnableSwagger(c =>
                {
                    // Use "SingleApiVersion" to describe a single version API. Swagger 2.0 includes an "Info" object to
                    // hold additional metadata for an API. Version and title are required but you can also provide
                    // additional fields by chaining methods off SingleApiVersion.
                    //
                    c.SingleApiVersion("v1", "eContracts API");

                    // If you annotate Controllers and API Types with
                    // Xml comments (http://msdn.microsoft.com/en-us/library/b2s063f7(v=vs.110).aspx), you can incorporate
                    // those comments into the generated docs and UI. You can enable this by providing the path to one or
                    // more Xml comment files.
                    //
                    c.IncludeXmlComments(GetXmlCommentsPath());

                    // Swagger 2.0 allows one operation per path and HTTP method. When actions
                    // collide, only the first description is documented and the rest are dropped
                    // without error.
                    c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
                })
                .EnableSwaggerUi(c =>
                {
                    // Use the "DocumentTitle" option to change the Document title. Very helpful when you have multiple Swagger pages open, to tell them apart.
                    //
                    c.DocumentTitle("My Swagger UI");

                    // Use the "InjectStylesheet" option to enrich the UI with one or more additional CSS stylesheets.
                    // The file must be included in your project as an "Embedded Resource", and then the resource's
                    // "Logical Name" is passed to the method as shown below.
                    //
                    c.InjectStylesheet(thisAssembly, "Cyvivik.eContracts365.SPWeb.Content.swagger.css");

                    // The swagger-ui provides a textbox where the user can enter the API key, which is then
                    // sent with each request in the header named below.
                    //
                    c.EnableApiKeySupport("eContracts-ApiKey", "header");
                });
        }


        /// <summary>
        /// Points at App_Data\XmlDocument.xml under the application base directory. The XML
        /// documentation file must be present there when the docs are generated.
        /// </summary>
        private static string GetXmlCommentsPath()
        {
            return string.Format(@"{0}\App_Data\XmlDocument.xml", AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
