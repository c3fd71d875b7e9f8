/*
 * Pairs a business area name with an integer permission, starting as an empty name with permission
 * 0.
 */
namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    public class UserBusinessAreaPermission
    {
        public UserBusinessAreaPermission()
        {
            this.BusinessArea = "";
            this.Permission = 0;
        }
        public string BusinessArea { get; set; }
        public int Permission { get; set; }

    }
}
