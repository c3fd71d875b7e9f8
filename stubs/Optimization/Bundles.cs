// Stand-in for System.Web.Optimization (Microsoft.AspNet.Web.Optimization, not served here): a small working
// replacement that keeps the bundles that BundleConfig registers, each with the virtual paths it includes.
// It does no minification and serves nothing.
using System.Collections.Generic;

namespace System.Web.Optimization
{
    public class Bundle
    {
        public Bundle(string virtualPath)
        {
            Path = virtualPath;
            Files = new List<string>();
        }

        public string Path { get; private set; }
        public List<string> Files { get; private set; }

        public Bundle Include(params string[] virtualPaths)
        {
            Files.AddRange(virtualPaths);
            return this;
        }
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string virtualPath) : base(virtualPath) { }
    }

    public class StyleBundle : Bundle
    {
        public StyleBundle(string virtualPath) : base(virtualPath) { }
    }

    public class BundleCollection : List<Bundle>
    {
        public Bundle GetBundleFor(string virtualPath)
        {
            return Find(b => string.Equals(b.Path, virtualPath, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class BundleTable
    {
        static BundleTable()
        {
            Bundles = new BundleCollection();
        }

        public static BundleCollection Bundles { get; private set; }
        public static bool EnableOptimizations { get; set; }
    }
}
