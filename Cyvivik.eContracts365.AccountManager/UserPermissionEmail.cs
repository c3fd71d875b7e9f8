/*
 * Groups three email strings by permission level: full control, contribute and read-only.
 */
namespace Cyvivik.eContracts365.AccountManager
{
  public  class UserPermissionEmail
    {
        /// <summary>
        /// Starts every email as an empty string rather than null, so they can be read before any
        /// assignment.
        /// </summary>
        public UserPermissionEmail()
        {
            this.FullControlUserEmail = "";
            this.ContributeUserEmail = "";
            this.ReadonlyUserEmail = "";
        }
        public string FullControlUserEmail { get; set; }
        public string ContributeUserEmail { get; set; }
        public string ReadonlyUserEmail { get; set; }
    }
}
