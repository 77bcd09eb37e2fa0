// Stand-in for Microsoft.Owin.Security.Cookies: cookie sign-in that writes a protected ticket cookie and reads it back into the request's user.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Infrastructure
{
    public interface ICookieManager
    {
        string GetRequestCookie(IOwinContext context, string key);
        void AppendResponseCookie(IOwinContext context, string key, string value, CookieOptions options);
        void DeleteCookie(IOwinContext context, string key, CookieOptions options);
    }

    /// <summary>Reads request cookies and writes Set-Cookie headers (one cookie, not split in chunks).</summary>
    public class ChunkingCookieManager : ICookieManager
    {
        public string GetRequestCookie(IOwinContext context, string key) { return context.Request.Cookies[key]; }
        public void AppendResponseCookie(IOwinContext context, string key, string value, CookieOptions options) { context.Response.Cookies.Append(key, value, options); }
        public void DeleteCookie(IOwinContext context, string key, CookieOptions options) { context.Response.Cookies.Delete(key, options); }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>Under this stand-in's System.Web host, cookies already go through HttpResponse; same work as the default manager.</summary>
    public class SystemWebCookieManager : ChunkingCookieManager { }
}

namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string AuthenticationType = "Cookies";
        public const string CookiePrefix = ".AspNet.";
        public const string ReturnUrlParameter = "ReturnUrl";
    }

    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions() : base(CookieAuthenticationDefaults.AuthenticationType)
        {
            ReturnUrlParameter = CookieAuthenticationDefaults.ReturnUrlParameter;
            ExpireTimeSpan = TimeSpan.FromDays(14);
            SlidingExpiration = true;
            CookiePath = "/";
            CookieHttpOnly = true;
            Provider = new CookieAuthenticationProvider();
        }

        public string CookieName { get; set; }
        public string CookiePath { get; set; }
        public bool CookieHttpOnly { get; set; }
        public TimeSpan ExpireTimeSpan { get; set; }
        public bool SlidingExpiration { get; set; }
        public PathString LoginPath { get; set; }
        public PathString LogoutPath { get; set; }
        public string ReturnUrlParameter { get; set; }
        public ICookieAuthenticationProvider Provider { get; set; }
        public ISecureDataFormat<AuthenticationTicket> TicketDataFormat { get; set; }
        public ICookieManager CookieManager { get; set; }
    }

    public abstract class BaseContext<TOptions>
    {
        protected BaseContext(IOwinContext context, TOptions options) { OwinContext = context; Options = options; }
        public IOwinContext OwinContext { get; }
        public TOptions Options { get; }
    }

    public class CookieValidateIdentityContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieValidateIdentityContext(IOwinContext context, AuthenticationTicket ticket, CookieAuthenticationOptions options) : base(context, options)
        {
            Identity = ticket.Identity; Properties = ticket.Properties;
        }
        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
        public void ReplaceIdentity(System.Security.Principal.IIdentity identity) { Identity = new ClaimsIdentity(identity); }
        public void RejectIdentity() { Identity = null; }
    }

    public class CookieResponseSignInContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieResponseSignInContext(IOwinContext context, CookieAuthenticationOptions options, ClaimsIdentity identity, AuthenticationProperties properties, CookieOptions cookieOptions) : base(context, options)
        {
            Identity = identity; Properties = properties; CookieOptions = cookieOptions;
        }
        public ClaimsIdentity Identity { get; set; }
        public AuthenticationProperties Properties { get; set; }
        public CookieOptions CookieOptions { get; set; }
    }

    public class CookieExceptionContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieExceptionContext(IOwinContext context, CookieAuthenticationOptions options, Exception exception, AuthenticationTicket ticket) : base(context, options)
        {
            // Unlike Katana's context, this one carries no location saying whether the failure
            // came during authenticate, sign-in or sign-out, so an OnException handler cannot tell
            // them apart.
            Exception = exception; Ticket = ticket; Rethrow = true;
        }
        public Exception Exception { get; }
        public bool Rethrow { get; set; }
        public AuthenticationTicket Ticket { get; set; }
    }

    public interface ICookieAuthenticationProvider
    {
        Task ValidateIdentity(CookieValidateIdentityContext context);
        void ResponseSignIn(CookieResponseSignInContext context);
        void Exception(CookieExceptionContext context);
    }

    public class CookieAuthenticationProvider : ICookieAuthenticationProvider
    {
        public Func<CookieValidateIdentityContext, Task> OnValidateIdentity { get; set; } = c => Task.FromResult(0);
        public Action<CookieResponseSignInContext> OnResponseSignIn { get; set; } = c => { };
        public Action<CookieExceptionContext> OnException { get; set; } = c => { };

        public virtual Task ValidateIdentity(CookieValidateIdentityContext context) { return OnValidateIdentity(context); }
        public virtual void ResponseSignIn(CookieResponseSignInContext context) { OnResponseSignIn(context); }
        public virtual void Exception(CookieExceptionContext context) { OnException(context); }
    }

    public class CookieAuthenticationMiddleware : OwinMiddleware
    {
        private readonly CookieAuthenticationOptions _options;

        public CookieAuthenticationMiddleware(OwinMiddleware next, CookieAuthenticationOptions options, IDataProtectionProvider protection) : base(next)
        {
            _options = options;
            if (string.IsNullOrEmpty(_options.CookieName)) _options.CookieName = CookieAuthenticationDefaults.CookiePrefix + _options.AuthenticationType;
            if (_options.TicketDataFormat == null)
            {
                _options.TicketDataFormat = new TicketDataFormat(protection.Create(typeof(CookieAuthenticationMiddleware).FullName, _options.AuthenticationType, "v1"));
            }
            if (_options.CookieManager == null) _options.CookieManager = new ChunkingCookieManager();
        }

        public override async Task Invoke(IOwinContext context)
        {
            await new CookieAuthenticationHandler(context, _options).Register();
            await Next.Invoke(context);
        }
    }

    internal sealed class CookieAuthenticationHandler : AuthenticationHandler
    {
        private readonly CookieAuthenticationOptions _options;
        private bool _authenticated;
        private AuthenticationTicket _ticket;

        public CookieAuthenticationHandler(IOwinContext context, CookieAuthenticationOptions options) : base(context, options) { _options = options; }

        private CookieOptions NewCookieOptions()
        {
            return new CookieOptions { Path = _options.CookiePath ?? "/", HttpOnly = _options.CookieHttpOnly, Secure = Context.Request.IsSecure };
        }

        public override async Task<AuthenticationTicket> AuthenticateAsync()
        {
            if (_authenticated) return _ticket;
            _authenticated = true;
            AuthenticationTicket ticket = null;
            try
            {
                string cookie = _options.CookieManager.GetRequestCookie(Context, _options.CookieName);
                if (string.IsNullOrEmpty(cookie)) return null;
                ticket = _options.TicketDataFormat.Unprotect(cookie);
                if (ticket == null) return null;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                if (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value < now) return null;

                var validate = new CookieValidateIdentityContext(Context, ticket, _options);
                await _options.Provider.ValidateIdentity(validate);
                if (validate.Identity == null) return null;
                _ticket = new AuthenticationTicket(validate.Identity, validate.Properties);

                // sliding expiration: past half of its time, the cookie is issued again
                var issued = _ticket.Properties.IssuedUtc; var expires = _ticket.Properties.ExpiresUtc;
                if (_options.SlidingExpiration && issued.HasValue && expires.HasValue && now - issued.Value > expires.Value - now)
                {
                    WriteCookie(_ticket.Identity, _ticket.Properties, renew: true);
                }
                return _ticket;
            }
            catch (Exception e)
            {
                var ctx = new CookieExceptionContext(Context, _options, e, ticket);
                _options.Provider.Exception(ctx);
                if (ctx.Rethrow) throw;
                return ctx.Ticket == null ? null : (_ticket = ctx.Ticket);
            }
        }

        public override void SignIn(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            try
            {
                WriteCookie(identity, properties, renew: false);
            }
            catch (Exception e)
            {
                var ctx = new CookieExceptionContext(Context, _options, e, null);
                _options.Provider.Exception(ctx);
                if (ctx.Rethrow) throw;
            }
        }

        private void WriteCookie(ClaimsIdentity identity, AuthenticationProperties properties, bool renew)
        {
            var props = new AuthenticationProperties(new System.Collections.Generic.Dictionary<string, string>(properties.Dictionary));
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // IssuedUtc and ExpiresUtc are always overwritten with now and now plus
            // ExpireTimeSpan, even when the caller set them; Katana's handler keeps values the
            // caller set and fills in only the missing ones.
            props.IssuedUtc = now;
            props.ExpiresUtc = now.Add(_options.ExpireTimeSpan);
            var cookieOptions = NewCookieOptions();
            if (!renew)
            {
                var signIn = new CookieResponseSignInContext(Context, _options, identity, props, cookieOptions);
                _options.Provider.ResponseSignIn(signIn);
                identity = signIn.Identity; props = signIn.Properties; cookieOptions = signIn.CookieOptions;
            }
            if (props.IsPersistent) cookieOptions.Expires = props.ExpiresUtc.Value.UtcDateTime;
            var ticket = new AuthenticationTicket(identity, props);
            _options.CookieManager.AppendResponseCookie(Context, _options.CookieName, _options.TicketDataFormat.Protect(ticket), cookieOptions);
            if (!renew)
            {
                _ticket = ticket; _authenticated = true;
                if (_options.AuthenticationMode == AuthenticationMode.Active) AddUserIdentity(Context, identity);
            }
        }

        public override void SignOut(AuthenticationProperties properties)
        {
            // Only the cookie is deleted here: no provider sign-out hook runs and no redirect
            // follows on LogoutPath, both of which Katana's handler does.
            _options.CookieManager.DeleteCookie(Context, _options.CookieName, NewCookieOptions());
            _ticket = null; _authenticated = true;
        }

        public override void Challenge(AuthenticationProperties properties)
        {
            // The redirect is issued as soon as Challenge runs, whatever the response status, and
            // no ApplyRedirect hook can change it; Katana's handler redirects only a 401 response
            // and goes through that provider hook.
            if (!_options.LoginPath.HasValue) return;
            var request = Context.Request;
            string returnUrl = properties?.RedirectUri ?? (request.PathBase.Value + request.Path.Value + (request.QueryString.Length > 0 ? "?" + request.QueryString : ""));
            Context.Response.Redirect(request.PathBase.Value + _options.LoginPath.Value + "?" + _options.ReturnUrlParameter + "=" + Uri.EscapeDataString(returnUrl));
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            // No PipelineStage.Authenticate stage marker is added after the middleware, unlike
            // Katana's extension.
            return app.Use(typeof(CookieAuthenticationMiddleware), options, app.GetDataProtectionProvider());
        }
    }
}
