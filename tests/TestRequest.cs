/*
 * Supplies in-memory HttpContextBase, request, server, posted-file and session objects, so code
 * written against the System.Web abstractions can run in a test without a web server. A
 * TestRequest keeps one RequestData and one session for its whole life. Passing the same
 * SessionData to several TestRequests lets them share session values from call to call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Principal;
using System.IO;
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
        /// <summary>
        /// A new ServerData is returned on each read; it keeps no state, so nothing is lost between
        /// reads.
        /// </summary>
        public override HttpServerUtilityBase Server { get { return new ServerData(); } }
    }

    /// <summary>The site's paths: "~/..." lies under the test's own folder.</summary>
    internal class ServerData : HttpServerUtilityBase
    {
        public override string MapPath(string path)
        {
            // TrimStart drops every leading '~' and '/', so "~/App_Data/a.xml" becomes
            // "App_Data/a.xml" under the base directory. If the path stayed rooted, Path.Combine
            // would return "/App_Data/a.xml" alone and ignore the base directory.
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('~', '/'));
        }
    }

    internal class RequestData : HttpRequestBase
    {
        private readonly Uri url;
        private readonly string method;
        private readonly NameValueCollection query, form = new NameValueCollection(), headers = new NameValueCollection();
        private readonly HttpCookieCollection cookies = new HttpCookieCollection();
        private readonly PostedFiles files = new PostedFiles();

        public RequestData(Uri url, string method)
        {
            this.url = url;
            this.method = method;
            // The query is parsed once, here, so Url and QueryString always agree.
            query = HttpUtility.ParseQueryString(url.Query);
        }

        public override Uri Url { get { return url; } }
        public override string HttpMethod { get { return method; } }
        public override NameValueCollection QueryString { get { return query; } }
        public override NameValueCollection Form { get { return form; } }
        /// <summary>
        /// Builds a fresh collection on every read, so changes made to Params don't reach
        /// QueryString or Form. A key found in both keeps both values, query first: q=1 in the URL
        /// and q=2 on the form give Params["q"] as "1,2".
        /// </summary>
        public override NameValueCollection Params { get { var all = new NameValueCollection(query); all.Add(form); return all; } }
        public override NameValueCollection Headers { get { return headers; } }
        public override HttpCookieCollection Cookies { get { return cookies; } }
        public override HttpFileCollectionBase Files { get { return files; } }

        /// <summary>The request's body, as InputStream reads it (empty unless set).</summary>
        public Stream Body { get; set; } = Stream.Null;
        public override Stream InputStream { get { return Body; } }
    }

    /// <summary>The files posted with the request (a multipart form), by field name.</summary>
    internal class PostedFiles : HttpFileCollectionBase
    {
        /// <summary>
        /// BaseAdd does not replace an existing field; the indexer's BaseGet returns the first file
        /// added under that name.
        /// </summary>
        public void Add(string field, string fileName, byte[] content) { BaseAdd(field, new PostedFile(fileName, content)); }

        public override int Count { get { return BaseGetAllKeys().Length; } }
        public override string[] AllKeys { get { return BaseGetAllKeys(); } }
        public override HttpPostedFileBase this[string name] { get { return (HttpPostedFileBase)BaseGet(name); } }
        /// <summary>
        /// Enumerates the field names, not the files; each file is read through the indexer.
        /// </summary>
        public override System.Collections.IEnumerator GetEnumerator() { return BaseGetAllKeys().GetEnumerator(); }
    }

    internal class PostedFile : HttpPostedFileBase
    {
        private readonly string fileName;
        private readonly MemoryStream content;

        public PostedFile(string fileName, byte[] content)
        {
            this.fileName = fileName;
            this.content = new MemoryStream(content);
        }

        public override string FileName { get { return fileName; } }
        public override int ContentLength { get { return (int)content.Length; } }
        /// <summary>
        /// The same stream is returned each time, so a second reader starts where the first stopped
        /// unless it rewinds.
        /// </summary>
        public override Stream InputStream { get { return content; } }
    }

    internal class SessionData : HttpSessionStateBase
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public override object this[string name]
        {
            // A missing name reads as null rather than throwing.
            get { object value; return values.TryGetValue(name, out value) ? value : null; }
            set { values[name] = value; }
        }

        /// <summary>
        /// Add overwrites an existing name instead of failing on a duplicate.
        /// </summary>
        public override void Add(string name, object value) { values[name] = value; }
        public override void Remove(string name) { values.Remove(name); }
    }
}
