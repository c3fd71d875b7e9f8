// Stand-in for SharePoint Online's client object model (Microsoft.SharePointOnline.CSOM, not served here) and for
// TaxonomyLib: namespaces that the code imports (using directives) but calls nothing from. Each holds an empty
// marker type only, so that the import resolves.
namespace Microsoft.SharePoint.Client.WebParts
{
    internal static class NamespaceMarker { }
}

namespace Microsoft.SharePoint.Client.Search.Administration
{
    internal static class NamespaceMarker { }
}

namespace TaxonomyLib
{
    internal static class NamespaceMarker { }
}
