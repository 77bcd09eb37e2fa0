// Stand-in for Microsoft.Owin.Security.OpenIdConnect, .Notifications, .OAuth and .Jwt: OIDC identity providers are sign-in services, so these are plain stand-ins (options and contexts; the provider is listed but never reached).
using System;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Microsoft.Owin.Security.Notifications
{
    public class BaseNotification<TOptions>
    {
        protected BaseNotification(IOwinContext context, TOptions options) { OwinContext = context; Options = options; }
        public IOwinContext OwinContext { get; }
        public TOptions Options { get; }
        public IOwinRequest Request => OwinContext.Request;
        public IOwinResponse Response => OwinContext.Response;
    }

    public class AuthenticationFailedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public AuthenticationFailedNotification(IOwinContext context, TOptions options) : base(context, options) { }
        public Exception Exception { get; set; }
        public TMessage ProtocolMessage { get; set; }
    }

    public class RedirectToIdentityProviderNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public RedirectToIdentityProviderNotification(IOwinContext context, TOptions options) : base(context, options) { }
        public TMessage ProtocolMessage { get; set; }
    }

    public class SecurityTokenValidatedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public SecurityTokenValidatedNotification(IOwinContext context, TOptions options) : base(context, options) { }
        public AuthenticationTicket AuthenticationTicket { get; set; }
        public TMessage ProtocolMessage { get; set; }
    }

    public class AuthorizationCodeReceivedNotification : BaseNotification<OpenIdConnectAuthenticationOptions>
    {
        public AuthorizationCodeReceivedNotification(IOwinContext context, OpenIdConnectAuthenticationOptions options) : base(context, options) { }
        public string Code { get; set; }
        public OpenIdConnectMessage ProtocolMessage { get; set; }
        /// <summary>
        /// Both overloads do nothing here; in Katana they mark the code as redeemed by the
        /// application, and the second also hands the token endpoint response back to the
        /// middleware.
        /// </summary>
        public void HandleCodeRedemption() { }
        public void HandleCodeRedemption(OpenIdConnectMessage tokenEndpointResponse) { }
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> AuthenticationFailed { get; set; }
        public Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; }
        public Func<SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> SecurityTokenValidated { get; set; }
        public Func<AuthorizationCodeReceivedNotification, Task> AuthorizationCodeReceived { get; set; }
    }

    public class OpenIdConnectAuthenticationOptions : AuthenticationOptions
    {
        public OpenIdConnectAuthenticationOptions() : base("OpenIdConnect")
        {
            AuthenticationMode = AuthenticationMode.Active;
            Caption = "OpenIdConnect";
            Scope = "openid profile";
            ResponseType = "code id_token";
            RedeemCode = false;
            Backchannel = new HttpClient();
            Notifications = new OpenIdConnectAuthenticationNotifications();
        }

        public string Caption { get => Description.Caption; set => Description.Caption = value; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string MetadataAddress { get; set; }
        public IConfigurationManager<OpenIdConnectConfiguration> ConfigurationManager { get; set; }
        public string RedirectUri { get; set; }
        public string PostLogoutRedirectUri { get; set; }
        public string Scope { get; set; }
        public string Resource { get; set; }
        public string ResponseType { get; set; }
        public bool SaveTokens { get; set; }
        public bool UsePkce { get; set; }
        public bool RedeemCode { get; set; }
        public HttpClient Backchannel { get; set; }
        public ISecureDataFormat<AuthenticationProperties> StateDataFormat { get; set; }
        public OpenIdConnectAuthenticationNotifications Notifications { get; set; }
    }

    /// <summary>Lists the provider among the request's authentication types; the identity provider itself is a sign-in service and is not reached.</summary>
    public class OpenIdConnectAuthenticationMiddleware : OwinMiddleware
    {
        private readonly OpenIdConnectAuthenticationOptions _options;

        public OpenIdConnectAuthenticationMiddleware(OwinMiddleware next, OpenIdConnectAuthenticationOptions options) : base(next) { _options = options; }

        public override async Task Invoke(IOwinContext context)
        {
            await new Handler(context, _options).Register();
            await Next.Invoke(context);
        }

        private sealed class Handler : AuthenticationHandler
        {
            /// <summary>
            /// With no overrides, this handler answers challenges and sign-in callbacks with no
            /// redirect to the provider and no token handling, which Katana's handler performs.
            /// </summary>
            public Handler(IOwinContext context, AuthenticationOptions options) : base(context, options) { }
        }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthChallengeContext : Microsoft.Owin.Security.Cookies.BaseContext<OAuthBearerAuthenticationOptions>
    {
        /// <summary>
        /// Options is always null in these OAuth contexts, and they carry no token, unlike
        /// Katana's, which carry the middleware's options and the bearer token.
        /// </summary>
        public OAuthChallengeContext(IOwinContext context) : base(context, null) { }
    }

    public class OAuthRequestTokenContext : Microsoft.Owin.Security.Cookies.BaseContext<OAuthBearerAuthenticationOptions>
    {
        public OAuthRequestTokenContext(IOwinContext context) : base(context, null) { }
    }

    public class OAuthValidateIdentityContext : Microsoft.Owin.Security.Cookies.BaseContext<OAuthBearerAuthenticationOptions>
    {
        public OAuthValidateIdentityContext(IOwinContext context, OAuthBearerAuthenticationOptions options, AuthenticationTicket ticket) : base(context, options) { Ticket = ticket; }
        public AuthenticationTicket Ticket { get; private set; }
        public bool Validated(ClaimsIdentity identity)
        {
            Ticket = new AuthenticationTicket(identity, Ticket?.Properties ?? new AuthenticationProperties());
            return true;
        }
    }

    public interface IOAuthBearerAuthenticationProvider
    {
        Task RequestToken(OAuthRequestTokenContext context);
        Task ValidateIdentity(OAuthValidateIdentityContext context);
        Task ApplyChallenge(OAuthChallengeContext context);
    }

    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions() : base("Bearer") { }
    }
}

namespace Microsoft.Owin.Security.Jwt
{
    public interface IIssuerSecurityKeyProvider { }
}

namespace Owin
{
    public static class OpenIdConnectAuthenticationExtensions
    {
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions openIdConnectOptions)
        {
            if (openIdConnectOptions.StateDataFormat == null)
            {
                openIdConnectOptions.StateDataFormat = new PropertiesDataFormat(app.CreateDataProtector(typeof(OpenIdConnectAuthenticationMiddleware).FullName, openIdConnectOptions.AuthenticationType, "v1"));
            }
            return app.Use(typeof(OpenIdConnectAuthenticationMiddleware), openIdConnectOptions);
        }
    }
}
