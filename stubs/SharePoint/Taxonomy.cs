// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here): the
// managed metadata (taxonomy) members the code reads. Each site has one term store, without groups: nothing in the
// code writes terms, so a group looked up by name is not there and ExecuteQuery fails as on such a store.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomySession : ClientObject
    {
        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context)
        {
            return new TaxonomySession { Context = context };
        }

        public TermStoreCollection TermStores
        {
            get
            {
                Web web = SharePointStandIn.GetWeb(Context.Url);
                lock (SharePointStandIn.Sync)
                {
                    if (web.TermStoreData == null) web.TermStoreData = new TermStore();
                    return With(new TermStoreCollection(web.TermStoreData));
                }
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
        internal TermGroup(string name) { Name = name; }
        internal string Name { get; private set; }
        public TermSetCollection TermSets { get { return With(new TermSetCollection(this)); } }
    }

    public class TermSetCollection : ClientObjectCollection<TermSet>
    {
        internal TermSetCollection(TermGroup group) : base(() => group.TermSetStore.ToList()) { }
    }

    public class TermSet : ClientObject
    {
    }
}
