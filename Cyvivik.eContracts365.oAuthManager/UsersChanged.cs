/*
 * Carries a current and a new user name and email. The constructor sets all four to empty strings,
 * so they read as empty rather than null until assigned.
 */
namespace Cyvivik.eContracts365.oAuthManager
{
    public class UsersChanged
    {
        public UsersChanged()
        {
            this.CurUserName = "";
            this.CurUserEmail = "";
            this.NewUserName = "";
            this.NewUserEmail = "";
        }

        public string CurUserName { get; set; }

        public string CurUserEmail { get; set; }

        public string NewUserName { get; set; }

        public string NewUserEmail { get; set; }
    }
}
