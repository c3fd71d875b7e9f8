using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{

    // This controller is used to load required error messages.
    public class ErrorController : Controller
    {
        /// <summary>
        /// Index  method
        /// </summary>
        /// <returns> index.cshtml view </returns>
        public ViewResult Index(string errorMessage)
        {
            // The message is bound from the request and is null when none is supplied; the view
            // reads it from ViewBag.
            ViewBag.ErrorMessage = errorMessage;
            return View("Index");
        }

        /// <summary>
        /// Pagenotfound method
        /// </summary>
        /// <returns> pagenotfound.cshtml view </returns>
        public ViewResult PageNotFound()
        {
            // Without this the page would go out with the default 200 status, so clients would
            // treat the missing URL as found; the view body is still sent.
            Response.StatusCode = 404;  //specify that it's a 404 url not found          
            return View();
        }

        /// <summary>
        /// Unauthorized access method
        /// </summary>
        /// <returns> unauthorizedaccess.cshtml view </returns>
        public ViewResult UnauthorizedAccess()
        {
            // The forbidden page is still rendered, but with 403 instead of 200.
            Response.StatusCode = 403;  //specify that it's a 403 forbidden          
            return View("UnauthorizedAccess");
        }

        /// <summary>
        /// Session expired method
        /// </summary>
        /// <returns> sessionexpired.cshtml view </returns>
        public ViewResult SessionExpired()
        {
            // No status code is set here, so this and the actions below answer with 200.
            return View();
        }

        /// <summary>
        /// Noaccess method
        /// </summary>
        /// <returns> noaccess.cshtml view </returns>
        public ViewResult NoAccess()
        {
            return View();
        }

        /// <summary>
        /// Userdisabled method
        /// </summary>
        /// <returns> userdisabled.cshtml view </returns>
        public ViewResult UserDisabled()
        {
            return View();
        }

        /// <summary>
        /// Accessdenied method
        /// </summary>
        /// <returns> accessdenied.cshtml view </returns>
        public ViewResult AccessDenied()
        {
            return View();
        }

        /// <summary>
        /// Settingfeaturenotenabled method
        /// </summary>
        /// <returns> settingfeaturenotenabled.cshtml view </returns>
        public ViewResult SettingFeatureNotEnabled()
        {
            return View();
        }
    }
}
