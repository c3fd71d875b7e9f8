// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): in-memory
// client core (ClientContext, Load/LoadQuery/ExecuteQuery, client objects and collections, ServerException) and the
// static store that keeps every site's web by its URL. What the code writes is kept and given back when read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// The stand-in's own static entry point (not part of CSOM): one web per site URL, and the current user of each
    /// site (the user that Web.CurrentUser answers).
    /// </summary>
    public static class SharePointStandIn
    {
        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, Web> webs = new Dictionary<string, Web>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The site's web (made empty on first use), to read what the code wrote.</summary>
        public static Web GetWeb(string siteUrl)
        {
            string url = siteUrl.Split('?')[0].TrimEnd('/');
            lock (Sync)
            {
                Web web;
                if (!webs.TryGetValue(url, out web)) webs[url] = web = new Web(url);
                return web;
            }
        }

        /// <summary>Makes the user a user of the site (if not yet) and the one that the site's Web.CurrentUser answers.</summary>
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

        /// <summary>Forgets every site.</summary>
        public static void Reset()
        {
            lock (Sync) { webs.Clear(); }
        }
    }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    public enum ClientAuthenticationMode { Default, FormsAuthentication, Anonymous }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor executor) { WebRequestExecutor = executor; }
        public WebRequestExecutor WebRequestExecutor { get; private set; }
    }

    /// <summary>Holds the headers a request would carry (the access token); no request is sent.</summary>
    public class WebRequestExecutor
    {
        private readonly WebHeaderCollection headers = new WebHeaderCollection();
        public WebHeaderCollection RequestHeaders { get { return headers; } }
    }

    public class ClientRuntimeContext : IDisposable
    {
        private static readonly AsyncLocal<ClientRuntimeContext> current = new AsyncLocal<ClientRuntimeContext>();
        private readonly List<string> errors = new List<string>();
        private readonly List<IRefreshable> loaded = new List<IRefreshable>();

        public ClientRuntimeContext(string webFullUrl)
        {
            Url = webFullUrl;
            RequestTimeout = 180000;
            MakeCurrent();
        }

        /// <summary>
        /// The context this flow of work (thread or async flow, each Parallel.ForEach body its own) used last. The stored
        /// objects are shared by every context of a site, so what they hand out, and their errors, go to this context.
        /// </summary>
        internal static ClientRuntimeContext Current { get { return current.Value; } }

        internal void MakeCurrent() { current.Value = this; }

        public string Url { get; private set; }
        public int RequestTimeout { get; set; }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        /// <summary>Records an error that the next ExecuteQuery throws, as the server would.</summary>
        internal void Fail(string message)
        {
            lock (errors) { errors.Add(message); }
        }

        /// <summary>Everything is there to read at once; the retrievals are not needed. A missing object fails at ExecuteQuery.</summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null) throw new ArgumentNullException("clientObject");
            MakeCurrent();
            clientObject.Context = this;
            clientObject.FailIfMissing();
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
            MakeCurrent();
            return new DeferredQuery<T>(() => clientObjects.ToList());
        }

        /// <summary>Work is done as the code calls; this reads loaded collections anew and throws the first recorded error.</summary>
        public void ExecuteQuery()
        {
            MakeCurrent();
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

        /// <summary>LoadQuery's result: read when enumerated, that is after ExecuteQuery.</summary>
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
        public bool FormDigestHandlingEnabled { get; set; }

        public Web Web
        {
            get
            {
                Web web = SharePointStandIn.GetWeb(Url);
                MakeCurrent();
                web.Context = this;
                return web;
            }
        }
    }

    internal interface IRefreshable { void Refresh(); }

    public class ClientObject
    {
        public ClientRuntimeContext Context { get; internal set; }

        /// <summary>Set on a stand-in for an object the server does not have: its use fails at ExecuteQuery with this message.</summary>
        internal string MissingError { get; set; }

        internal ClientObjectCollection ParentCollection { get; set; }

        /// <summary>True (and the server's error recorded on the context) when the object is not there.</summary>
        internal bool FailIfMissing()
        {
            if (MissingError == null) return false;
            if (Context != null) Context.Fail(MissingError);
            return true;
        }

        /// <summary>Records an error of an operation on this object; the next ExecuteQuery of the current context throws it.</summary>
        internal void Report(string message)
        {
            ClientRuntimeContext target = ClientRuntimeContext.Current ?? Context;
            if (target != null) target.Fail(message);
        }

        /// <summary>Takes the object out of the collection it was read from, as CSOM's DeleteObject does.</summary>
        internal void RemoveFromParentCollection()
        {
            if (ParentCollection != null) ParentCollection.Forget(this);
        }

        /// <summary>Hands out an object through this one: same context; what comes from a missing object is missing too.</summary>
        internal T With<T>(T obj) where T : ClientObject
        {
            if (obj == null) return null;
            ClientRuntimeContext context = ClientRuntimeContext.Current ?? Context;
            if (context != null) obj.Context = context;
            if (MissingError != null && obj.MissingError == null) obj.MissingError = MissingError;
            return obj;
        }
    }

    public class ClientObjectCollection : ClientObject
    {
        internal virtual void Forget(ClientObject obj) { }
    }

    /// <summary>
    /// A collection read from the store: its content is taken when first read, and again after the ExecuteQuery that
    /// follows a Load; DeleteObject takes an object out of it, as in CSOM.
    /// </summary>
    public class ClientObjectCollection<T> : ClientObjectCollection, IEnumerable<T>, IQueryable<T>, IRefreshable where T : ClientObject
    {
        private readonly Func<IEnumerable<T>> source;
        private List<T> items;

        internal ClientObjectCollection(Func<IEnumerable<T>> source) { this.source = source; }

        private List<T> Items
        {
            get
            {
                if (items == null)
                {
                    List<T> read = new List<T>();
                    if (MissingError == null) lock (SharePointStandIn.Sync) { read = source().ToList(); }
                    foreach (T item in read)
                    {
                        if (Context != null) item.Context = Context;
                        item.ParentCollection = this;
                    }
                    items = read;
                }
                return items;
            }
        }

        void IRefreshable.Refresh() { items = null; }

        internal void Refresh() { items = null; }

        internal override void Forget(ClientObject obj)
        {
            if (items != null) items.Remove(obj as T);
        }

        public int Count { get { return Items.Count; } }
        public T this[int index] { get { return Items[index]; } }

        public IEnumerator<T> GetEnumerator() { return Items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        Type IQueryable.ElementType { get { return typeof(T); } }
        /// <summary>A LINQ query over the collection (for LoadQuery) reads it as it is now; on a missing object it fails at ExecuteQuery.</summary>
        Expression IQueryable.Expression
        {
            get
            {
                FailIfMissing();
                return Items.ToList().AsQueryable().Expression;
            }
        }

        IQueryProvider IQueryable.Provider { get { return Items.ToList().AsQueryable().Provider; } }
    }

    public class ClientResult<T>
    {
        internal ClientResult(T value) { Value = value; }
        public T Value { get; private set; }
    }

    public class ClientValueObject { }
}
