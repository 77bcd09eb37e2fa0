// Stand-in for Microsoft.Owin.Security: the authentication manager (sign-in, sign-out, challenge), tickets, their protected format, data protection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Hosting;
using System.Web.Security;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security
{
    public enum AuthenticationMode { Active, Passive }

    public class AuthenticationProperties
    {
        public AuthenticationProperties() : this(null) { }
        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; }

        public string RedirectUri { get => Read(".redirect"); set => Write(".redirect", value); }
        public bool IsPersistent { get => Dictionary.ContainsKey(".persistent"); set { if (value) Dictionary[".persistent"] = ""; else Dictionary.Remove(".persistent"); } }
        public DateTimeOffset? IssuedUtc { get => ReadDate(".issued"); set => Write(".issued", value?.ToString("r")); }
        public DateTimeOffset? ExpiresUtc { get => ReadDate(".expires"); set => Write(".expires", value?.ToString("r")); }

        private string Read(string key) { return Dictionary.TryGetValue(key, out string v) ? v : null; }
        private void Write(string key, string value) { if (value == null) Dictionary.Remove(key); else Dictionary[key] = value; }
        private DateTimeOffset? ReadDate(string key)
        {
            return DateTimeOffset.TryParseExact(Read(key), "r", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset d) ? d : (DateTimeOffset?)null;
        }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity; Properties = properties ?? new AuthenticationProperties();
        }
        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationDescription
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.Ordinal);
        public string AuthenticationType { get => Properties.TryGetValue("AuthenticationType", out object v) ? v as string : null; set => Properties["AuthenticationType"] = value; }
        public string Caption { get => Properties.TryGetValue("Caption", out object v) ? v as string : null; set => Properties["Caption"] = value; }
    }

    public class AuthenticateResult
    {
        public AuthenticateResult(System.Security.Principal.IIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity as ClaimsIdentity ?? (identity == null ? null : new ClaimsIdentity(identity));
            Properties = properties;
        }
        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsPrincipal principal) { Principal = principal; }
        public ClaimsPrincipal Principal { get; }
        public ClaimsIdentity Identity => Principal.Identities.FirstOrDefault();
    }

    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(AuthenticationProperties properties) { Properties = properties; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseRevoke
    {
        public AuthenticationResponseRevoke(AuthenticationProperties properties) { Properties = properties; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationOptions
    {
        public AuthenticationOptions(string authenticationType)
        {
            Description = new AuthenticationDescription();
            AuthenticationType = authenticationType;
            AuthenticationMode = AuthenticationMode.Active;
        }
        public string AuthenticationType { get => Description.AuthenticationType; set => Description.AuthenticationType = value; }
        public AuthenticationMode AuthenticationMode { get; set; }
        public AuthenticationDescription Description { get; set; }
    }

    /// <summary>One authentication middleware's work for one request; the manager reaches it by authentication type.</summary>
    public abstract class AuthenticationHandler
    {
        protected AuthenticationHandler(IOwinContext context, AuthenticationOptions options)
        {
            Context = context; BaseOptions = options;
        }
        public IOwinContext Context { get; }
        public AuthenticationOptions BaseOptions { get; }
        public virtual Task<AuthenticationTicket> AuthenticateAsync() { return Task.FromResult<AuthenticationTicket>(null); }
        public virtual void SignIn(ClaimsIdentity identity, AuthenticationProperties properties) { }
        public virtual void SignOut(AuthenticationProperties properties) { }
        public virtual void Challenge(AuthenticationProperties properties) { }

        internal const string HandlersKey = "security.Handlers";

        /// <summary>Registers this handler for the request and, in active mode, puts its identity on the request's user.</summary>
        public async Task Register()
        {
            var handlers = Context.Get<List<AuthenticationHandler>>(HandlersKey);
            if (handlers == null) Context.Set(HandlersKey, handlers = new List<AuthenticationHandler>());
            handlers.Add(this);
            if (BaseOptions.AuthenticationMode == AuthenticationMode.Active)
            {
                AuthenticationTicket ticket = await AuthenticateAsync();
                if (ticket?.Identity != null)
                {
                    AddUserIdentity(Context, ticket.Identity);
                }
            }
        }

        internal static void AddUserIdentity(IOwinContext context, ClaimsIdentity identity)
        {
            var principal = new ClaimsPrincipal(identity);
            if (context.Request.User is ClaimsPrincipal existing)
            {
                foreach (var other in existing.Identities.Where(i => i.IsAuthenticated && i.AuthenticationType != identity.AuthenticationType)) principal.AddIdentity(other);
            }
            context.Request.User = principal;
        }
    }

    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
        AuthenticationResponseGrant AuthenticationResponseGrant { get; set; }
        AuthenticationResponseRevoke AuthenticationResponseRevoke { get; set; }
        IEnumerable<AuthenticationDescription> GetAuthenticationTypes();
        IEnumerable<AuthenticationDescription> GetAuthenticationTypes(Func<AuthenticationDescription, bool> predicate);
        Task<AuthenticateResult> AuthenticateAsync(string authenticationType);
        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignIn(params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
    }

    /// <summary>Hands sign-in, sign-out, challenge and authenticate on to the handlers the middleware registered for this request.</summary>
    public class AuthenticationManager : IAuthenticationManager
    {
        private readonly IOwinContext _context;
        public AuthenticationManager(IOwinContext context) { _context = context; }

        private IEnumerable<AuthenticationHandler> Handlers => _context.Get<List<AuthenticationHandler>>(AuthenticationHandler.HandlersKey) ?? Enumerable.Empty<AuthenticationHandler>();
        private IEnumerable<AuthenticationHandler> HandlersOf(IEnumerable<string> types) { return Handlers.Where(h => types.Contains(h.BaseOptions.AuthenticationType, StringComparer.Ordinal)); }

        public ClaimsPrincipal User
        {
            get => _context.Request.User as ClaimsPrincipal ?? (_context.Request.User == null ? null : new ClaimsPrincipal(_context.Request.User));
            set => _context.Request.User = value;
        }

        public AuthenticationResponseGrant AuthenticationResponseGrant { get => _context.Get<AuthenticationResponseGrant>("security.SignIn"); set => _context.Set("security.SignIn", value); }
        public AuthenticationResponseChallenge AuthenticationResponseChallenge { get => _context.Get<AuthenticationResponseChallenge>("security.Challenge"); set => _context.Set("security.Challenge", value); }
        public AuthenticationResponseRevoke AuthenticationResponseRevoke { get => _context.Get<AuthenticationResponseRevoke>("security.SignOut"); set => _context.Set("security.SignOut", value); }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes() { return GetAuthenticationTypes(d => true); }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes(Func<AuthenticationDescription, bool> predicate)
        {
            return Handlers.Select(h => h.BaseOptions.Description).Where(predicate).ToList();
        }

        public async Task<AuthenticateResult> AuthenticateAsync(string authenticationType)
        {
            return (await AuthenticateAsync(new[] { authenticationType })).FirstOrDefault();
        }

        public async Task<IEnumerable<AuthenticateResult>> AuthenticateAsync(string[] authenticationTypes)
        {
            var results = new List<AuthenticateResult>();
            foreach (var handler in HandlersOf(authenticationTypes))
            {
                AuthenticationTicket ticket = await handler.AuthenticateAsync();
                if (ticket?.Identity != null) results.Add(new AuthenticateResult(ticket.Identity, ticket.Properties));
            }
            return results;
        }

        /// <summary>
        /// The matching handlers are called here at once. Katana only records the challenge, and
        /// its handlers act on it when the response is sent; SignIn and SignOut below differ from
        /// Katana in the same way.
        /// </summary>
        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            _context.Response.StatusCode = 401;
            AuthenticationResponseChallenge = new AuthenticationResponseChallenge(properties ?? new AuthenticationProperties());
            foreach (var handler in HandlersOf(authenticationTypes)) handler.Challenge(AuthenticationResponseChallenge.Properties);
        }


        /// <summary>
        /// Each handler whose type equals an identity's AuthenticationType is called right away,
        /// once for each such identity. Katana's handlers instead look up the recorded grant when
        /// they apply their response.
        /// </summary>
        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            properties = properties ?? new AuthenticationProperties();
            AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(identities));
            foreach (var identity in identities)
            {
                foreach (var handler in HandlersOf(new[] { identity.AuthenticationType })) handler.SignIn(identity, properties);
            }
        }

        public void SignIn(params ClaimsIdentity[] identities) { SignIn(new AuthenticationProperties(), identities); }

        public void SignOut(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            AuthenticationResponseRevoke = new AuthenticationResponseRevoke(properties ?? new AuthenticationProperties());
            foreach (var handler in HandlersOf(authenticationTypes)) handler.SignOut(AuthenticationResponseRevoke.Properties);
        }

        public void SignOut(params string[] authenticationTypes) { SignOut(new AuthenticationProperties(), authenticationTypes); }
    }

    public static class AuthenticationManagerExtensions
    {
        public static IEnumerable<AuthenticationDescription> GetExternalAuthenticationTypes(this IAuthenticationManager manager)
        {
            return manager.GetAuthenticationTypes(d => d.Properties != null && d.Properties.ContainsKey("Caption"));
        }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }

    /// <summary>Writes a ticket (identity, claims, properties) to bytes, protects them, and encodes them base64url.</summary>
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private readonly IDataProtector _protector;
        public TicketDataFormat(IDataProtector protector) { _protector = protector; }

        /// <summary>
        /// This byte layout is the stub's own: a leading 1, then the identity's three strings, then
        /// each claim's type, value, value type and issuer, then the properties. Katana's
        /// TicketSerializer writes another version number and more claim data, and it gzips the
        /// result, so tickets made by one cannot be read by the other.
        /// </summary>
        public string Protect(AuthenticationTicket data)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(1);
                var id = data.Identity;
                w.Write(id.AuthenticationType ?? ""); w.Write(id.NameClaimType); w.Write(id.RoleClaimType);
                var claims = id.Claims.ToList();
                w.Write(claims.Count);
                foreach (var c in claims) { w.Write(c.Type); w.Write(c.Value); w.Write(c.ValueType); w.Write(c.Issuer); }
                w.Write(data.Properties.Dictionary.Count);
                foreach (var kv in data.Properties.Dictionary) { w.Write(kv.Key); w.Write(kv.Value ?? ""); }
                w.Flush();
                return TextEncodings.Base64UrlEncode(_protector.Protect(ms.ToArray()));
            }
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            // Only the four caught exception types give null; any other exception propagates.
            // Katana's secure data format returns null on any exception.
            try
            {
                byte[] bytes = _protector.Unprotect(TextEncodings.Base64UrlDecode(protectedText));
                if (bytes == null) return null;
                using (var r = new BinaryReader(new MemoryStream(bytes)))
                {
                    if (r.ReadInt32() != 1) return null;
                    var id = new ClaimsIdentity(r.ReadString(), r.ReadString(), r.ReadString());
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++) id.AddClaim(new Claim(r.ReadString(), r.ReadString(), r.ReadString(), r.ReadString()));
                    var props = new AuthenticationProperties();
                    n = r.ReadInt32();
                    for (int i = 0; i < n; i++) props.Dictionary[r.ReadString()] = r.ReadString();
                    return new AuthenticationTicket(id, props);
                }
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException || e is IOException || e is ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>Properties written as key/value pairs, protected and base64url-encoded (the OIDC state format).</summary>
    public class PropertiesDataFormat : ISecureDataFormat<AuthenticationProperties>
    {
        private readonly TicketDataFormat _inner;
        public PropertiesDataFormat(IDataProtector protector) { _inner = new TicketDataFormat(protector); }
        /// <summary>
        /// The properties travel inside a ticket with an empty identity. Katana's
        /// PropertiesDataFormat writes the properties alone, so state protected by one cannot be
        /// read by the other.
        /// </summary>
        public string Protect(AuthenticationProperties data) { return _inner.Protect(new AuthenticationTicket(new ClaimsIdentity(), data)); }
        public AuthenticationProperties Unprotect(string protectedText) { return _inner.Unprotect(protectedText)?.Properties; }
    }

    public static class TextEncodings
    {
        public static string Base64UrlEncode(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        public static byte[] Base64UrlDecode(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }
}

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);
        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    /// <summary>Protects with System.Web's MachineKey when hosted by ASP.NET, else with AES and HMAC-SHA256 under a key made for this process.</summary>
    public class MachineKeyDataProtectionProvider : IDataProtectionProvider
    {
        public IDataProtector Create(params string[] purposes) { return new Protector(purposes); }

        private sealed class Protector : IDataProtector
        {
            /// <summary>
            /// The key is random for each process. Outside ASP.NET hosting, data protected before a
            /// restart or by another process therefore fails the MAC check, and Unprotect throws.
            /// Katana's CreateDataProtector falls back to DPAPI instead.
            /// </summary>
            private static readonly byte[] ProcessKey = NewKey();
            private readonly string[] _purposes;
            private readonly byte[] _encKey, _macKey;

            public Protector(string[] purposes)
            {
                _purposes = purposes;
                using (var h = new HMACSHA256(ProcessKey))
                {
                    byte[] p = System.Text.Encoding.UTF8.GetBytes(string.Join("\0", purposes));
                    _encKey = h.ComputeHash(p.Concat(new byte[] { 1 }).ToArray());
                    _macKey = h.ComputeHash(p.Concat(new byte[] { 2 }).ToArray());
                }
            }

            private static byte[] NewKey()
            {
                var key = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
                return key;
            }

            public byte[] Protect(byte[] userData)
            {
                if (HostingEnvironment.IsHosted) return MachineKey.Protect(userData, _purposes);
                using (var aes = Aes.Create())
                {
                    aes.Key = _encKey; aes.GenerateIV();
                    byte[] cipher;
                    using (var enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(userData, 0, userData.Length);
                    byte[] body = aes.IV.Concat(cipher).ToArray();
                    using (var mac = new HMACSHA256(_macKey)) return body.Concat(mac.ComputeHash(body)).ToArray();
                }
            }

            public byte[] Unprotect(byte[] protectedData)
            {
                if (HostingEnvironment.IsHosted) return MachineKey.Unprotect(protectedData, _purposes);
                if (protectedData.Length < 16 + 32) throw new CryptographicException("Protected data too short.");
                byte[] body = protectedData.Take(protectedData.Length - 32).ToArray();
                byte[] tag = protectedData.Skip(protectedData.Length - 32).ToArray();
                using (var mac = new HMACSHA256(_macKey))
                {
                    byte[] expected = mac.ComputeHash(body);
                    int diff = 0;
                    for (int i = 0; i < 32; i++) diff |= expected[i] ^ tag[i];
                    if (diff != 0) throw new CryptographicException("Protected data was changed.");
                }
                using (var aes = Aes.Create())
                {
                    aes.Key = _encKey; aes.IV = body.Take(16).ToArray();
                    using (var dec = aes.CreateDecryptor()) return dec.TransformFinalBlock(body, 16, body.Length - 16);
                }
            }
        }
    }
}

namespace Owin
{
    public static class AppBuilderDataProtectionExtensions
    {
        private const string Key = "security.DataProtectionProvider";

        /// <summary>
        /// Katana returns null when no provider has been set. This stub creates, stores and returns
        /// a MachineKeyDataProtectionProvider, and it replaces any stored value that is not an
        /// IDataProtectionProvider.
        /// </summary>
        public static IDataProtectionProvider GetDataProtectionProvider(this IAppBuilder app)
        {
            if (!app.Properties.TryGetValue(Key, out object p) || !(p is IDataProtectionProvider))
            {
                app.Properties[Key] = p = new MachineKeyDataProtectionProvider();
            }
            return (IDataProtectionProvider)p;
        }

        public static IDataProtector CreateDataProtector(this IAppBuilder app, params string[] purposes)
        {
            return app.GetDataProtectionProvider().Create(purposes);
        }
    }
}
