// Stand-in for the Microsoft.WindowsAzure.Configuration namespace of Microsoft.WindowsAzure.ConfigurationManager (not
// served here): the code names it in using directives and calls nothing in it (CloudConfigurationManager is in
// Microsoft.Azure, beside this file).
namespace Microsoft.WindowsAzure.Configuration
{
    /// <summary>Nothing of this namespace is called; the type only makes the namespace exist.</summary>
    internal static class NamespaceMarker { }
}
