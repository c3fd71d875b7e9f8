// Stand-in for the Microsoft.IdentityModel.Claims namespace of Windows Identity Foundation 3.5 (Microsoft.IdentityModel.dll,
// not served here): the code names it in a using directive and calls nothing in it.
namespace Microsoft.IdentityModel.Claims
{
    /// <summary>Nothing of this namespace is called; the type only makes the namespace exist.</summary>
    internal static class NamespaceMarker { }
}
