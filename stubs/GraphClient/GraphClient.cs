// Stand-in for the Azure AD Graph client library (Microsoft.Azure.ActiveDirectory.GraphClient, not served here): an
// in-memory directory per tenant with the members the code calls, groups found by a query and their members read page
// by page. Each request asks the client's access token getter first, as the library does; an empty token fails with
// AuthenticationException. GraphStandIn (not part of the library) fills a tenant's directory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    /// <summary>The stand-in's own static entry point: each tenant's groups, by the tenant id of the service root.</summary>
    public static class GraphStandIn
    {
        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, List<Group>> groups = new Dictionary<string, List<Group>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Makes the user (by principal name) a member of the tenant's group, making both on first use.</summary>
        public static User AddGroupMember(string tenantId, string groupName, string userPrincipalName, string displayName)
        {
            lock (Sync)
            {
                List<Group> tenantGroups = TenantGroups(tenantId);
                Group group = tenantGroups.FirstOrDefault(g => g.DisplayName == groupName);
                if (group == null)
                {
                    group = new Group { ObjectId = Guid.NewGuid().ToString(), DisplayName = groupName };
                    tenantGroups.Add(group);
                }
                User user = new User { ObjectId = Guid.NewGuid().ToString(), UserPrincipalName = userPrincipalName, DisplayName = displayName };
                group.MemberStore.Add(user);
                return user;
            }
        }

        internal static List<Group> TenantGroups(string tenantId)
        {
            List<Group> tenantGroups;
            if (!groups.TryGetValue(tenantId ?? string.Empty, out tenantGroups)) groups[tenantId ?? string.Empty] = tenantGroups = new List<Group>();
            return tenantGroups;
        }
    }

    /// <summary>The directory of the tenant named by the last segment of the service root.</summary>
    public class ActiveDirectoryClient
    {
        private readonly string tenantId;
        private readonly Func<Task<string>> accessTokenGetter;

        public ActiveDirectoryClient(Uri serviceRoot, Func<Task<string>> accessTokenGetter)
        {
            tenantId = serviceRoot.AbsolutePath.Trim('/').Split('/').Last();
            this.accessTokenGetter = accessTokenGetter;
        }

        public IReadOnlyQueryableSet<IGroup> Groups
        {
            get
            {
                return new ReadOnlyQueryableSet<IGroup>(this, () =>
                {
                    lock (GraphStandIn.Sync) { return GraphStandIn.TenantGroups(tenantId).Select(g => g.BoundTo(this)).ToList<IGroup>(); }
                });
            }
        }

        /// <summary>Asks for the access token, as each request of the library does.</summary>
        internal async Task Authenticate()
        {
            string token = await accessTokenGetter();
            if (string.IsNullOrEmpty(token)) throw new AuthenticationException("No access token for the directory of tenant " + tenantId + ".");
        }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public interface IDirectoryObject
    {
        string ObjectId { get; }
    }

    public class DirectoryObject : IDirectoryObject
    {
        public string ObjectId { get; set; }
    }

    public interface IGroup : IDirectoryObject
    {
        string DisplayName { get; set; }
    }

    public interface IGroupFetcher
    {
        IDirectoryObjectCollection Members { get; }
    }

    public interface IDirectoryObjectCollection : IReadOnlyQueryableSet<IDirectoryObject>
    {
    }

    public class Group : DirectoryObject, IGroup, IGroupFetcher
    {
        internal readonly List<DirectoryObject> MemberStore = new List<DirectoryObject>();
        private ActiveDirectoryClient client;

        public string DisplayName { get; set; }

        public IDirectoryObjectCollection Members
        {
            get
            {
                return new DirectoryObjectCollection(client, () =>
                {
                    lock (GraphStandIn.Sync) { return MemberStore.ToList<IDirectoryObject>(); }
                });
            }
        }

        /// <summary>This group as fetched through the client (its requests use the client's token).</summary>
        internal Group BoundTo(ActiveDirectoryClient activeDirectoryClient)
        {
            Group copy = (Group)MemberwiseClone();
            copy.client = activeDirectoryClient;
            return copy;
        }
    }

    public class User : DirectoryObject
    {
        public string UserPrincipalName { get; set; }
        public string DisplayName { get; set; }
    }

    internal class ReadOnlyQueryableSet<T> : IReadOnlyQueryableSet<T>
    {
        private readonly ActiveDirectoryClient client;
        private readonly Func<List<T>> source;

        internal ReadOnlyQueryableSet(ActiveDirectoryClient client, Func<List<T>> source)
        {
            this.client = client;
            this.source = source;
        }

        public IReadOnlyQueryableSet<T> Where(Expression<Func<T, bool>> predicate)
        {
            Func<T, bool> test = predicate.Compile();
            return new ReadOnlyQueryableSet<T>(client, () => source().Where(test).ToList());
        }

        public async Task<IPagedCollection<T>> ExecuteAsync()
        {
            if (client == null) throw new InvalidOperationException("The object is not fetched through an ActiveDirectoryClient.");
            await client.Authenticate();
            return PagedCollection<T>.Page(client, source(), 0);
        }
    }

    internal class DirectoryObjectCollection : ReadOnlyQueryableSet<IDirectoryObject>, IDirectoryObjectCollection
    {
        internal DirectoryObjectCollection(ActiveDirectoryClient client, Func<List<IDirectoryObject>> source) : base(client, source) { }
    }

    internal class PagedCollection<T> : IPagedCollection<T>
    {
        private const int PageSize = 100;
        private ActiveDirectoryClient client;
        private List<T> all;
        private int start;

        internal static PagedCollection<T> Page(ActiveDirectoryClient client, List<T> all, int start)
        {
            return new PagedCollection<T>
            {
                client = client,
                all = all,
                start = start,
                CurrentPage = all.Skip(start).Take(PageSize).ToList()
            };
        }

        public IReadOnlyList<T> CurrentPage { get; private set; }

        /// <summary>The next page, or null after the last.</summary>
        public async Task<IPagedCollection<T>> GetNextPageAsync()
        {
            if (start + PageSize >= all.Count) return null;
            await client.Authenticate();
            return Page(client, all, start + PageSize);
        }
    }
}

namespace Microsoft.Azure.ActiveDirectory.GraphClient.Extensions
{
    public interface IReadOnlyQueryableSet<T>
    {
        IReadOnlyQueryableSet<T> Where(Expression<Func<T, bool>> predicate);
        Task<IPagedCollection<T>> ExecuteAsync();
    }

    public interface IPagedCollection<T>
    {
        IReadOnlyList<T> CurrentPage { get; }
        Task<IPagedCollection<T>> GetNextPageAsync();
    }
}
