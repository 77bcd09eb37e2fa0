// Stand-in for Microsoft.AspNet.Identity.Owin: per-request objects (CreatePerOwinContext, Get, GetUserManager), SignInManager, security-stamp validation, external and two-factor cookies, data-protector tokens.
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    public class IdentityFactoryOptions<T> where T : IDisposable
    {
        public IDataProtectionProvider DataProtectionProvider { get; set; }
        public Func<IdentityFactoryOptions<T>, IOwinContext, T> Create { get; set; }
    }

    /// <summary>Makes one T per request, keeps it in the OWIN environment and disposes it when the request ends.</summary>
    public class IdentityFactoryMiddleware<T> : OwinMiddleware where T : class, IDisposable
    {
        private readonly IdentityFactoryOptions<T> _options;

        public IdentityFactoryMiddleware(OwinMiddleware next, IdentityFactoryOptions<T> options) : base(next) { _options = options; }

        public override async Task Invoke(IOwinContext context)
        {
            T instance = _options.Create(_options, context);
            context.Set(instance);
            // The instance is disposed only through the host's disposables list, when the
            // environment holds one. The library's middleware disposes it itself once the rest of
            // the pipeline has run.
            if (instance != null && context.Environment.TryGetValue(Microsoft.Owin.Host.SystemWeb.OwinEnvironment.DisposablesKey, out object list))
            {
                ((System.Collections.Generic.List<IDisposable>)list).Add(instance);
            }
            await Next.Invoke(context);
        }
    }

    public static class OwinContextExtensions
    {
        private static string KeyOf<T>() { return "AspNet.Identity.Owin:" + typeof(T).AssemblyQualifiedName; }
        public static T Get<T>(this IOwinContext context) { return context.Get<T>(KeyOf<T>()); }
        public static IOwinContext Set<T>(this IOwinContext context, T value) { return context.Set(KeyOf<T>(), value); }
        public static TManager GetUserManager<TManager>(this IOwinContext context) { return context.Get<TManager>(); }
    }

    public enum SignInStatus { Success, LockedOut, RequiresVerification, Failure }

    /// <summary>
    /// There is no DefaultUserName here, unlike the library's ExternalLoginInfo, which fills it
    /// from the external identity's name.
    /// </summary>
    public class ExternalLoginInfo
    {
        public UserLoginInfo Login { get; set; }
        public string Email { get; set; }
        public ClaimsIdentity ExternalIdentity { get; set; }
    }

    /// <summary>
    /// Only identity creation and id conversion are members here. The library's SignInManager also
    /// has the async sign-in methods, such as PasswordSignInAsync, SignInAsync and the two-factor
    /// ones; this stub offers them only as the synchronous extensions below.
    /// </summary>
    public class SignInManager<TUser, TKey> : IDisposable where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public SignInManager(UserManager<TUser, TKey> userManager, IAuthenticationManager authenticationManager)
        {
            UserManager = userManager; AuthenticationManager = authenticationManager;
        }

        public UserManager<TUser, TKey> UserManager { get; set; }
        public IAuthenticationManager AuthenticationManager { get; set; }

        public virtual Task<ClaimsIdentity> CreateUserIdentityAsync(TUser user) { return Task.FromResult(UserManager.CreateIdentity(user, DefaultAuthenticationTypes.ApplicationCookie)); }
        public virtual string ConvertIdToString(TKey id) { return Convert.ToString(id, System.Globalization.CultureInfo.InvariantCulture); }

        public void Dispose() { }
    }

    /// <summary>The sign-in manager's work, done synchronously.</summary>
    public static class SignInManagerExtensions
    {
        public static void SignIn<TUser, TKey>(this SignInManager<TUser, TKey> m, TUser user, bool isPersistent, bool rememberBrowser) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var identity = AsyncHelper.RunSync(() => m.CreateUserIdentityAsync(user));
            var authentication = m.AuthenticationManager;
            authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie, DefaultAuthenticationTypes.TwoFactorCookie);
            var props = new AuthenticationProperties { IsPersistent = isPersistent };
            if (rememberBrowser) authentication.SignIn(props, identity, authentication.CreateTwoFactorRememberBrowserIdentity(m.ConvertIdToString(user.Id)));
            else authentication.SignIn(props, identity);
        }

        private static SignInStatus SignInOrTwoFactor<TUser, TKey>(SignInManager<TUser, TKey> m, TUser user, bool isPersistent) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            string id = m.ConvertIdToString(user.Id);
            if (m.UserManager.GetTwoFactorEnabled(user.Id) && m.UserManager.GetValidTwoFactorProviders(user.Id).Count > 0
                && !m.AuthenticationManager.TwoFactorBrowserRemembered(id))
            {
                var identity = new ClaimsIdentity(DefaultAuthenticationTypes.TwoFactorCookie);
                identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, id));
                m.AuthenticationManager.SignIn(identity);
                return SignInStatus.RequiresVerification;
            }
            m.SignIn(user, isPersistent, false);
            return SignInStatus.Success;
        }

        /// <summary>Checks the password; a wrong one counts towards lockout when shouldLockout is set.</summary>
        public static SignInStatus PasswordSignIn<TUser, TKey>(this SignInManager<TUser, TKey> m, string userName, string password, bool isPersistent, bool shouldLockout) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var users = m.UserManager;
            var user = users.FindByName(userName);
            if (user == null) return SignInStatus.Failure;
            if (users.IsLockedOut(user.Id)) return SignInStatus.LockedOut;
            if (users.CheckPassword(user, password))
            {
                users.ResetAccessFailedCount(user.Id);
                return SignInOrTwoFactor(m, user, isPersistent);
            }
            if (shouldLockout)
            {
                users.AccessFailed(user.Id);
                if (users.IsLockedOut(user.Id)) return SignInStatus.LockedOut;
            }
            return SignInStatus.Failure;
        }
    }

    public static class AuthenticationManagerExtensions
    {
        public static ClaimsIdentity CreateTwoFactorRememberBrowserIdentity(this IAuthenticationManager manager, string userId)
        {
            var identity = new ClaimsIdentity(DefaultAuthenticationTypes.TwoFactorRememberBrowserCookie);
            identity.AddClaim(new Claim(ClaimTypes.Name, userId));
            return identity;
        }

        internal static bool TwoFactorBrowserRemembered(this IAuthenticationManager manager, string userId)
        {
            var result = AsyncHelper.RunSync(() => manager.AuthenticateAsync(DefaultAuthenticationTypes.TwoFactorRememberBrowserCookie));
            return result?.Identity != null && result.Identity.GetUserName() == userId;
        }

        private static ExternalLoginInfo ToLoginInfo(AuthenticateResult result)
        {
            var idClaim = result?.Identity?.FindFirst(ClaimTypes.NameIdentifier);
            if (idClaim == null) return null;
            return new ExternalLoginInfo
            {
                ExternalIdentity = result.Identity,
                Login = new UserLoginInfo(idClaim.Issuer, idClaim.Value),
                Email = result.Identity.FindFirstValue(ClaimTypes.Email),
            };
        }

        public static ExternalLoginInfo GetExternalLoginInfo(this IAuthenticationManager manager)
        {
            return ToLoginInfo(AsyncHelper.RunSync(() => manager.AuthenticateAsync(DefaultAuthenticationTypes.ExternalCookie)));
        }

        /// <summary>The external login, only when its properties carry xsrfKey with the expected value.</summary>
        public static ExternalLoginInfo GetExternalLoginInfo(this IAuthenticationManager manager, string xsrfKey, string expectedValue)
        {
            var result = AsyncHelper.RunSync(() => manager.AuthenticateAsync(DefaultAuthenticationTypes.ExternalCookie));
            if (result?.Properties?.Dictionary == null || !result.Properties.Dictionary.TryGetValue(xsrfKey, out string value) || value != expectedValue) return null;
            return ToLoginInfo(result);
        }
    }

    public static class SecurityStampValidator
    {
        /// <summary>Every validateInterval, checks the cookie's security stamp against the user's; a changed stamp signs the user out, an equal one issues a fresh identity.</summary>
        public static Func<CookieValidateIdentityContext, Task> OnValidateIdentity<TManager, TUser>(TimeSpan validateInterval, Func<TManager, TUser, Task<ClaimsIdentity>> regenerateIdentity)
            where TManager : UserManager<TUser, string> where TUser : class, IUser<string>
        {
            return async context =>
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                DateTimeOffset? issued = context.Properties.IssuedUtc;
                if (issued.HasValue && now - issued.Value <= validateInterval) return;
                var manager = context.OwinContext.GetUserManager<TManager>();
                string userId = context.Identity.GetUserId();
                if (manager == null || userId == null) return;
                var user = manager.FindById(userId);
                bool reject = true;
                if (user != null && manager.SupportsUserSecurityStamp)
                {
                    string stamp = context.Identity.FindFirstValue(UserManagerExtensions.SecurityStampClaimType);
                    if (stamp == manager.GetSecurityStamp(userId))
                    {
                        reject = false;
                        if (regenerateIdentity != null)
                        {
                            ClaimsIdentity identity = await regenerateIdentity(manager, user);
                            if (identity != null)
                            {
                                context.OwinContext.Authentication.SignIn(context.Properties, identity);
                                context.ReplaceIdentity(identity);
                            }
                        }
                    }
                }
                if (reject)
                {
                    context.RejectIdentity();
                    context.OwinContext.Authentication.SignOut(context.Options.AuthenticationType);
                }
            };
        }
    }

    /// <summary>Tokens holding their creation time, user id, purpose and security stamp, protected by an IDataProtector; valid for TokenLifespan.</summary>
    public class DataProtectorTokenProvider<TUser, TKey> : IUserTokenProvider<TUser, TKey> where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        public DataProtectorTokenProvider(IDataProtector protector) { Protector = protector; TokenLifespan = TimeSpan.FromDays(1); }

        public IDataProtector Protector { get; }
        public TimeSpan TokenLifespan { get; set; }

        public Task<string> GenerateAsync(string purpose, UserManager<TUser, TKey> manager, TUser user)
        {
            string stamp = manager.SupportsUserSecurityStamp ? manager.GetSecurityStamp(user.Id) : "";
            string text = string.Join("\n", DateTimeOffset.UtcNow.UtcTicks, Convert.ToString(user.Id, System.Globalization.CultureInfo.InvariantCulture), purpose ?? "", stamp ?? "");
            return Task.FromResult(Convert.ToBase64String(Protector.Protect(System.Text.Encoding.UTF8.GetBytes(text))));
        }

        public Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser, TKey> manager, TUser user)
        {
            return Task.FromResult(Validate(purpose, token, manager, user));
        }

        private bool Validate(string purpose, string token, UserManager<TUser, TKey> manager, TUser user)
        {
            try
            {
                string[] parts = System.Text.Encoding.UTF8.GetString(Protector.Unprotect(Convert.FromBase64String(token))).Split('\n');
                if (parts.Length != 4) return false;
                if (new DateTimeOffset(long.Parse(parts[0]), TimeSpan.Zero) + TokenLifespan < DateTimeOffset.UtcNow) return false;
                if (parts[1] != Convert.ToString(user.Id, System.Globalization.CultureInfo.InvariantCulture) || parts[2] != (purpose ?? "")) return false;
                string stamp = manager.SupportsUserSecurityStamp ? manager.GetSecurityStamp(user.Id) : "";
                return parts[3] == (stamp ?? "");
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                return false;
            }
        }

        public Task<bool> IsValidProviderForUserAsync(UserManager<TUser, TKey> manager, TUser user) { return Task.FromResult(true); }
    }

    public class DataProtectorTokenProvider<TUser> : DataProtectorTokenProvider<TUser, string> where TUser : class, IUser<string>
    {
        public DataProtectorTokenProvider(IDataProtector protector) : base(protector) { }
    }
}

