// Stand-in for Microsoft.Owin's request context (IOwinContext, request, response, cookies, headers), over an environment dictionary or System.Web's HttpContext.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next) { Next = next; }
        protected OwinMiddleware Next { get; set; }
        public abstract Task Invoke(IOwinContext context);
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
        IDictionary<string, object> Environment { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public class OwinContext : IOwinContext
    {
        /// <summary>Key under which the System.Web host keeps the HttpContextBase in the environment.</summary>
        public const string HttpContextKey = "System.Web.HttpContextBase";

        public OwinContext() : this(new Dictionary<string, object>(StringComparer.Ordinal)) { }

        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
            Authentication = new AuthenticationManager(this);
        }

        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }
        public IDictionary<string, object> Environment { get; }

        public T Get<T>(string key)
        {
            // A value of another type gives default(T) here; Katana's OwinContext.Get casts the
            // value and throws InvalidCastException instead.
            return Environment.TryGetValue(key, out object value) && value is T t ? t : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }

    public interface IHeaderDictionary : IDictionary<string, string[]>
    {
        string Get(string key);
        void Set(string key, string value);
        void Append(string key, string value);
    }

    public class HeaderDictionary : Dictionary<string, string[]>, IHeaderDictionary
    {
        public HeaderDictionary() : base(StringComparer.OrdinalIgnoreCase) { }
        public string Get(string key) { return TryGetValue(key, out string[] v) && v != null ? string.Join(",", v) : null; }
        public void Set(string key, string value) { this[key] = new[] { value }; }
        public void Append(string key, string value) { this[key] = TryGetValue(key, out string[] v) && v != null ? v.Concat(new[] { value }).ToArray() : new[] { value }; }
    }

    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>> { }

    public interface IFormCollection : IReadableStringCollection { }

    public class ReadableStringCollection : IFormCollection
    {
        private readonly IDictionary<string, string[]> _store;
        public ReadableStringCollection(IDictionary<string, string[]> store) { _store = store; }
        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() { return _store.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal static ReadableStringCollection Parse(string text)
        {
            var store = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (text ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = HttpUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                string value = eq < 0 ? "" : HttpUtility.UrlDecode(pair.Substring(eq + 1));
                store[key] = store.TryGetValue(key, out string[] old) ? old.Concat(new[] { value }).ToArray() : new[] { value };
            }
            return new ReadableStringCollection(store);
        }
    }

    public struct PathString
    {
        public PathString(string value) { Value = value; }
        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);
    }

    public struct HostString
    {
        public HostString(string value) { Value = value; }
        public string Value { get; }
    }

    /// <summary>
    /// Only Lax is defined in this stub; Katana's SameSiteMode also has None and Strict.
    /// </summary>
    public enum SameSiteMode { Lax }

    public class CookieOptions
    {
        public string Path { get; set; } = "/";
        public DateTime? Expires { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public SameSiteMode? SameSite { get; set; }
    }

    public class RequestCookieCollection
    {
        private readonly IDictionary<string, string> _store;
        public RequestCookieCollection(IDictionary<string, string> store) { _store = store; }
        public string this[string key] => _store.TryGetValue(key, out string v) ? v : null;
    }

    /// <summary>Writes Set-Cookie headers on the response.</summary>
    public class ResponseCookieCollection
    {
        private readonly IOwinResponse _response;
        public ResponseCookieCollection(IOwinResponse response) { _response = response; }

        public void Append(string key, string value, CookieOptions options)
        {
            // Under System.Web the cookie goes in Response.Cookies, which a later Response.Redirect keeps (it clears
            // the headers; Katana writes its cookies when the headers are sent). Mono's HttpCookie has no SameSite.
            if (_response.Environment.TryGetValue(OwinContext.HttpContextKey, out object h) && h is HttpContextBase http)
            {
                var cookie = new HttpCookie(Uri.EscapeDataString(key), Uri.EscapeDataString(value ?? "")) { Path = options.Path, Secure = options.Secure, HttpOnly = options.HttpOnly };
                if (options.Expires.HasValue) cookie.Expires = options.Expires.Value;
                http.Response.Cookies.Add(cookie);
                return;
            }
            var sb = new StringBuilder(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? ""));
            if (!string.IsNullOrEmpty(options.Path)) sb.Append("; path=" + options.Path);
            if (options.Expires.HasValue) sb.Append("; expires=" + options.Expires.Value.ToUniversalTime().ToString("ddd, dd-MMM-yyyy HH:mm:ss \\G\\M\\T", System.Globalization.CultureInfo.InvariantCulture));
            if (options.Secure) sb.Append("; secure");
            if (options.HttpOnly) sb.Append("; HttpOnly");
            if (options.SameSite.HasValue) sb.Append("; SameSite=" + options.SameSite.Value);
            _response.Headers.Append("Set-Cookie", sb.ToString());
        }

        public void Delete(string key, CookieOptions options)
        {
            Append(key, "", new CookieOptions { Path = options.Path, Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc), Secure = options.Secure, HttpOnly = options.HttpOnly, SameSite = options.SameSite });
        }
    }

    public interface IOwinRequest
    {
        string Method { get; set; }
        string Scheme { get; set; }
        bool IsSecure { get; }
        HostString Host { get; set; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        string QueryString { get; set; }
        Uri Uri { get; }
        int? LocalPort { get; set; }
        IHeaderDictionary Headers { get; }
        RequestCookieCollection Cookies { get; }
        IPrincipal User { get; set; }
        Task<IFormCollection> ReadFormAsync();
    }

    public interface IOwinResponse
    {
        IDictionary<string, object> Environment { get; }
        int StatusCode { get; set; }
        IHeaderDictionary Headers { get; }
        ResponseCookieCollection Cookies { get; }
        void Redirect(string location);
    }

    /// <summary>The request, read from the OWIN environment; the System.Web host fills the environment from HttpContext.</summary>
    public class OwinRequest : IOwinRequest
    {
        public OwinRequest(IDictionary<string, object> environment) { Environment = environment; }

        public IDictionary<string, object> Environment { get; }
        private HttpContextBase Http => Get<HttpContextBase>(OwinContext.HttpContextKey);

        public T Get<T>(string key) { return Environment.TryGetValue(key, out object v) && v is T t ? t : default(T); }
        public IOwinRequest Set<T>(string key, T value) { Environment[key] = value; return this; }

        public string Method { get => Get<string>("owin.RequestMethod"); set => Set("owin.RequestMethod", value); }
        /// <summary>
        /// This gives "http" when the environment holds no scheme, whereas Katana's OwinRequest
        /// returns null then; IsSecure below depends on this fallback.
        /// </summary>
        public string Scheme { get => Get<string>("owin.RequestScheme") ?? "http"; set => Set("owin.RequestScheme", value); }
        public bool IsSecure => string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase);
        public HostString Host { get => new HostString(Headers.Get("Host") ?? "localhost"); set => Headers.Set("Host", value.Value); }
        public PathString PathBase { get => new PathString(Get<string>("owin.RequestPathBase") ?? ""); set => Set("owin.RequestPathBase", value.Value); }
        public PathString Path { get => new PathString(Get<string>("owin.RequestPath") ?? "/"); set => Set("owin.RequestPath", value.Value); }
        public string QueryString { get => Get<string>("owin.RequestQueryString") ?? ""; set => Set("owin.RequestQueryString", value); }

        public int? LocalPort
        {
            get { string p = Get<string>("server.LocalPort"); return int.TryParse(p, out int i) ? i : (int?)null; }
            set { Set("server.LocalPort", value?.ToString()); }
        }

        public Uri Uri
        {
            get
            {
                string host = Host.Value;
                if (LocalPort.HasValue && host.IndexOf(':') < 0 && LocalPort != (IsSecure ? 443 : 80)) host += ":" + LocalPort;
                return new Uri(Scheme + "://" + host + PathBase.Value + Path.Value + (QueryString.Length > 0 ? "?" + QueryString : ""));
            }
        }

        public IHeaderDictionary Headers
        {
            get
            {
                var h = Get<IHeaderDictionary>("owin.RequestHeaders");
                if (h == null) { h = new HeaderDictionary(); Set("owin.RequestHeaders", h); }
                return h;
            }
        }

        public RequestCookieCollection Cookies
        {
            get
            {
                var store = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string part in (Headers.Get("Cookie") ?? "").Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = Uri.UnescapeDataString(part.Substring(0, eq).Trim());
                    if (!store.ContainsKey(key)) store[key] = Uri.UnescapeDataString(part.Substring(eq + 1).Trim());
                }
                return new RequestCookieCollection(store);
            }
        }

        public Stream Body { get => Get<Stream>("owin.RequestBody"); set => Set("owin.RequestBody", value); }

        public IPrincipal User
        {
            get { var http = Http; return http != null ? http.User : Get<IPrincipal>("server.User"); }
            set
            {
                Set("server.User", value);
                var http = Http;
                if (http != null)
                {
                    http.User = value;
                    System.Threading.Thread.CurrentPrincipal = value;
                }
            }
        }

        /// <summary>
        /// Under System.Web this stub copies HttpRequest.Form instead of reading the body. Katana
        /// always reads and parses the request body stream, and it caches the result under the same
        /// environment key.
        /// </summary>
        public async Task<IFormCollection> ReadFormAsync()
        {
            var form = Get<IFormCollection>("Microsoft.Owin.Form#collection");
            if (form == null)
            {
                var http = Http;
                if (http != null)
                {
                    var store = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                    foreach (string key in http.Request.Form.AllKeys.Where(k => k != null)) store[key] = http.Request.Form.GetValues(key);
                    form = new ReadableStringCollection(store);
                }
                else
                {
                    string text = Body == null ? "" : await new StreamReader(Body).ReadToEndAsync();
                    form = ReadableStringCollection.Parse(text);
                }
                Set("Microsoft.Owin.Form#collection", form);
            }
            return form;
        }
    }

    /// <summary>The response; under the System.Web host, headers, status and body go straight to HttpResponse.</summary>
    public class OwinResponse : IOwinResponse
    {
        public OwinResponse(IDictionary<string, object> environment) { Environment = environment; }

        public IDictionary<string, object> Environment { get; }
        private HttpContextBase Http => Environment.TryGetValue(OwinContext.HttpContextKey, out object v) ? v as HttpContextBase : null;
        private T Get<T>(string key) { return Environment.TryGetValue(key, out object v) && v is T t ? t : default(T); }

        public int StatusCode
        {
            get { var http = Http; return http != null ? http.Response.StatusCode : (Environment.TryGetValue("owin.ResponseStatusCode", out object v) ? (int)v : 200); }
            set { var http = Http; if (http != null) http.Response.StatusCode = value; else Environment["owin.ResponseStatusCode"] = value; }
        }

        public IHeaderDictionary Headers
        {
            get
            {
                var h = Get<IHeaderDictionary>("owin.ResponseHeaders");
                if (h == null)
                {
                    var http = Http;
                    h = http != null ? (IHeaderDictionary)new HttpResponseHeaders(http.Response) : new HeaderDictionary();
                    Environment["owin.ResponseHeaders"] = h;
                }
                return h;
            }
        }

        public ResponseCookieCollection Cookies => new ResponseCookieCollection(this);

        public void Redirect(string location)
        {
            StatusCode = 302;
            Headers.Set("Location", location);
        }

        /// <summary>Response headers written through to System.Web's HttpResponse.</summary>
        private sealed class HttpResponseHeaders : HeaderDictionary, IHeaderDictionary
        {
            private readonly HttpResponseBase _response;
            public HttpResponseHeaders(HttpResponseBase response) { _response = response; }

            /// <summary>
            /// Only Set and Append pass headers on to HttpResponse. The indexer, Add and Remove
            /// inherited from Dictionary change this copy alone, while Katana's System.Web host
            /// keeps response headers in HttpResponse itself.
            /// </summary>
            public new void Set(string key, string value)
            {
                base.Set(key, value);
                if (string.Equals(key, "Location", StringComparison.OrdinalIgnoreCase)) _response.RedirectLocation = value;
                else _response.AppendHeader(key, value);
            }

            public new void Append(string key, string value)
            {
                base.Append(key, value);
                _response.AppendHeader(key, value);
            }
        }
    }
}
