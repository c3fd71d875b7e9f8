// Stand-in for the Microsoft.WindowsAzure.Storage.Table.DataServices namespace of the older storage client (WCF Data
// Services tables; WindowsAzure.Storage 9.3.3, which is served and used, no longer has it): the code names it in a
// using directive (ContractManager.GetContracts.cs) and calls nothing in it.
namespace Microsoft.WindowsAzure.Storage.Table.DataServices
{
    /// <summary>Nothing of this namespace is called; the type only makes the namespace exist.</summary>
    internal static class NamespaceMarker { }
}
