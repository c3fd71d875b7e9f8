using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{    /// <summary>
     /// Cyvivik - eContracts365 – Office 365 Users Entity
     /// Entity is used to store Office 365 Users in table storage.
     /// </summary>
    public class O365UsersEntity : TableEntity
    {
        /// <summary>
        /// All three fields start as "" so a row written straight after construction still carries
        /// every column.
        /// </summary>
        public O365UsersEntity()
        {
            UserName = "";
            EmailID = "";
            O365UserID = "";
        }

        public string UserName { get; set; }
        public string EmailID { get; set; }
        public string O365UserID { get; set; }
    }
    /// <summary>
    /// Cyvivik - eContracts365 – Office 365 User Groups Entity
    /// Entity is used to store Office 365 User Groups in table storage.
    /// </summary>
    public class O365UserGroupsEntity : TableEntity
    {
        public O365UserGroupsEntity()
        {
            GroupName = "";
        }
        public string GroupName { get; set; }
        /// <summary>
        /// Left null by the constructor and never given a default, unlike GroupName.
        /// </summary>
        public O365UsersEntity[] Users { get; set; }
    }
}
