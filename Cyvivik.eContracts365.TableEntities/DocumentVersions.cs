/*
 * Plain classes describing permission changes. PermissionUpdate targets a contract's location by
 * ContractID and URL, while DocPermissionUpdate targets a single document by DocumentID. Each
 * carries full-control, contribute and read-only permission strings that the constructors start
 * empty.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class PermissionUpdate 
    {
        public PermissionUpdate()
        {
            ContractID = "";
            DocumentURL = "";
            FullControllPermission = ""; ContributePermission = ""; ReadOnlyPermission = "";
        }
        public string ContractID { get; set; }
        public string DocumentURL { get; set; }
        public string FullControllPermission { get; set; }
        public string ContributePermission { get; set; }
        public string ReadOnlyPermission { get; set; }
        // Read by oAuthManager.UpdateFolderPermission: the folder, the user to grant, or put back on inherited permissions.
        public string LocationURL { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Inherit starts false, and LocationURL and Email start null, because the constructor
        /// leaves all three at their defaults.
        /// </summary>
        public bool Inherit { get; set; }

    }
    public class DocPermissionUpdate
    {
        public DocPermissionUpdate()
        {
            DocumentID = "";
            DocumentURL = "";
            FullControllPermission = ""; ContributePermission = ""; ReadOnlyPermission = "";
        }
        /// <summary>
        /// Identifies the target by DocumentID instead of ContractID and has no location, user or
        /// inherit fields.
        /// </summary>
        public string DocumentID { get; set; }
        public string DocumentURL { get; set; }
        public string FullControllPermission { get; set; }
        public string ContributePermission { get; set; }
        public string ReadOnlyPermission { get; set; }


    }
}
