using System;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security.OAuth;
using DraroTra.Models;
using Microsoft.Owin;

namespace DraroTra
{
  /// <summary>
  /// Bearer provider that accepts a token only when its issuer and subject match an external login
  /// already stored for an ASP.NET Identity user.
  /// </summary>
  public class AuthenticateAsAspnetIdentityUserProvider : IOAuthBearerAuthenticationProvider
  {
    /// <summary>
    /// Leaves the default challenge response unchanged.
    /// </summary>
    Task IOAuthBearerAuthenticationProvider.ApplyChallenge(OAuthChallengeContext context)
    {
      return Task.FromResult(0);
    }
    /// <summary>
    /// Leaves token lookup to the default, which reads the Authorization header.
    /// </summary>
    Task IOAuthBearerAuthenticationProvider.RequestToken(OAuthRequestTokenContext context)
    {
      return Task.FromResult(0);
    }
    Task IOAuthBearerAuthenticationProvider.ValidateIdentity(OAuthValidateIdentityContext context)
    {
      // Check that the claims from the OpenID Connect '/token' request match credentials already in the database.

      string username = context.Ticket.Identity.Claims.Where(a => a.Type == System.Security.Claims.ClaimTypes.NameIdentifier).Select(a => a.Value).FirstOrDefault();
      // Either claim may be absent, and then FirstOrDefault yields null, so the lookup below finds
      // no user.
      string iss = context.Ticket.Identity.Claims.Where(a => a.Type == "iss").Select(a => a.Value).FirstOrDefault();

      var userManager = context.OwinContext.GetUserManager<ApplicationUserManager>();

      //This method, which takes an LoginProvider and an ProviderKey, is very interesting because it lets
      //us create a relationship between users from different apps. A single user can log in with his
      //Active Directory credentials and be matched to ASPNET Identity.
      //E.g. - I can log in on the client and then when I make my service calls my service knows
      //that my Active Directory/OpenID credentials form, and it can map those to my credentials in
      //it's own database

      ApplicationUser user = userManager.Find(new Microsoft.AspNet.Identity.UserLoginInfo(iss, username));
      // A valid token with no stored login stays unvalidated, so the request goes on as anonymous.
      if (user != null)
      {
        // The ticket is replaced with the local user's identity, so local roles and claims apply
        // rather than the token's claims.
        context.Validated(user.GenerateUserIdentity(userManager));
      }
      return Task.FromResult(0);
    }
  }
}
