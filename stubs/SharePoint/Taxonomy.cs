// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): the
// managed metadata (taxonomy) members the code reads. Each site has one term store with no groups: nothing in the
// code writes terms, so a lookup by name finds nothing and fails at ExecuteQuery as on a store without that group.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomySession : ClientObject
    {
        private static readonly Dictionary<string, TermStore> stores = new Dictionary<string, TermStore>();

        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context)
        {
            return new TaxonomySession { Context = context };
        }

        public TermStoreCollection TermStores
        {
            get
            {
                TermStore store;
                lock (SharePointStandIn.Sync)
                {
                    string key = SharePointStandIn.Key(Context.Url);
                    if (!stores.TryGetValue(key, out store)) stores[key] = store = new TermStore();
                }
                return With(new TermStoreCollection(store));
            }
        }
    }

    public class TermStoreCollection : ClientObjectCollection<TermStore>
    {
        internal TermStoreCollection(TermStore store) : base(() => new[] { store }) { }
    }

    public class TermStore : ClientObject
    {
        internal readonly List<TermGroup> GroupStore = new List<TermGroup>();

        internal TermStore()
        {
            Id = Guid.NewGuid();
            Name = "Taxonomy_" + Id.ToString("N").Substring(0, 22);
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public TermGroupCollection Groups { get { return With(new TermGroupCollection(this)); } }
    }

    public class TermGroupCollection : ClientObjectCollection<TermGroup>
    {
        private readonly TermStore store;

        internal TermGroupCollection(TermStore store) : base(() => store.GroupStore.ToList()) { this.store = store; }

        public TermGroup GetByName(string name)
        {
            TermGroup group;
            lock (SharePointStandIn.Sync) { group = store.GroupStore.FirstOrDefault(g => g.Name == name); }
            return With(group ?? new TermGroup(name) { Context = Context, MissingError = "Specified argument was out of the range of valid values." });
        }
    }

    public class TermGroup : ClientObject
    {
        internal readonly List<TermSet> TermSetStore = new List<TermSet>();

        internal TermGroup(string name)
        {
            Id = Guid.NewGuid();
            Name = name;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }

        public TermSetCollection TermSets
        {
            get { FailIfMissing(); return With(new TermSetCollection(this)); }
        }
    }

    public class TermSetCollection : ClientObjectCollection<TermSet>
    {
        internal TermSetCollection(TermGroup group) : base(() => group.TermSetStore.ToList()) { }
    }

    public class TermSet : ClientObject
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
    }
}
