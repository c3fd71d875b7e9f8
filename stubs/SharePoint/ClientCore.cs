// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// client core (ClientContext, Load/LoadQuery/ExecuteQuery, collections, results, errors) and the static store that keeps
// every site's web by its URL. What the code writes is kept and given back when read; nothing goes over the network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using Microsoft.SharePoint.Client.Utilities;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// The stand-in's own static entry point (not part of CSOM): one web per site URL, the current user of each
    /// site (the user that Web.CurrentUser answers), and the mails that Utility.SendEmail recorded.
    /// </summary>
    public static class SharePointStandIn
    {
        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, Web> webs = new Dictionary<string, Web>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<EmailProperties> sentMails = new List<EmailProperties>();

        internal static string Key(string url)
        {
            if (string.IsNullOrEmpty(url)) return string.Empty;
            return url.Split('?')[0].TrimEnd('/').ToLowerInvariant();
        }

        /// <summary>The site's web, made empty on first use.</summary>
        public static Web GetWeb(string siteUrl)
        {
            lock (Sync)
            {
                Web web;
                if (!webs.TryGetValue(Key(siteUrl), out web))
                {
                    web = new Web(siteUrl.Split('?')[0].TrimEnd('/'));
                    webs[Key(siteUrl)] = web;
                }
                return web;
            }
        }

        /// <summary>Makes the named user a user of the site (if not yet) and the one that Web.CurrentUser answers.</summary>
        public static User SetCurrentUser(string siteUrl, string loginName, string email, string title)
        {
            Web web = GetWeb(siteUrl);
            lock (Sync)
            {
                User user = web.FindOrAddUser(loginName, email, title);
                web.CurrentUserData = user;
                return user;
            }
        }

        /// <summary>Mails that Utility.SendEmail was asked to send, oldest first.</summary>
        public static IList<EmailProperties> SentMails
        {
            get { lock (Sync) { return sentMails.ToList(); } }
        }

        internal static void RecordMail(EmailProperties mail)
        {
            lock (Sync) { sentMails.Add(mail); }
        }

        /// <summary>Forgets every site and mail.</summary>
        public static void Reset()
        {
            lock (Sync) { webs.Clear(); sentMails.Clear(); }
        }
    }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
        public string ServerErrorTypeName { get { return "Microsoft.SharePoint.SPException"; } }
        public int ServerErrorCode { get { return -2146232832; } }
    }

    public class PropertyOrFieldNotInitializedException : InvalidOperationException
    {
        public PropertyOrFieldNotInitializedException() : base("The property or field has not been initialized.") { }
    }

    public enum ClientAuthenticationMode { Default, FormsAuthentication, Anonymous }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor executor) { WebRequestExecutor = executor; }
        public WebRequestExecutor WebRequestExecutor { get; private set; }
    }

    public class WebRequestExecutor
    {
        private readonly WebHeaderCollection headers = new WebHeaderCollection();
        public WebHeaderCollection RequestHeaders { get { return headers; } }
    }

    public class ClientRuntimeContext : IDisposable
    {
        private readonly List<string> errors = new List<string>();
        private readonly List<IRefreshable> loaded = new List<IRefreshable>();

        public ClientRuntimeContext(string webFullUrl)
        {
            Url = webFullUrl;
            RequestTimeout = 180000;
        }

        public string Url { get; private set; }
        public int RequestTimeout { get; set; }
        public ICredentials Credentials { get; set; }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        /// <summary>Records an error that the next ExecuteQuery throws, as the server would.</summary>
        internal void Fail(string message)
        {
            lock (errors) { errors.Add(message); }
        }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null) throw new ArgumentNullException("clientObject");
            clientObject.Context = this;
            clientObject.OnLoad(retrievals == null ? new string[0] : retrievals.Select(MemberName).ToArray());
            IRefreshable refreshable = clientObject as IRefreshable;
            if (refreshable != null) lock (loaded) { loaded.Add(refreshable); }
        }

        public IEnumerable<T> LoadQuery<T>(ClientObjectCollection<T> clientObjects) where T : ClientObject
        {
            Load(clientObjects);
            return new DeferredQuery<T>(() => clientObjects);
        }

        public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects) where T : ClientObject
        {
            return new DeferredQuery<T>(() => clientObjects.ToList());
        }

        public void ExecuteQuery()
        {
            EventHandler<WebRequestEventArgs> handler = ExecutingWebRequest;
            if (handler != null) handler(this, new WebRequestEventArgs(new WebRequestExecutor()));
            List<IRefreshable> toRefresh;
            lock (loaded) { toRefresh = loaded.ToList(); loaded.Clear(); }
            foreach (IRefreshable r in toRefresh) r.Refresh();
            string error = null;
            lock (errors)
            {
                if (errors.Count > 0) error = errors[0];
                errors.Clear();
            }
            if (error != null) throw new ServerException(error);
        }

        public void Dispose() { }

        private static string MemberName<T>(Expression<Func<T, object>> retrieval)
        {
            Expression body = retrieval.Body;
            while (body is UnaryExpression) body = ((UnaryExpression)body).Operand;
            MemberExpression member = body as MemberExpression;
            return member != null ? member.Member.Name : string.Empty;
        }

        private class DeferredQuery<T> : IEnumerable<T>
        {
            private readonly Func<IEnumerable<T>> source;
            public DeferredQuery(Func<IEnumerable<T>> source) { this.source = source; }
            public IEnumerator<T> GetEnumerator() { return source().ToList().GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        public ClientContext(string webFullUrl) : base(webFullUrl) { }
        public ClientContext(Uri webFullUrl) : this(webFullUrl.AbsoluteUri) { }

        public ClientAuthenticationMode AuthenticationMode { get; set; }

        public Web Web
        {
            get
            {
                Web web = SharePointStandIn.GetWeb(Url);
                web.Context = this;
                return web;
            }
        }

        public Site Site
        {
            get { return new Site(Web) { Context = this }; }
        }
    }

    internal interface IRefreshable { void Refresh(); }

    public class ClientObject
    {
        public ClientRuntimeContext Context { get; internal set; }

        /// <summary>Set on a stand-in for an object the server does not have: any use of it fails at ExecuteQuery.</summary>
        internal string MissingError { get; set; }

        public bool ServerObjectIsNull { get { return MissingError != null; } }

        internal virtual void OnLoad(string[] members)
        {
            // Loading only "Exists" of an object that is not there is allowed, as on the server.
            if (MissingError != null && !(members.Length > 0 && members.All(m => m == "Exists"))) FailIfMissing();
        }

        /// <summary>True when the object is there; else records the server's error on the context.</summary>
        internal bool FailIfMissing()
        {
            if (MissingError == null) return false;
            if (Context != null) Context.Fail(MissingError);
            return true;
        }

        internal ClientObjectCollection ParentCollection { get; set; }

        /// <summary>Takes the object out of the collection it was read from, as CSOM's DeleteObject does.</summary>
        internal void RemoveFromParentCollection()
        {
            if (ParentCollection != null) ParentCollection.Forget(this);
        }

        internal T With<T>(T obj) where T : ClientObject
        {
            if (obj != null && obj.Context == null) obj.Context = Context;
            return obj;
        }

        public bool IsPropertyAvailable(string propertyName) { return true; }
        public bool IsObjectPropertyInstantiated(string propertyName) { return true; }
        public void RefreshLoad() { }
    }

    public class ClientObjectCollection : ClientObject
    {
        internal virtual void Forget(ClientObject obj) { }
    }

    /// <summary>
    /// A collection read from the store: its content is taken when first read and taken again at the ExecuteQuery
    /// after a Load; DeleteObject takes the object out of it, as CSOM does.
    /// </summary>
    public class ClientObjectCollection<T> : ClientObjectCollection, IEnumerable<T>, IQueryable<T>, IRefreshable where T : ClientObject
    {
        private readonly Func<IEnumerable<T>> source;
        private List<T> items;

        internal ClientObjectCollection(Func<IEnumerable<T>> source) { this.source = source; }

        internal List<T> Items
        {
            get
            {
                if (items == null)
                {
                    lock (SharePointStandIn.Sync) { items = source().ToList(); }
                    foreach (T item in items)
                    {
                        if (Context != null) item.Context = Context;
                        item.ParentCollection = this;
                    }
                }
                return items;
            }
        }

        void IRefreshable.Refresh() { items = null; }

        internal override void Forget(ClientObject obj)
        {
            if (items != null) items.Remove(obj as T);
        }

        public int Count { get { return Items.Count; } }
        public T this[int index] { get { return Items[index]; } }
        public bool AreItemsAvailable { get { return true; } }

        public IEnumerator<T> GetEnumerator() { return Items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        Type IQueryable.ElementType { get { return typeof(T); } }
        Expression IQueryable.Expression { get { return Items.ToList().AsQueryable().Expression; } }
        IQueryProvider IQueryable.Provider { get { return Items.ToList().AsQueryable().Provider; } }
    }

    public static class ClientObjectQueryableExtension
    {
        public static IQueryable<T> Include<T>(this IQueryable<T> clientObjects, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            return clientObjects;
        }

        public static IQueryable<T> IncludeWithDefaultProperties<T>(this IQueryable<T> clientObjects, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            return clientObjects;
        }
    }

    public class ClientResult<T>
    {
        public ClientResult() { }
        internal ClientResult(T value) { Value = value; }
        public T Value { get; internal set; }
    }

    public class ClientValueObject { }
}
