using System;
using System.IO;
using System.Web;
using System.Web.Configuration;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>
    /// A web request (HttpContext.Current) for code that behaves differently inside one, such as the caches.
    /// Under Mono, System.Web swaps in a web configuration system that finds no configuration in a test
    /// process, so the application's configuration system is put back once the request has started.
    /// </summary>
    public sealed class WebRequestScope : IDisposable
    {
        public WebRequestScope()
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            try { WebConfigurationManager.AppSettings.Get("StorageName"); } catch (NullReferenceException) { }
            AppConfigAttribute.Restore();
        }

        public void Dispose()
        {
            HttpContext.Current = null;
        }
    }
}