namespace Owin
{
    public static class AppBuilderExtensions
    {
        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<T> createCallback) where T : class, IDisposable
        {
            return app.CreatePerOwinContext<T>((options, context) => createCallback());
        }

        public static IAppBuilder CreatePerOwinContext<T>(this IAppBuilder app, Func<IdentityFactoryOptions<T>, IOwinContext, T> createCallback) where T : class, IDisposable
        {
            var options = new IdentityFactoryOptions<T> { DataProtectionProvider = app.GetDataProtectionProvider(), Create = createCallback };
            return app.Use(typeof(IdentityFactoryMiddleware<T>), options);
        }

        /// <summary>
        /// Unlike the library, this does not also call SetDefaultSignInAsAuthenticationType to make
        /// externalAuthenticationType the app's default sign-in-as type.
        /// </summary>
        public static void UseExternalSignInCookie(this IAppBuilder app, string externalAuthenticationType)
        {
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = externalAuthenticationType,
                AuthenticationMode = AuthenticationMode.Passive,
                CookieName = CookieAuthenticationDefaults.CookiePrefix + externalAuthenticationType,
                ExpireTimeSpan = TimeSpan.FromMinutes(5),
            });
        }

        public static void UseTwoFactorSignInCookie(this IAppBuilder app, string authenticationType, TimeSpan expires)
        {
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = authenticationType,
                AuthenticationMode = AuthenticationMode.Passive,
                CookieName = CookieAuthenticationDefaults.CookiePrefix + authenticationType,
                ExpireTimeSpan = expires,
            });
        }

        public static void UseTwoFactorRememberBrowserCookie(this IAppBuilder app, string authenticationType)
        {
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = authenticationType,
                AuthenticationMode = AuthenticationMode.Passive,
                CookieName = CookieAuthenticationDefaults.CookiePrefix + authenticationType,
            });
        }
    }
}
