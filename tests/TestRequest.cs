using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Web;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>A request (GET unless named otherwise, the launch token on the form) in a session of its own or the one given.</summary>
    internal class TestRequest : HttpContextBase
    {
        private readonly RequestData request;
        private readonly HttpSessionStateBase session;

        public TestRequest(string url, string method = "GET", string formToken = null, HttpSessionStateBase session = null)
        {
            request = new RequestData(new Uri(url), method);
            if (formToken != null) request.Form["SPAppToken"] = formToken;
            this.session = session ?? new SessionData();
        }

        public override HttpRequestBase Request { get { return request; } }
        public override HttpSessionStateBase Session { get { return session; } }
        public override IPrincipal User { get; set; }
        public override HttpServerUtilityBase Server { get { return new ServerData(); } }
    }

    /// <summary>The site's paths: "~/..." lies under the test's own folder.</summary>
    internal class ServerData : HttpServerUtilityBase
    {
        public override string MapPath(string path)
        {
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('~', '/'));
        }
    }

    internal class RequestData : HttpRequestBase
    {
        private readonly Uri url;
        private readonly string method;
        private readonly NameValueCollection query, form = new NameValueCollection(), headers = new NameValueCollection();
        private readonly HttpCookieCollection cookies = new HttpCookieCollection();

        public RequestData(Uri url, string method)
        {
            this.url = url;
            this.method = method;
            query = HttpUtility.ParseQueryString(url.Query);
        }

        public override Uri Url { get { return url; } }
        public override string HttpMethod { get { return method; } }
        public override NameValueCollection QueryString { get { return query; } }
        public override NameValueCollection Form { get { return form; } }
        public override NameValueCollection Params { get { var all = new NameValueCollection(query); all.Add(form); return all; } }
        public override NameValueCollection Headers { get { return headers; } }
        public override HttpCookieCollection Cookies { get { return cookies; } }
    }

    internal class SessionData : HttpSessionStateBase
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public override object this[string name]
        {
            get { object value; return values.TryGetValue(name, out value) ? value : null; }
            set { values[name] = value; }
        }
    }
}
