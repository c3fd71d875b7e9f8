using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;

namespace Cyvivik.eContracts365.SPWeb
{
    /// <summary>
    /// The anti-forgery check of the actions that change data (POST, PUT and DELETE, called by the pages' forms and
    /// scripts): the token that a page gets from @Html.AntiForgeryToken() must come back, in the request header
    /// "RequestVerificationToken" (scripts) or the form field "__RequestVerificationToken" (forms), and match the
    /// anti-forgery cookie; else the request is refused with an HttpAntiForgeryException, as MVC's
    /// ValidateAntiForgeryToken refuses a form post without it.
    /// </summary>
    public class AntiForgeryTokenAttribute : FilterAttribute, IAuthorizationFilter
    {
        private const string HeaderName = "RequestVerificationToken";
        private const string FieldName = "__RequestVerificationToken";

        public void OnAuthorization(AuthorizationContext filterContext)
        {
            HttpRequestBase request = filterContext.HttpContext.Request;
            HttpCookie cookie = request.Cookies[AntiForgeryConfig.CookieName];
            AntiForgery.Validate(cookie == null ? null : cookie.Value, request.Headers[HeaderName] ?? request.Form[FieldName]);
        }
    }
}
