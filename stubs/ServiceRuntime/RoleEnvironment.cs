// Stand-in for Microsoft.WindowsAzure.ServiceRuntime (Azure Cloud Services, not served here): the program runs on this
// machine, not in a cloud role, so the role environment is not available and has no local resources.
using System;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public static class RoleEnvironment
    {
        /// <summary>False: not running in a cloud role.</summary>
        public static bool IsAvailable
        {
            get { return false; }
        }

        /// <summary>A role's local storage; outside a role there is none.</summary>
        public static LocalResource GetLocalResource(string localResourceName)
        {
            throw new InvalidOperationException("The role environment is not available: no local resource \"" + localResourceName + "\".");
        }
    }

    /// <summary>A local storage resource of a role.</summary>
    public class LocalResource
    {
        public string Name { get; internal set; }
        public string RootPath { get; internal set; }
    }
}
