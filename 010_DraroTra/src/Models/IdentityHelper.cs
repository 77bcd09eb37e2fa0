using System;
using System.Web;

namespace DraroTra
{
    /// <summary>
    /// Query-string names and links used by the account pages: e-mail confirmation, password reset
    /// and the return to a local page after sign-in.
    /// </summary>
    public static class IdentityHelper
    {
        // Key of the user id kept in the authentication properties while an external login is linked.
        public const string XsrfKey = "XsrfId";

        public const string ProviderNameKey = "providerName";
        public static string GetProviderNameFromRequest(HttpRequest request)
        {
            return request.QueryString[ProviderNameKey];
        }

        public const string CodeKey = "code";
        public static string GetCodeFromRequest(HttpRequest request)
        {
            return request.QueryString[CodeKey];
        }

        public const string UserIdKey = "userId";
        public static string GetUserIdFromRequest(HttpRequest request)
        {
            return request.QueryString[UserIdKey];
        }

        public static string GetResetPasswordRedirectUrl(string code, HttpRequest request)
        {
            return SiteUrl(request.Url) + "Account/ResetPassword?" + CodeKey + "=" + HttpUtility.UrlEncode(code);
        }

        public static string GetUserConfirmationRedirectUrl(string code, string userId, Uri requestUrl)
        {
            return SiteUrl(requestUrl) + "Account/Confirm?" + CodeKey + "=" + HttpUtility.UrlEncode(code) + "&" + UserIdKey + "=" + HttpUtility.UrlEncode(userId);
        }

        // The site's root address, e.g. "https://host/app/".
        private static string SiteUrl(Uri requestUrl)
        {
            string appPath = HttpRuntime.AppDomainAppVirtualPath ?? "/";
            return requestUrl.GetLeftPart(UriPartial.Authority) + appPath.TrimEnd('/') + "/";
        }

        private static bool IsLocalUrl(string url)
        {
            return !string.IsNullOrEmpty(url) && ((url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'))) || (url.Length > 1 && url[0] == '~' && url[1] == '/'));
        }

        public static void RedirectToReturnUrl(string returnUrl, HttpResponse response)
        {
            if (IsLocalUrl(returnUrl))
            {
                response.Redirect(returnUrl);
            }
            else
            {
                response.Redirect("~/");
            }
        }
    }
}
