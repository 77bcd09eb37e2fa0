/*
 * Sets up the OWIN pipeline at application start: ASP.NET Identity cookie sign-in, zero or more
 * OpenID Connect login providers described by app settings, and SignalR. Configuration calls
 * ConfigureAuth. ConfigureAuth registers the per-request Identity objects and the application
 * cookie. It then calls AddOpenIdConnectAuthenticationProvidersFromWebConfig, but only when a
 * provider-availability key exists and the license check allows it. That method groups app
 * settings by provider id and checks each provider, including an HTTP GET of its discovery
 * endpoint, before passing the valid ones to AddOidcAuthProvider. AddOidcAuthProvider builds the
 * middleware options with their notification handlers and appends them to the shared
 * Global.OidcAuthOptions list, which is also used for unique display names and for startup
 * logging. At sign-in the handlers can keep a machine-key-protected id_token as a user claim for
 * the later logout hint, derive a CDSID claim, and sync mapped roles from a group claim.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.SignalR;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Web.Administration;
using Owin;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Teamcenter;
using DraroTra.Logic;
using DraroTra.Logic.Networking;
using DraroTra.Models;
using ConfigurationElement = Microsoft.Web.Administration.ConfigurationElement;
using ConfigurationSection = Microsoft.Web.Administration.ConfigurationSection;

namespace DraroTra
{
	/// <summary>
	/// By the OWIN startup convention the host calls Configuration(IAppBuilder), which runs
	/// ConfigureAuth and, from there, the provider helpers below.
	/// </summary>
	public class Startup
	{
		#region OwinConfig class
		/// <summary>
		/// A binding of the IIS web site
		/// </summary>
		public class IisBinding
		{
			/// <summary>
			/// Protocol comes straight from the binding; the other three fields are set only when
			/// bindingInformation splits into exactly three parts, otherwise they keep null, 0 and
			/// null.
			/// </summary>
			private string _protocol;
			private string _ipAddress;
			private int _port;
			private string _hostname;
			public string Protocol
			{
				get { return _protocol; }
			}
			public string IpAddress
			{
				get { return _ipAddress; }
			}
			public int Port
			{
				get { return _port; }
			}
			public string Hostname
			{
				get { return _hostname; }
			}
			/// <summary>
			/// Takes a binding element from the IIS sites section and reads its protocol and
			/// bindingInformation attributes by name.
			/// </summary>
			public IisBinding(ConfigurationElement binding)
			{
				string protocol = (string)binding["protocol"];
				string bindingInformation = (string)binding["bindingInformation"];
				string sslFlags = (string)binding["sslFlags"];
				_protocol = protocol;
				// bindingInformation has the form ip:port:hostname; for example "*:80:" splits
				// into "*", "80" and "", giving port 80 and an empty hostname. A value containing
				// extra colons gives more than three parts and leaves the fields at their
				// defaults.
				string[] split = bindingInformation.Split(new char[] { ':' });
				if (split.Length == 3)
				{
					_ipAddress = split[0];
					// Int32.Parse throws a FormatException if the port part is not numeric, so a
					// malformed binding fails the enumeration at this point.
					_port = Int32.Parse(split[1]);
					_hostname = split[2];
				}
			}
		}
		/// <summary>
		/// Get a collection of all the IIS bindings for the application.
		/// </summary>
		private static IEnumerable<IisBinding> GetIisBindings()
		{
			// This is an iterator, so none of this runs until the caller enumerates. Site names
			// are compared case-insensitively, and each matching site yields one IisBinding per
			// entry in its bindings collection.
			string siteName = HostingEnvironment.SiteName;
			// Reads the server-level sites section through Microsoft.Web.Administration rather
			// than the application's own web.config.
			ConfigurationSection sitesSection = WebConfigurationManager.GetSection(null, null, "system.applicationHost/sites");
			foreach (ConfigurationElement site in sitesSection.GetCollection())
			{
				if (String.Equals((string)site["name"], siteName, StringComparison.OrdinalIgnoreCase))
				{
					foreach (ConfigurationElement binding in site.GetCollection("bindings"))
					{
						yield return new IisBinding(binding);
					}
				}
			}
		}
		/// <summary>
		/// Determines whether a given IIS web site is serving an aliased web app
		/// </summary>
		private static bool IsWebAppAnAliasOfIisWebsite(ref string aliasPath)
		{
			// aliasPath is written only when an alias is detected; when the method returns false
			// the caller's variable is left exactly as it was passed in.
			bool isAlias = false;
			string siteName = HostingEnvironment.SiteName;

			var webconfigSites = (WebConfigurationManager.GetSection(null, null, "system.applicationHost/sites")).GetCollection();
			// The site is matched with a case-insensitive comparison against
			// HostingEnvironment.SiteName; when no site matches, the method returns false.
			var currentWebSite = webconfigSites.FirstOrDefault(a => String.Compare((string)a["name"], siteName, true) == 0);
			if (currentWebSite != null)
			{
				ConfigurationElement element = currentWebSite.GetChildElement("virtualDirectoryDefaults");
				string virtualPath = element.GetAttributeValue("path") as string;
				string physicalPath = element.GetAttributeValue("physicalPath") as string;
				// The site's virtualDirectoryDefaults path and physicalPath are compared
				// case-insensitively; when they differ, the virtual path is handed back as the
				// alias.
				if (String.Compare(virtualPath, physicalPath, true) != 0)
				{
					isAlias = true;
					aliasPath = virtualPath;
				}
			}
			return isAlias;
		}
		/// <summary>
		/// Determines the username of the identity that the given IIS AppPool runs as.
		/// </summary>
		public static string GetAppPoolIdentity(string appPoolName)
		{
			// Matches the pool name exactly and case-sensitively, then returns the ProcessModel
			// user name of the first match, or null when no pool has that name.
			return new ServerManager().ApplicationPools.Where(a => a.Name == appPoolName).Select(a => a.ProcessModel.UserName).FirstOrDefault();
		}
		/// <summary>
		/// Wraps discovery-document retrieval so that a failure is written to the usage log and
		/// null is returned instead of an exception. Because the methods use new rather than
		/// override, this catching happens only when the call is made through a reference typed as
		/// this class.
		/// </summary>
		private class ConfigurationManagerNoExceptions : Microsoft.IdentityModel.Protocols.ConfigurationManager<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration>
		{
			public ConfigurationManagerNoExceptions(string metadataAddress, Microsoft.IdentityModel.Protocols.IConfigurationRetriever<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration> configRetriever)
				: base(metadataAddress, configRetriever)
			{ }
			public new async Task<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration> GetConfigurationAsync()
			{
				try
				{
					// Delegates to this class's cancellable overload below, so both overloads
					// share one logging path.
					return await GetConfigurationAsync(CancellationToken.None);
				}
				catch (Exception e)
				{
					UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupAuth", "GetConfigurationAsyncFailed", false, 2, null, String.Format("[{0}]: {1}", e.GetType().Name, e.Message));
					// Any exception, including a network or parse failure, ends in a null
					// configuration, so a caller must check the result for null before using it.
					return await Task.FromResult<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration>(null);
				}
			}
			public new async Task<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration> GetConfigurationAsync(CancellationToken cancel)
			{
				try
				{
					return await base.GetConfigurationAsync(cancel);
				}
				catch (Exception e)
				{
					UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupAuth", "GetConfigurationAsyncFailed", false, 2, null, String.Format("[{0}]: {1}", e.GetType().Name, e.Message));
					return await Task.FromResult<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration>(null);
				}
			}
		}
		#endregion

		/// <summary>
		/// Runs in three stages: Identity and cookie setup, then the optional external providers,
		/// then a usage-log entry. The provider stage depends on the per-request user manager
		/// registered in the first stage, because its handlers fetch that manager from the OWIN
		/// context.
		/// </summary>
		public void ConfigureAuth(IAppBuilder app)
		{
			#region ASP.NET Identity - Database Authentication

			// Captured at the start so the final usage-log entry can report how long the whole
			// method took.
			DateTime startTime = DateTime.Now;

			// Configure the db context and user manager to use a single instance per request
			app.CreatePerOwinContext(ApplicationDbContext.Create);
			// These factories create one instance per request, which later handlers retrieve with
			// GetUserManager<ApplicationUserManager>().
			app.CreatePerOwinContext<ApplicationUserManager>(ApplicationUserManager.Create);
			app.CreatePerOwinContext<ApplicationSignInManager>(ApplicationSignInManager.Create);

			bool slidingExpiration = false;
			// If the setting is missing or not a boolean, TryParse leaves the value false, so the
			// cookie does not use sliding expiration.
			bool.TryParse(ConfigurationManager.AppSettings["CookiesAuthSlidingExpiration"], out slidingExpiration);

			TimeSpan span = TimeSpan.FromDays(7);
			// A failed TryParse overwrites span with zero, so it is reset here to the 7-day
			// default before clamping.
			if (!TimeSpan.TryParse(ConfigurationManager.AppSettings["CookiesAuthExpireTimeSpan"], out span))
			{
				span = TimeSpan.FromDays(7);
			}
			// Clamps the lifetime to between 15 minutes and 28 days. For example "00:05:00"
			// becomes 15 minutes, "30.00:00:00" becomes 28 days, and an unparsable value stays at
			// 7 days.
			if (span < TimeSpan.FromMinutes(15))
			{
				span = TimeSpan.FromMinutes(15);
			}
			else if (span > TimeSpan.FromDays(28))
			{
				span = TimeSpan.FromDays(28);
			}

			// Enable the application to use a cookie to store information for the signed in user and to use a cookie to temporarily store information about a user logging in with a third party login provider
			string rootPath = VirtualPathUtility.ToAbsolute("~");
			// LoginPath and LogoutPath are built from the app root with exactly one slash between
			// the parts: a root of "/" gives "/Account/Login", and a root of "/app" gives
			// "/app/Account/Login" and "/app/ARWebServer".
			app.UseCookieAuthentication(new CookieAuthenticationOptions()
			{
				AuthenticationType = DefaultAuthenticationTypes.ApplicationCookie,
				LoginPath = new PathString($"{rootPath}{(rootPath.EndsWith("/") ? "" : "/")}Account/Login"),
				LogoutPath = new PathString($"{rootPath}{(rootPath.EndsWith("/") ? "" : "/")}ARWebServer"),
				Provider = new CookieAuthenticationProvider
				{
					// Enables the application to validate the security stamp when the user logs in. This is a security feature which is used when you change a password or add an external login to your account.  
					OnValidateIdentity = SecurityStampValidator.OnValidateIdentity<ApplicationUserManager, ApplicationUser>(validateInterval: TimeSpan.FromMinutes(30), regenerateIdentity: (manager, user) => user.GenerateUserIdentityAsync(manager)),
					OnException = (context) =>
					{
						// Database failures during cookie validation are logged to file and
						// reported to the connection helper when it exists. Rethrow is then set to
						// false, so the exception does not propagate out of the cookie middleware.
						if (context.Exception is System.Data.Common.DbException ||
							context.Exception is System.Data.Entity.Core.EntityException ||
							context.Exception is System.Data.SqlClient.SqlException)
						{
							ExceptionUtility.LogExceptionToFile(context.Exception, "OWIN_CookieAuth_Error");
							if (Global.DatabaseConnectionHelper != null)
							{
								Global.DatabaseConnectionHelper.ReportConnectionError();
							}

							context.Rethrow = false;
						}
						// handle errors that occur when the model for ApplicationDbContext was changed after the app started (example: when a CodeFirst DB migration task is finally completed)
						else if (context.Exception is InvalidOperationException && context.Exception.Message.StartsWith("The model backing the 'ApplicationDbContext' context has changed since the database was created."))
						{
							// A schema-change error is matched on the exact start of its message
							// and is only logged to file, not reported to the connection helper.
							ExceptionUtility.LogExceptionToFile(context.Exception, "OWIN_CookieAuth_Error");

							context.Rethrow = false;
						}
						// handle errors that occur when: sometimes the browser appears to be trying to set the cookie twice...
						else if (context.Exception is HttpException
							&& (context.Exception.Message == "Server cannot append header after HTTP headers have been sent."
								|| context.Exception.Message == "Server cannot append cookies after HTTP headers have been sent."))
						{
							context.Rethrow = false;
						}
						else
						{
							// Any exception not matched above is thrown again from inside the
							// handler.
							throw context.Exception;
						}
					},
					OnResponseSignIn = (context) =>
					{
						// assign cookie property of SameSite=Lax
						context.CookieOptions.SameSite = Microsoft.Owin.SameSiteMode.Lax;
						// HttpOnly stops page scripts from reading the sign-in cookie, and
						// SameSite Lax allows it to be sent on top-level navigations from other
						// sites.
						context.CookieOptions.HttpOnly = true;

						// Clear OIDC if was logged must re-signin on server restart, causes problems if external provider is down at restart
						ApplicationUserManager userManager = context.OwinContext.GetUserManager<ApplicationUserManager>();
						// On every cookie sign-in this looks up the user's stored claims and
						// removes the first one whose type is exactly "OIDC_IdToken". That costs a
						// database read on each sign-in.
						string userId = context.Identity.GetUserId();
						var oidcClaim = userManager.GetClaims(userId).Where(a => a.Type == "OIDC_IdToken").FirstOrDefault();
						if (oidcClaim != null)
						{
							userManager.RemoveClaim(userId, oidcClaim);
						}
					}
				},
				CookieManager = new Microsoft.Owin.Host.SystemWeb.SystemWebCookieManager(),
				ExpireTimeSpan = span,
				SlidingExpiration = slidingExpiration
			});

			// Signs in the user based on the information contained in the external login cookie
			app.UseExternalSignInCookie(DefaultAuthenticationTypes.ExternalCookie);

			// Enables the application to temporarily store user information when they are verifying the second factor in the two-factor authentication process.
			app.UseTwoFactorSignInCookie(DefaultAuthenticationTypes.TwoFactorCookie, TimeSpan.FromMinutes(5));

			// Enables the application to remember the second login verification factor such as phone or email.
			// Once you check this option, your second step of verification during the login process will be remembered on the device where you logged in from.
			// This is similar to the RememberMe option when you log in.
			app.UseTwoFactorRememberBrowserCookie(DefaultAuthenticationTypes.TwoFactorRememberBrowserCookie);

			#endregion

			#region External login providers (Identity Provider)

			// The value is true only if some key matches the pattern: AdfsServerAvailable,
			// OidcServerAvailable, or OidcProvider<n>_Available with n possibly empty. The key's
			// value is not read here; each provider's own value is checked later.
			bool externalLoginsAvailable = ConfigurationManager.AppSettings.AllKeys.Where(a => a != null && new Regex("(Adfs|Oidc)ServerAvailable|OidcProvider(\\d*)_Available").IsMatch(a)).Any();
			if (externalLoginsAvailable)
			{
				// Check license to see if external login providers are allowed
				FlexLm1117.FlexLmNetClass flexlm = null;
				// The license object is built from the file path given in the TheoremLicenceFile
				// app setting.
				flexlm = new FlexLm1117.FlexLmNetClass(ConfigurationManager.AppSettings["TheoremLicenceFile"]);
				bool licensing2021 = false;
				bool tryBool11 = false;
				// When Licensing2021 is missing or not a boolean, the license feature check below
				// is skipped and external providers stay allowed.
				if (bool.TryParse(ConfigurationManager.AppSettings["Licensing2021"], out tryBool11))
				{
					licensing2021 = tryBool11;
				}
				if (licensing2021)
				{
					string featureName = "XR_Experience_ENT";
					int version = 19;
					string model = null, expiration = null;
					DateTime maintExpiration = DateTime.MaxValue;
					// A feature count of zero disables every external provider for this start and
					// writes the reason to the usage log.
					if (flexlm.GetLicenseFeatureCount(featureName, version, ref model, ref expiration, ref maintExpiration) == 0)
					{
						externalLoginsAvailable = false;
						string message = $"Server requires FlexLm license feature '{featureName}' to allow external login providers";
						UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupAuth", "External logins", false, 1, null, message);
					}
				}
			}

			// Add the external login providers
			if (externalLoginsAvailable)
			{
				// Providers are registered directly into the OWIN pipeline and appended to
				// Global.OidcAuthOptions, which the log summary below reads back.
				AddOpenIdConnectAuthenticationProvidersFromWebConfig(app);

				#region Usage Log
				StringBuilder logLines = new StringBuilder();
				// The count comes from the shared global list. For example, two registered
				// providers give "Supporting 2 external login providers:" followed by one indented
				// line per authentication type, and none gives a line ending in a period.
				string[] authTypes = Global.OidcAuthOptions.Select(a => a.AuthenticationType).ToArray();
				logLines.AppendFormat("Supporting {0} external login providers", authTypes.Length);
				if (authTypes.Length == 0)
				{
					logLines.Append(".");
				}
				else
				{
					logLines.Append(":");
					foreach (string type in authTypes)
					{
						logLines.AppendFormat("\r\n  - {0}", type);
					}
				}
				UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupAuth", "External logins", false, 1, null, logLines.ToString());
				#endregion
			}

			#endregion



			#region Log completion, and elapsed time
			// DateTime.Now.Subtract gives a TimeSpan, which is formatted with its default text
			// form in the log entry.
			UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupAuth", "Started", false, 0, null, String.Format("Time Taken: {0}", DateTime.Now.Subtract(startTime)));
			#endregion
		}

		/// <summary>
		/// Returns true only when an HTTP GET of the URL answers 200 OK. Any other status,
		/// including other 2xx codes, gives false, and a blank URL returns false without sending
		/// anything.
		/// </summary>
		private static bool CheckMetadataUrl(string httpGetUrl)
		{
			bool metadataUrlAvailable = false;
			if (!String.IsNullOrWhiteSpace(httpGetUrl))
			{
				int httpTimeoutSeconds = 30;
				// The timeout comes from HttpTimeoutSeconds; a missing, unparsable, zero or
				// negative value falls back to 30 seconds.
				if (!Int32.TryParse(ConfigurationManager.AppSettings["HttpTimeoutSeconds"], out httpTimeoutSeconds)
					|| httpTimeoutSeconds <= 0)
				{
					httpTimeoutSeconds = 30;
				}

				HttpClient httpClient = new HttpClient();
				HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, httpGetUrl);
				// Errors are recorded to the log under "StartupAuth" by the helper. The response
				// is disposed once its status has been read.
				HttpResponseMessage httpResponse = WebApiHelper.SendHttpRequestRecordErrorToLog(httpClient, request, httpTimeoutSeconds, "StartupAuth");
				if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
				{
					metadataUrlAvailable = true;
				}
				httpResponse.Dispose();
			}
			return metadataUrlAvailable;
		}

		/// <summary>
		/// Custom method for: Check web.config settings for ADFS provider. And if we've got a bunch of provider options then setup option providers for each of them.
		/// </summary>
		private void AddOpenIdConnectAuthenticationProvidersFromWebConfigAdfsSettings(IAppBuilder app)
		{
			#region Decode AppSettings
			// Reads the Adfs-prefixed settings for a single provider named "ADFS". It then goes
			// through the same validate-then-register sequence as the numbered OIDC providers,
			// except that the discovery URL is built from AdfsServerFqdn rather than read
			// directly.
			bool oidcSavailable = false;
			// populate the provider to appear only when the web server has Internet access, otherwise this will cause 5 minute timeout before login page completely loads!
			bool internetAccessible = false;
			string authenticationType = "ADFS";
			List<string> disabledReasons = new List<string>();
			string adfsFqdn = ConfigurationManager.AppSettings["AdfsServerFqdn"];
			string metadataUrl = $"https://{adfsFqdn}/adfs/.well-known/openid-configuration";
			string oidcClientId = ConfigurationManager.AppSettings["AdfsClientId"];
			string oidcClientSecret = null;
			string postLogoutRedirectUri = null;
			string oidcResource = ConfigurationManager.AppSettings["AdfsResource"];
			bool adfsUsePkce = true;			
			string oidcClaimTypeForUserGroup = ConfigurationManager.AppSettings["AdfsClaimTypeForUserGroup"];
			bool adfsServerUpdateUserRolesFromClaims = false;
			bool tryBool = false;
			Dictionary<string, string> roleToUserGroupMapping = new Dictionary<string, string>();

			// The provider counts as available only when AdfsServerAvailable parses as true; a
			// missing or invalid value disables it and records the reason.
			if (!Boolean.TryParse(ConfigurationManager.AppSettings["AdfsServerAvailable"], out oidcSavailable))
			{
				oidcSavailable = false;
			}
			if (!oidcSavailable)
			{
				disabledReasons.Add("Provider is set as unavailable in web config.");
			}
			if (oidcSavailable)
			{
				// InternetAccessible is read only for an available provider and defaults to true
				// when unset; for an unavailable provider it stays false.
				if (!Boolean.TryParse(ConfigurationManager.AppSettings["AdfsServerInternetAccessible"], out internetAccessible))
				{
					internetAccessible = true;
				}
			}
			if (Boolean.TryParse(ConfigurationManager.AppSettings["AdfsServerUpdateUserRolesFromClaims"], out tryBool))
			{
				adfsServerUpdateUserRolesFromClaims = tryBool;
			}

			// If TVP user roles are found in the DB, and may be mapped to a corresponding ADFS group
			for (int i = 0; i < 5; i++)
			{
				// Up to 5 attempts with a 2-second sleep after each of the first four, so at most
				// 8 seconds are spent. An attempt made before the PopulateDatabase step has
				// completed reads nothing and just sleeps, and a successful read breaks out at
				// once with no sleep.
				if (Global.HasCompletedStep(Global.StartupSteps.PopulateDatabase))
				{
					try
					{
						using (ApplicationDbContext context = new ApplicationDbContext())
						{
							foreach (var roleName in context.Roles.Select(a => a.Name))
							{
								// For each role in the database the key is "ADFSUserGroupForRole_"
								// plus the role name; role "Admin", for example, reads
								// ADFSUserGroupForRole_Admin. The value is the group claim value
								// that grants the role.
								string claimValue = ConfigurationManager.AppSettings[String.Format("ADFSUserGroupForRole_{0}", roleName)];
								if (!String.IsNullOrWhiteSpace(claimValue))
								{
									if (!roleToUserGroupMapping.ContainsKey(roleName))
									{ roleToUserGroupMapping.Add(roleName, claimValue); }
									else
									{ roleToUserGroupMapping[roleName] = claimValue; }
								}
							}
						}
						break;
					}
					catch (Exception e)
					{
						// Each failed attempt is logged to file, and the fifth attempt is labelled
						// as the last try. If every attempt fails, the mapping stays empty and
						// role syncing has nothing to map.
						if (i == 4)
						{ ExceptionUtility.LogExceptionToFile(e, "Startup.Auth - RoleToGroupMapping, Last Try"); }
						else
						{ ExceptionUtility.LogExceptionToFile(e, "Startup.Auth - RoleToGroupMapping, Will Retry"); }
					}
				}
				if (i < 4)
				{
					Thread.Sleep(2000);
				}
			}

			// These entries are later copied into the provider's description properties by
			// AddOidcAuthProvider.
			Dictionary<string, object> properties = new Dictionary<string, object>();
			properties.Add("InternetAccessible", internetAccessible);
			#endregion
			#region Add Provider to start of OWIN processing

			// determine the provider's display name
			int appendNumber = 1;
			// Appends a counter until the name is unused. If "ADFS" exists it becomes "ADFS (1)",
			// and if that also exists it becomes "ADFS (1) (2)", because each suffix is added to
			// the already-suffixed name.
			while (Global.OidcAuthOptions.Where(a => a.AuthenticationType == authenticationType).Any())
			{
				authenticationType += String.Format(" ({0})", appendNumber);
				appendNumber++;
			}


			// create
			#region Validation
			Uri metadataUri = null;
			// Each check runs only while the provider is still available, so the first failure
			// records one reason and skips the rest. The network probe comes last, so it runs only
			// for a well-formed configuration.
			if (oidcSavailable && !Uri.TryCreate(metadataUrl, UriKind.Absolute, out metadataUri))
			{
				oidcSavailable = false;
				disabledReasons.Add(String.Format("Discovery endpoint \"{0}\" is not a valid URL.", metadataUrl));
			}
			if (oidcSavailable && String.IsNullOrWhiteSpace(oidcClientId))
			{
				oidcSavailable = false;
				disabledReasons.Add("Client id and redirect URL are required.");
			}
			if (oidcSavailable)
			{
				oidcSavailable = CheckMetadataUrl(metadataUrl);
				if (!oidcSavailable)
				{
					disabledReasons.Add("Failed to access Discovery endpoint.");
				}
			}
			#endregion

			if (oidcSavailable)
			{
				// No client secret, redirect URI, post-logout URI or extra scopes are passed for
				// this provider, so the redirect URLs are derived per request in
				// RedirectToIdentityProvider.
				AddOidcAuthProvider(app, authenticationType, metadataUrl, oidcClientId, oidcClientSecret, null, null, null, oidcResource, adfsUsePkce, oidcClaimTypeForUserGroup, adfsServerUpdateUserRolesFromClaims, roleToUserGroupMapping, properties);
			}
			#endregion
		}

		/// <summary>
		/// Custom method for: Check web.config settings for OIDC providers. And if we've got a bunch of provider options (even numbered) then setup option providers for each of them.
		/// </summary>
		private void AddOpenIdConnectAuthenticationProvidersFromWebConfig(IAppBuilder app)
		{
			// Collects distinct provider ids in the order of first appearance in the app settings.
			// "OidcProvider2_ClientId" gives "2", and "OidcProvider_ClientId" gives the empty id,
			// as does any key such as OidcProvider_UserGroupForRole_Admin.
			var providerIdsInAppSettings = ConfigurationManager.AppSettings.AllKeys.Select<string, string>(a =>
			{
				if (a != null)
				{
					Match match = new Regex("OidcProvider(\\d*)_(.*)").Match(a);
					string providerId = null;
					if (match.Success)
					{
						providerId = match.Groups[1].Value;
					}
					return providerId;
				}
				else
				{
					return null;
				}
			}).Where(a => a != null).Distinct().ToList();
			foreach (string providerId in providerIdsInAppSettings)
			{
				#region Read Values from Web Config
				List<string> disabledReasons = new List<string>();
				// The key pattern for this one provider id. For the empty id it matches keys
				// starting with "OidcProvider_".
				Regex r1 = new Regex($"OidcProvider{providerId}_(.*)");
				var appSettingKeys = ConfigurationManager.AppSettings.AllKeys.Select(a =>
				{
					if (a != null)
					{
						Match match = r1.Match(a);
						if (!match.Success)
						{ return null; }
						else
						{ return match.Groups[1].Value; }
					}
					else
					{
						return null;
					}
				}).Distinct().ToList();
				// The display name also becomes the middleware's AuthenticationType. Without a
				// DisplayName setting it defaults to "OpenID Connect " plus the id, for example
				// "OpenID Connect 2", with a trailing space when the id is empty.
				string thisProviderDisplayName = ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "DisplayName")];
				if (String.IsNullOrWhiteSpace(thisProviderDisplayName))
				{
					thisProviderDisplayName = String.Format("OpenID Connect {0}", providerId);
				}
				bool oidcSavailable = true;
				// Available must parse as true; a missing or invalid value disables the provider,
				// although the settings below are still read and logged.
				if (!Boolean.TryParse(ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "Available")], out oidcSavailable))
				{
					oidcSavailable = false;
				}
				bool internetAccessible = true;
				// InternetAccessible defaults to true when missing or invalid.
				if (!Boolean.TryParse(ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "InternetAccessible")], out internetAccessible))
				{
					internetAccessible = true;
				}
				string oidcClaimTypeForUserGroup = ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "ClaimTypeForUserGroup")];
				bool oidcUpdateUserRolesFromClaims = false;
				// UpdateUserRolesFromClaims defaults to false, which leaves role syncing off at
				// sign-in.
				if (!Boolean.TryParse(ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "UpdateUserRolesFromClaims")], out oidcUpdateUserRolesFromClaims))
				{
					oidcUpdateUserRolesFromClaims = false;
				}
				Dictionary<string, string> roleToUserGroupMapping = new Dictionary<string, string>();

				// If TVP user roles are found in the DB, and have matching DB values for a given provider instance, populate an app setting "roleToUserGroupMapping" key/value array
				for (int i = 0; i < 5; i++)
				{
					// Same 5-attempt, up-to-8-second wait as the ADFS reader, but intermediate
					// failures are not logged. The loop runs for every provider id, including
					// unavailable ones. The role key has no provider id, so all providers share
					// one mapping.
					if (Global.HasCompletedStep(Global.StartupSteps.PopulateDatabase))
					{
						try
						{
							using (ApplicationDbContext context = new ApplicationDbContext())
							{
								foreach (var roleName in context.Roles.Select(a => a.Name))
								{
									string claimValue = ConfigurationManager.AppSettings[String.Format("OidcProvider_UserGroupForRole_{0}", roleName)];
									if (!String.IsNullOrWhiteSpace(claimValue))
									{
										if (!roleToUserGroupMapping.ContainsKey(roleName))
										{ roleToUserGroupMapping.Add(roleName, claimValue); }
										else
										{ roleToUserGroupMapping[roleName] = claimValue; }
									}
								}
							}
							break;
						}
						catch (Exception e)
						{
							if (i == 4)
							{
								ExceptionUtility.LogExceptionToFile(e, "Startup.Auth - RoleToGroupMapping");
							}
						}
					}
					if (i < 4)
					{
						Thread.Sleep(2000);
					}
				}
				#endregion

				#region Add Provider to start of OWIN processing
				if (!oidcSavailable)
				{
					disabledReasons.Add("Provider is set as unavailable in web config.");
				}
				string oidcMetadataUrl = ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "DiscoveryEndpoint")];
				string oidcClientId = ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "ClientId")];
				string oidcClientSecret = ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "ClientSecret")];

				string oidcAdditionalScopes = ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "AdditionalScopes")];
				string oidcResource = ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "Resource")];

				string oidcRedirectUrl = ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "RedirectUri")];
				string oidcPostLogoutRedirectUri = ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "PostLogoutRedirectUri")];
				// The post-logout URI falls back to the redirect URL when it is not set itself.
				if (String.IsNullOrWhiteSpace(oidcPostLogoutRedirectUri) && !String.IsNullOrWhiteSpace(oidcRedirectUrl))
				{
					oidcPostLogoutRedirectUri = oidcRedirectUrl;
				}
				bool usePkce = true;
				string tryUsePkce = ConfigurationManager.AppSettings[String.Format("OidcProvider{0}_{1}", providerId, "UsePkce")];
				bool tryBool = true;
				// PKCE stays on unless UsePkce explicitly parses as false (case-insensitively); a
				// missing or invalid value keeps it on.
				if (Boolean.TryParse(tryUsePkce, out tryBool) && tryBool == false)
				{ usePkce = false; }

				// Convert blanks to nulls
				if (String.IsNullOrWhiteSpace(oidcMetadataUrl)) { oidcMetadataUrl = null; }
				// Whitespace-only values become null so that the checks below and the option
				// assignments treat "unset" and "blank" the same way.
				if (String.IsNullOrWhiteSpace(oidcClientId)) { oidcClientId = null; }
				if (String.IsNullOrWhiteSpace(oidcClientSecret)) { oidcClientSecret = null; }
				if (String.IsNullOrWhiteSpace(oidcAdditionalScopes)) { oidcAdditionalScopes = null; }
				if (String.IsNullOrWhiteSpace(oidcResource)) { oidcResource = null; }
				if (String.IsNullOrWhiteSpace(oidcRedirectUrl)) { oidcRedirectUrl = null; }
				if (String.IsNullOrWhiteSpace(oidcPostLogoutRedirectUri)) { oidcPostLogoutRedirectUri = null; }

				#region Link emailed/QR Code URLs to external login providers' login prompt page, if we can decode one of their servers from their AppId
				Dictionary<string, object> properties2 = new Dictionary<string, object>();
				properties2.Add("InternetAccessible", internetAccessible);
				// Slashes are escaped for the regex. Group 1 captures the Microsoft online login
				// host plus the first path segment, and group 2 captures any host followed by
				// "/adfs/". Only the first non-empty group becomes the Authority property.
				Regex r = new Regex("(https://login.microsoftonline.com/[^/]*/).*|(https://[^/]*/adfs/).*".Replace("/", "\\/"));
				if (oidcSavailable && oidcMetadataUrl != null)
				{
					Match m = r.Match(oidcMetadataUrl);
					if (m.Success)
					{
						string authority = null;
						if (!String.IsNullOrEmpty(m.Groups[1].Value))
						{
							authority = m.Groups[1].Value;
						}
						else if (!String.IsNullOrEmpty(m.Groups[2].Value))
						{
							authority = m.Groups[2].Value;
						}
						if (authority != null)
						{
							// Authority is added only when the discovery URL matches one of the
							// two patterns; otherwise the properties carry only
							// InternetAccessible.
							properties2.Add("Authority", authority);
						}
					}
				}
				#endregion

				// determine the provider's display name
				if (oidcSavailable)
				{
					int appendNumber = 1;
					// Names are made unique the same way as for ADFS, but only for available
					// providers, because unavailable ones are never added to the global list.
					while (Global.OidcAuthOptions.Where(a => a.AuthenticationType == thisProviderDisplayName).Any())
					{
						thisProviderDisplayName = (thisProviderDisplayName + String.Format(" ({0})", appendNumber));
						appendNumber++;
					}
				}

				// create
				#region Validation
				Uri metadataUri = null;
				// Uri.TryCreate returns false for a null URL, so a missing endpoint is logged as
				// Discovery endpoint "" is not a valid URL., because String.Format renders null as
				// empty.
				if (oidcSavailable && !Uri.TryCreate(oidcMetadataUrl, UriKind.Absolute, out metadataUri))
				{
					oidcSavailable = false;
					disabledReasons.Add(String.Format("Discovery endpoint \"{0}\" is not a valid URL.", oidcMetadataUrl));
				}
				if (oidcSavailable && String.IsNullOrWhiteSpace(oidcClientId))
				{
					oidcSavailable = false;
					disabledReasons.Add("Client id is required.");
				}
				if (oidcSavailable)
				{
					// The HTTP probe can take up to the configured timeout for each provider
					// during startup.
					oidcSavailable = CheckMetadataUrl(oidcMetadataUrl);
					if (!oidcSavailable)
					{
						disabledReasons.Add("Failed to access Discovery endpoint. Is this machine behind a proxy or is a firewall blocking access to port 443 (via proxies)?");
					}
				}
				#endregion

				if (oidcSavailable)
				{
					// After registration, a one-line log entry records the ClientId and
					// RedirectUrl; a null redirect URL is written as empty.
					AddOidcAuthProvider(app, thisProviderDisplayName, oidcMetadataUrl, oidcClientId, oidcClientSecret, oidcRedirectUrl, oidcPostLogoutRedirectUri, oidcAdditionalScopes, oidcResource, usePkce, oidcClaimTypeForUserGroup, oidcUpdateUserRolesFromClaims, roleToUserGroupMapping, properties2);

					StringBuilder logLines = new StringBuilder();
					logLines.AppendFormat("OpenID Connect provider \"{0}\" will be used.", thisProviderDisplayName);
					logLines.AppendFormat(" ClientId={0}, RedirectUrl={1}", oidcClientId, oidcRedirectUrl);
					UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupAuth", "External logins supported", false, 1, null, logLines.ToString());
				}
				else if (!oidcSavailable)
				{ // Log the disabled option
					// An unavailable provider is logged with each collected reason on its own
					// indented line.
					StringBuilder logLines = new StringBuilder();
					logLines.AppendFormat("OpenID Connect provider \"{0}\" will not be used.", thisProviderDisplayName);
					foreach (string line in disabledReasons)
					{
						logLines.AppendFormat("\r\n  - {0}", line);
					}

					UsageLogHelper.AddUsageLogEntry_AllowSilentFail("StartupAuth", "External logins unsupported", false, 1, null, logLines.ToString());
				}
				#endregion
			}
		}

		/// <summary>
		/// Builds and registers one OpenID Connect middleware. The notification closures capture
		/// rootPath, the configured redirect URIs, the claim type and the role mapping. The same
		/// options object is appended to Global.OidcAuthOptions after registration.
		/// </summary>
		private void AddOidcAuthProvider(IAppBuilder app, string displayName, string oidcDiscoveryEndpoint, string oidcClientId, string oidcClientSecret, string oidcRedirectUri, string oidcPostLogoutRedirectUri, string oidcAdditionalScopes, string oidcResource, bool usePkce, string oidcClaimTypeForUserGroup, bool oidcUpdateUserRolesFromClaims, Dictionary<string, string> roleToUserGroupMapping, Dictionary<string, object> properties)
		{
			// The app's virtual root, which the closures below use to build the error-page path
			// and the derived redirect URL.
			string rootPath = VirtualPathUtility.ToAbsolute("~");

			// A standard configuration manager for the discovery document. The same instance is
			// set on the options and is queried directly by AuthorizationCodeReceived to find the
			// token endpoint.
			Microsoft.IdentityModel.Protocols.ConfigurationManager<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration> cm = new Microsoft.IdentityModel.Protocols.ConfigurationManager<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration>(
						oidcDiscoveryEndpoint,
						new Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfigurationRetriever());

#region Options

			// Scope always starts with "openid profile email". Additional scopes "offline_access
			// api" give "openid profile email offline_access api"; without them the null
			// concatenates as nothing.
			OpenIdConnectAuthenticationOptions oidcAuthOptions = new OpenIdConnectAuthenticationOptions
			{
				ClientId = oidcClientId,
				ClientSecret = (!String.IsNullOrWhiteSpace(oidcClientSecret) ? oidcClientSecret : null),
				ConfigurationManager = cm,
				MetadataAddress = oidcDiscoveryEndpoint,
				PostLogoutRedirectUri = (!String.IsNullOrWhiteSpace(oidcPostLogoutRedirectUri) ? oidcPostLogoutRedirectUri : null),
				RedirectUri = (!String.IsNullOrWhiteSpace(oidcRedirectUri) ? oidcRedirectUri : null),
				Scope = "openid profile email" + (!String.IsNullOrWhiteSpace(oidcAdditionalScopes) ? " " + oidcAdditionalScopes : null),
				Resource = (!String.IsNullOrWhiteSpace(oidcResource) ? oidcResource : null)
			};
			// In Passive mode the middleware acts only on challenges that name its
			// AuthenticationType, so the display name set below is what a login link must request.
			oidcAuthOptions.AuthenticationMode = Microsoft.Owin.Security.AuthenticationMode.Passive;
			oidcAuthOptions.ResponseType = "code";
			oidcAuthOptions.Caption = $"Use \"{displayName}\" to sign into the TVP server.";
			oidcAuthOptions.AuthenticationType = displayName;
			oidcAuthOptions.SaveTokens = false;
			oidcAuthOptions.UsePkce = usePkce;
#endregion

			// Four handlers: AuthenticationFailed redirects to an error page,
			// RedirectToIdentityProvider adjusts the outgoing login and logout requests,
			// SecurityTokenValidated updates the local user, and AuthorizationCodeReceived redeems
			// the code itself when the middleware does not.
			oidcAuthOptions.Notifications = new OpenIdConnectAuthenticationNotifications
			{
				AuthenticationFailed = (n) =>
				{
					// Blocks on reading the posted form. The lookups inside match keys
					// case-insensitively and take the first value of the first non-empty entry.
					var t = n.Request.ReadFormAsync();
					t.Wait();
					if (t.Result != null)
					{
						string redirectUri = t.Result.Where(a => String.Compare(a.Key, OpenIdConnectParameterNames.RedirectUri, true) == 0
							&& a.Value != null && a.Value.Length > 0)
							.Select(a => a.Value.FirstOrDefault()).FirstOrDefault();

						string responseType = t.Result.Where(a => String.Compare(a.Key, OpenIdConnectParameterNames.ResponseType, true) == 0
							&& a.Value != null && a.Value.Length > 0)
							.Select(a => a.Value.FirstOrDefault()).FirstOrDefault();
					}
					string error = n.ProtocolMessage.Error;
					string errorDescription = n.ProtocolMessage.ErrorDescription;
					string errorUri = n.ProtocolMessage.ErrorUri;

					string failureString = ExceptionUtility.WriteExceptionToString(n.Exception);
					// The log entry takes the redirect URI and response type from the protocol
					// message, not from the form values read above.
					UsageLogHelper.AddUsageLogEntry_AllowSilentFail("UserAccount", "OpenIdConnectLoginAuthFail", false, 4, null, n.Options.AuthenticationType + ": " + failureString
						+ "\r\n" + String.Format("Request params: RedirectUri = {0}, ResponseType = {1}", n.ProtocolMessage.RedirectUri, n.ProtocolMessage.ResponseType));

					// By default the page shows the raw exception message; the cookie-removal case
					// below replaces it with a browser-facing explanation.
					string failureDisplayString = n.Exception.Message;
					if (n.Exception.Message != null && n.Exception.Message.Contains("IDX21323")) // 'OpenIdConnectProtocolInvalidCorrelationIdError'
					{
						failureDisplayString = "Your internet browser has removed a required cookie from the ADFS / OpenID Connect response to comply with \"samesite\" security settings. Please try using a different web browser (Firefox) or asking your IT administrator to host this website over HTTPS.";
					}

					n.Exception = null;
					// Builds, for example, /app/Error/ErrorPage?msg=... for a root of "/app".
					// HttpUtility.UrlEncode turns spaces into '+', so the message survives the
					// query string.
					string redirectUrl = rootPath + (rootPath.EndsWith("/") ? "" : "/") + "Error/ErrorPage?msg=" + HttpUtility.UrlEncode(failureDisplayString);
					n.Response.Redirect(redirectUrl);

					return Task.FromResult(0);
				},
				RedirectToIdentityProvider = (n) => // Called when a request to the Authorize endpoint is made
				{
					// determine the website's root URL
					string webAppVirtualDirectoryOrAlias = null;
					#region Determine if IIS website has an aliased folder - because we need to add the root url of www.myserver.com/myalias/arwebserver/
					IsWebAppAnAliasOfIisWebsite(ref webAppVirtualDirectoryOrAlias); // will be "/" if it's not an alias
					// will have problems behind a load balancer or SSL offloader, and such but only if the user has not specified the URI explicitly
					#endregion

					// set URLs step 1b: assign redirect and logout URLs if nothing was specified in the config file.
					string rootUrl = n.Request.Uri.GetLeftPart(UriPartial.Authority) + rootPath.TrimEnd('/') + webAppVirtualDirectoryOrAlias + "/arwebserver";
					// Applies only when no redirect URI is configured and the request URI is plain
					// http with a non-loopback host.
					if (String.IsNullOrEmpty(oidcRedirectUri)
						&& n.Request.Uri.Scheme == "http" && !n.Request.Uri.IsLoopback)
					{
						// SSL offloader workaround - attempts to force the redirect/logout URL, and all internal navigation URLs to HTTPS (because of "Http request is invalid" error when POSTING after IP Provider login was a 200 OK)
						rootUrl = "https" + rootUrl.Substring(4);
						foreach (string header in new string[] { "Referer", "Origin" })
						{
							if (n.Request.Headers.ContainsKey(header))
							{
								string headerValue = n.Request.Headers.Get(header);
								if (headerValue != null && headerValue.StartsWith("http://"))
								{
									string newHeaderValue = "https" + headerValue.Substring(4);
									n.Request.Headers.Set(header, newHeaderValue);
								}
							}
						}

						n.Request.Scheme = "https";
					}
					else if (!String.IsNullOrEmpty(oidcRedirectUri))
					{
						// new Uri throws if the configured redirect URI is not absolute, so the
						// setting must be a full URL for any login to start.
						Uri customRedirectUri = new Uri(oidcRedirectUri);

						// change the client host header
						foreach (string header in new string[] { "Referer", "Origin" })
						{
							if (n.Request.Headers.ContainsKey(header))
							{
								string originalHeaderValue = n.Request.Headers.Get(header);
								Uri originalHeaderUri = null;
								if (originalHeaderValue != null && Uri.TryCreate(originalHeaderValue, UriKind.RelativeOrAbsolute, out originalHeaderUri))
								{
									string newHeaderValue = originalHeaderValue.Replace(originalHeaderUri.GetLeftPart(UriPartial.Authority), customRedirectUri.GetLeftPart(UriPartial.Authority));
									n.Request.Headers.Set(header, newHeaderValue);
								}
							}
						}

						n.Request.Scheme = customRedirectUri.Scheme;
						// HostString is given only the host name; the port is carried separately
						// in LocalPort.
						n.Request.Host = new HostString(customRedirectUri.Host);
						n.Request.LocalPort = customRedirectUri.Port;
					}

					// set URLs step 2: assign redirect and logout URLs if nothing was specified in the config file.
					if (String.IsNullOrEmpty(oidcRedirectUri))
					{
						// n.Options is the provider's options object, so these values remain set
						// after this request ends.
						n.Options.RedirectUri = rootUrl;
						n.Options.PostLogoutRedirectUri = rootUrl;
					}

					// Modify the request from the OWIN/OpenID Connect middleware to the OpenID Connect Identity Provider (ADFS4OpenIdConnect).
					if (n.ProtocolMessage.RequestType == Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectRequestType.Logout)
					{
						// Store the OpenId Connect's id_token hint to the local database so it's sent later during the logout request to the LOGOUT URL
						string idTokenProtected = n.Request.User.Identity is ClaimsIdentity
							? (n.Request.User.Identity as ClaimsIdentity).Claims.Where(a => a.Type == "OIDC_IdToken:" + n.Options.AuthenticationType).Select(a => a.Value).FirstOrDefault()
							: null;

						string idToken = null;
						if (idTokenProtected != null)
						{
							try
							{
								// The purpose strings must match those used by MachineKey.Protect
								// at sign-in. Tampered or foreign data throws, which yields null
								// and sends the logout without a hint.
								var decodedBytes = MachineKey.Unprotect(Convert.FromBase64String(idTokenProtected), "Identification Token", "Logout Redirect");
								idToken = Encoding.UTF8.GetString(decodedBytes);
							}
							catch
							{
								idToken = null;
							}
						}
						if (idToken != null)
						{
							// client_id and id_token_hint are set only when the token was decoded.
							n.ProtocolMessage.ClientId = n.Options.ClientId;
							n.ProtocolMessage.IdTokenHint = idToken;
						}

						// Remove the OIDC id_token from the file database, as it's no longer needed
						ApplicationUserManager userManager = n.OwinContext.GetUserManager<ApplicationUserManager>();
						// The stored token is removed whether or not it could be decoded, so a
						// later logout sends no hint.
						string userId = n.Request.User.Identity.GetUserId();
						var oidcClaim = userManager.GetClaims(userId).Where(a => a.Type == "OIDC_IdToken:" + n.Options.AuthenticationType).FirstOrDefault();
						if (oidcClaim != null)
						{
							userManager.RemoveClaim(userId, oidcClaim);
						}

						if (String.IsNullOrEmpty(oidcRedirectUri))
						{
							n.ProtocolMessage.PostLogoutRedirectUri = rootUrl;
						}
					}
					else if (n.ProtocolMessage.RequestType == Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectRequestType.Authentication)
					{
						// ADFS bugfix - request must have a "prompt" HTTP-POST parameter to for "the server login form" to be displayed
						n.ProtocolMessage.Prompt = "select_account"; // allow the user to select a different account, because the client is a website on the same domain
						// With a configured redirect URI the options already hold the configured
						// values set at construction, because step 2 above did not replace them.
						if (String.IsNullOrEmpty(oidcRedirectUri))
						{
							n.ProtocolMessage.RedirectUri = rootUrl;
							n.ProtocolMessage.PostLogoutRedirectUri = rootUrl;
						}
						else
						{
							n.ProtocolMessage.RedirectUri = n.Options.RedirectUri;
							n.ProtocolMessage.PostLogoutRedirectUri = n.Options.PostLogoutRedirectUri;
						}
					}
					return Task.FromResult(0);
				},
				SecurityTokenValidated = (n) => // Called after identity provider authenticates the user, checks the data from their authentication that matches what was posted to it
				{
					// Runs after the middleware has accepted the tokens. It may add claims to the
					// incoming identity, store the protected id_token, write the CDSID record, and
					// sync mapped roles for a linked local user.
					ClaimsIdentity id = n.AuthenticationTicket.Identity;
					ApplicationUserManager userManager = n.OwinContext.GetUserManager<ApplicationUserManager>();
					#region Format the ID Token or Access Token or Payload JWT token
					// Formatting:
					JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
					JwtSecurityToken oidcIdentificationToken = null;
					JwtSecurityToken oidcAccessToken = null;
					if (n.ProtocolMessage.IdToken != null)
					{
						// ReadJwtToken only parses the compact JWT form; it throws if the access
						// token is not a JWT.
						oidcIdentificationToken = handler.ReadJwtToken(n.ProtocolMessage.IdToken);
					}
					if (n.ProtocolMessage.AccessToken != null)
					{
						oidcAccessToken = handler.ReadJwtToken(n.ProtocolMessage.AccessToken);
					}

					#region Add extra claims
					bool teamcenterRestrictCredentials = false;
					// A missing or non-boolean flag leaves CDSID handling off.
					bool.TryParse(ConfigurationManager.AppSettings["Ford_TeamcenterDetermineCdsidFromOidcToken"], out teamcenterRestrictCredentials);
					if (teamcenterRestrictCredentials)
					{
						bool isTempBlocked = false;
						string id2 = id.GetUserId();
						using (var context = new ApplicationDbContext())
						{
							// Looks up the identity's name-identifier claim value in the blocklist
							// table; a listed id skips claim derivation.
							isTempBlocked = context.TeamcenterUserBlocklist.Where(a => a.UserId == id2).Any();
						}
						if (!isTempBlocked)
						{
							DetermineAndAddCdsid(id, oidcIdentificationToken, oidcAccessToken);
						}
					}
					#endregion
					#endregion

					#region Update the TVP user record (if needed)
					// update this user in the AspNetUserLogins table, to indicate the external login id matching the users table id
					UserLoginInfo loginInfo = null;
					ApplicationUser user = null;
					if (n.ProtocolMessage.IdToken != null)
					{
						// The external login key is the id_token's issuer and subject. Find
						// returns null when no local user is linked to that pair, and then no
						// token, CDSID or role updates happen.
						loginInfo = new UserLoginInfo(oidcIdentificationToken.Issuer, oidcIdentificationToken.Subject);
						user = userManager.Find(loginInfo);
						if (user != null)
						{
							// Store the protected id_token as a claim of the user
							string idTokenProtected = null;
							try
							{
								// The same purpose strings are used by MachineKey.Unprotect in the
								// logout branch; the bytes are the UTF-8 encoding of the raw
								// id_token.
								idTokenProtected = Convert.ToBase64String(MachineKey.Protect(Encoding.UTF8.GetBytes(n.ProtocolMessage.IdToken), "Identification Token", "Logout Redirect"));
							}
							catch
							{
								idTokenProtected = null;
							}

							if (idTokenProtected != null)
							{
								var oidcClaim = userManager.GetClaims(user.Id).Where(a => a.Type == "OIDC_IdToken:" + n.Options.AuthenticationType).FirstOrDefault();
								int tryCount = 0;
								int maxSaveTries = 3;
								bool success = false;
								// Up to 3 attempts to replace the old claim: remove it, then add
								// the new one. After 3 failures the token is simply not stored,
								// and the logout hint is lost.
								while (!success && tryCount < maxSaveTries)
								{
									try
									{
										if (oidcClaim != null)
										{
											userManager.RemoveClaim(user.Id, oidcClaim);
										}
										oidcClaim = new Claim("OIDC_IdToken:" + n.Options.AuthenticationType, idTokenProtected);
										userManager.AddClaim(user.Id, oidcClaim);
										success = true;
									}
									catch
									{
										tryCount++;
									}
								}
							}

							if (teamcenterRestrictCredentials)
							{
								// The CDSID claim was added to the identity by
								// DetermineAndAddCdsid above; only the first one is stored.
								string cdsid = id.Claims.Where(a => a.Type == "CDSID").Select(a => a.Value).FirstOrDefault();
								if (cdsid != null)
								{
									AddOrUpdateUsersTeamcenterId(user.Id, cdsid);
								}
							}
						}
					}
					#endregion

					#region Update the TVP user roles
					if (oidcUpdateUserRolesFromClaims)
					{
						string[] groupNames = null;
						// The claim type defaults to "group" and is matched case-insensitively.
						// This assignment updates the captured variable, so the default also
						// applies to later sign-ins.
						if (String.IsNullOrWhiteSpace(oidcClaimTypeForUserGroup))
						{ oidcClaimTypeForUserGroup = "group"; }
						if (n.ProtocolMessage.AccessToken != null)
						{
							// Groups are read only from the access token; without one, groupNames
							// stays null and roles are left unchanged.
							groupNames = oidcAccessToken.Claims.Where(a => String.Compare(a.Type, oidcClaimTypeForUserGroup, true) == 0).Select(a => a.Value).ToArray();
						}
						if (groupNames != null && groupNames.Length > 0 && user != null)
						{
							List<string> success = new List<string>();
							List<IdentityRole> rolesForUserToBeMemberOf = new List<IdentityRole>();
							List<IdentityRole> setOfAllRoles = new List<IdentityRole>();
							using (var context = new ApplicationDbContext())
							{
								// Only roles that appear in the mapping are candidates for
								// removal. A user in Admin and Viewer with a mapping for Admin
								// only gets [Admin] here, and Viewer is never touched.
								rolesForUserToBeMemberOf = user.Roles.Select(a => a.RoleId).SelectMany(rid => context.Roles.Where(a => a.Id == rid), (rid, r) => new { rid, r }).SelectMany(a => roleToUserGroupMapping.Where(ugr => ugr.Key == a.r.Name), (a, rn) => a.r).ToList();

								foreach (string groupName in groupNames)
								{
									// A group grants every role whose mapped value equals the
									// group name exactly (case-sensitively). For example, groups
									// ["Eng"] with mapping {Admin: "Ops", Editor: "Eng"} select
									// Editor.
									var roleMatches = roleToUserGroupMapping.Where(a => a.Value == groupName).Select(a => a.Key).SelectMany(rn => context.Roles.Where(a => a.Name == rn), (rn, r) => r).ToList();
									if (roleMatches.Count > 0)
									{
										setOfAllRoles.AddRange(roleMatches);
									}
								}
								setOfAllRoles = setOfAllRoles.Distinct().ToList();
							}
							List<string> rolesAdded = new List<string>();
							foreach (var role in setOfAllRoles)
							{
								// A role is recorded as added only when the user was not already
								// in it and AddToRole succeeded; continuing the example, Editor is
								// added.
								if (!userManager.IsInRole(user.Id, role.Name) && userManager.AddToRole(user.Id, role.Name).Succeeded)
								{
									rolesAdded.Add(role.Name);
								}
							}
							if (rolesAdded.Count > 0)
							{
								var usageLogMessage2 = String.Format("Added user to roles: {0}.", String.Join(", ", rolesAdded.Select(a => String.Format("'{0}'", a)).ToArray()));
								success.Add(usageLogMessage2);
							}
							List<string> rolesRemoved = new List<string>();
							foreach (var role in rolesForUserToBeMemberOf)
							{
								// Removes mapped roles no longer granted by any group. In the
								// example Admin is removed because "Ops" was not among the groups.
								if (!setOfAllRoles.Any(a => role.Id == a.Id)
									&& userManager.IsInRole(user.Id, role.Name) && userManager.RemoveFromRole(user.Id, role.Name).Succeeded)
								{
									rolesRemoved.Add(role.Name);
								}
							}
							if (rolesRemoved.Count > 0)
							{
								var usageLogMessage3 = String.Format("Removed user from roles: {0}.", String.Join(", ", rolesRemoved.Select(a => String.Format("'{0}'", a)).ToArray()));
								success.Add(usageLogMessage3);
							}
							// Log the result...
							if (user != null)
							{
								if (rolesAdded.Count > 0 || rolesRemoved.Count > 0)
								{
									// The usage log is written only when at least one role was
									// added or removed.
									UsageLogHelper.AddUsageLogEntry("OidcLogin", "UserRolesUpdated", true, 2, user.Id, String.Join("\r\n", success));
								}
							}
						}
					}
					#endregion

					return Task.FromResult(0);
				},
				AuthorizationCodeReceived = (n) =>
				{
					// Redeems the code here only when the middleware is not set to redeem it. The
					// discovery document is fetched synchronously, and a null result skips
					// redemption.
					if (!oidcAuthOptions.RedeemCode)
					{
						var t = oidcAuthOptions.ConfigurationManager.GetConfigurationAsync(CancellationToken.None);
						t.Wait();
						if (t.Result != null)
						{
							// determine the website's root URL
							string webAppVirtualDirectoryOrAlias = null;
							#region Determine if IIS website has an aliased folder - because we need to add the root url of www.myserver.com/myalias/arwebserver/
							IsWebAppAnAliasOfIisWebsite(ref webAppVirtualDirectoryOrAlias); // will be "/" if it's not an alias
							// will have problems behind a load balancer or SSL offloader, and such but only if the user has not specified the URI explicitly
							#endregion

							string rootUrl = n.Request.Uri.GetLeftPart(UriPartial.Authority) + rootPath.TrimEnd('/') + webAppVirtualDirectoryOrAlias + "/arwebserver";
							if (String.IsNullOrEmpty(oidcRedirectUri)
								&& n.Request.Uri.Scheme == "http" && !n.Request.Uri.IsLoopback)
							{
								// SSL offloader workaround - attempts to force the redirect/logout URL, and all internal navigation URLs to HTTPS (because of "Http request is invalid" error when POSTING after IP Provider login was a 200 OK)
								rootUrl = "https" + rootUrl.Substring(4);
							}

							// A standard authorization_code grant. When a redirect URI is
							// configured it is used in both requests; otherwise both use the
							// derived rootUrl.
							OpenIdConnectMessage tokenEndpointRequest = new OpenIdConnectMessage()
							{
								ClientId = oidcAuthOptions.ClientId,
								ClientSecret = oidcAuthOptions.ClientSecret,
								Code = n.Code,
								GrantType = "authorization_code",
								RedirectUri = (!String.IsNullOrWhiteSpace(oidcRedirectUri) ? oidcRedirectUri : rootUrl),
							};

							if (oidcAuthOptions.UsePkce && oidcAuthOptions.ResponseType == OpenIdConnectResponseType.Code)
							{
								// The PKCE code_verifier travels inside the protected state
								// properties and is decoded by GetPropertiesFromState; the token
								// request carries it only when it is found.
								var stateProperties = GetPropertiesFromState(oidcAuthOptions, n.ProtocolMessage.State);
								string codeVerifier = null;
								stateProperties.Dictionary.TryGetValue("code_verifier", out codeVerifier);
								if (codeVerifier != null)
								{
									tokenEndpointRequest.Parameters.Add("code_verifier", codeVerifier);
								}
							}

							HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, t.Result.TokenEndpoint);
							if (oidcAuthOptions.UsePkce && oidcAuthOptions.ResponseType == OpenIdConnectResponseType.Code)
							{
								if (String.IsNullOrWhiteSpace(oidcRedirectUri))
								{
									// Origin is the derived rootUrl, or only the scheme, host and
									// port of the configured redirect URI.
									requestMessage.Headers.Add("Origin", rootUrl);
								}
								else
								{
									requestMessage.Headers.Add("Origin", new Uri(oidcRedirectUri).GetLeftPart(UriPartial.Authority));
								}
							}

							// The token request is sent as a form-encoded body through the
							// options' Backchannel client.
							requestMessage.Content = new FormUrlEncodedContent(tokenEndpointRequest.Parameters);

							var tokenEndpointResponse = oidcAuthOptions.Backchannel.SendAsync(requestMessage);

							try
							{
								tokenEndpointResponse.Wait();

								OpenIdConnectMessage message = null;
								if (tokenEndpointResponse.Result != null && tokenEndpointResponse.Result.Content != null)
								{
									var t2 = tokenEndpointResponse.Result.Content.ReadAsStringAsync();
									t2.Wait();
									// The response body is parsed into an OpenIdConnectMessage; a
									// non-success status logs the error description before the
									// message is passed on anyway.
									message = new OpenIdConnectMessage(t2.Result);
								}
								if (!tokenEndpointResponse.Result.IsSuccessStatusCode)
								{
									UsageLogHelper.AddUsageLogEntry("OidcLogin", "FailedToRedeemCode", false, 2, null, message.ErrorDescription);
								}

								// Hands the token response back to the middleware, which continues
								// the sign-in with it.
								n.HandleCodeRedemption(message);
							}
							catch (Exception e)
							{
								string failureString = ExceptionUtility.WriteExceptionToString(e);
								UsageLogHelper.AddUsageLogEntry("OidcLogin", "FailedToRedeemCode", false, 2, null, failureString);

								// After an exception, the full exception text is logged and the
								// parameterless overload is called.
								n.HandleCodeRedemption();
							}
						}
					}

					return Task.FromResult(0);
				}
			};
			foreach (var prop in properties)
			{
				// Copies the InternetAccessible and optional Authority entries into the
				// authentication description's property bag.
				oidcAuthOptions.Description.Properties.Add(prop);
			}
			// Middleware runs in registration order, so each provider is added after the cookie
			// middleware configured in ConfigureAuth.
			app.UseOpenIdConnectAuthentication(oidcAuthOptions);

			if (Global.OidcAuthOptions == null)
			{
				ExceptionUtility.LogExceptionToFile(null, "Couldn't save OidcAuthOptions for \"" + displayName + "\" to global");
			}
			else
			{
				// The shared list is also what the display-name loops check for uniqueness and
				// what the startup summary counts.
				Global.OidcAuthOptions.Add(oidcAuthOptions);
			}
		}

		/// <summary>
		/// First copies the CommonName, upn and unique_name claims from the id token, or else from
		/// the access token, when the identity lacks that type. It then adds one CDSID claim from
		/// the first source that yields a value passing the optional regex, and returns whether it
		/// did.
		/// </summary>
		private bool DetermineAndAddCdsid(ClaimsIdentity identity, JwtSecurityToken idToken, JwtSecurityToken accessToken)
		{
			bool success = false;
			string[] idTokenClaimTypes = { "CommonName", "upn", "unique_name" };
			foreach (var ct in idTokenClaimTypes)
			{
				Claim claim = null;
				if (idToken != null)
				{
					claim = idToken.Claims.Where(a => String.Compare(a.Type, ct, true) == 0).FirstOrDefault();
					// Token claim types are matched case-insensitively, but the identity check is
					// case-sensitive. Adding from the id token skips the access token for that
					// type.
					if (claim != null && !identity.Claims.Where(a => String.Compare(a.Type, ct) == 0).Any())
					{
						identity.AddClaim(claim);
						continue;
					}
				}
				if (accessToken != null)
				{
					claim = accessToken.Claims.Where(a => String.Compare(a.Type, ct, true) == 0).FirstOrDefault();
					if (claim != null && !identity.Claims.Where(a => String.Compare(a.Type, ct) == 0).Any())
					{
						identity.AddClaim(claim);
					}
				}
			}

			success = false;
			Regex r = null;
			// When Ford_CdsidValidationRegex is blank, every candidate is accepted; otherwise a
			// candidate must contain a match, since IsMatch is not anchored.
			string regex1 = ConfigurationManager.AppSettings["Ford_CdsidValidationRegex"];
			if (!String.IsNullOrWhiteSpace(regex1))
			{
				r = new Regex(regex1);
			}
			if (!success)
			{
				var claim1 = identity.Claims.Where(a => a.Type == "CommonName").Select(a => a.Value).FirstOrDefault();
				if (claim1 != null)
				{
					if (r == null || r.IsMatch(claim1))
					{
						identity.AddClaim(new Claim("CDSID", claim1.ToLower()));
						success = true;
					}
				}
			}
			if (!success)
			{
				var claim1 = identity.Claims.Where(a => a.Type == "unique_name").Select(a => a.Value).FirstOrDefault();
				if (claim1 != null)
				{
					// Keeps the part after the last backslash, so "DOMAIN\User1" becomes "user1"
					// after lowercasing.
					claim1 = claim1.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
					if (claim1 != null)
					{
						if (r == null || r.IsMatch(claim1))
						{
							identity.AddClaim(new Claim("CDSID", claim1.ToLower()));
							success = true;
						}
					}
				}
			}
			if (!success)
			{
				var claim1 = identity.Claims.Where(a => a.Type == "upn").Select(a => a.Value).FirstOrDefault();
				if (claim1 != null)
				{
					// Keeps the part before the first '@', so "User1@corp" gives "User1". Unlike
					// CommonName, unique_name and userid, the upn and email forms are not
					// lowercased.
					claim1 = claim1.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
					if (claim1 != null)
					{
						if (r == null || r.IsMatch(claim1))
						{
							identity.AddClaim(new Claim("CDSID", claim1));
							success = true;
						}
					}
				}
			}
			if (!success)
			{
				// The emailaddress and userid claims are used only if the identity already carries
				// them; the copy step above does not add them.
				var claim1 = identity.Claims.Where(a => a.Type == "emailaddress").Select(a => a.Value).FirstOrDefault();
				if (claim1 != null)
				{
					claim1 = claim1.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
					if (claim1 != null)
					{
						if (r == null || r.IsMatch(claim1))
						{
							identity.AddClaim(new Claim("CDSID", claim1));
							success = true;
						}
					}
				}
			}
			if (!success)
			{
				var claim1 = identity.Claims.Where(a => a.Type == "userid").Select(a => a.Value).FirstOrDefault();
				if (claim1 != null)
				{
					if (r == null || r.IsMatch(claim1))
					{
						identity.AddClaim(new Claim("CDSID", claim1.ToLower()));
						success = true;
					}
				}
			}
			return success;
		}

		/// <summary>
		/// Picks which claim type the user's name comes from. The standard name type is used if
		/// present; otherwise it takes the first listed type that has a non-empty value, returning
		/// the token's own spelling of that type.
		/// </summary>
		private string NameClaimTypeRetrieverCallback(Microsoft.IdentityModel.Tokens.SecurityToken st, string issuer)
		{
			// Set the claim type that identifies the user's login name
			string nameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";

			JwtSecurityToken jwtToken = st as JwtSecurityToken;

			if (!jwtToken.Claims.Where(a => a.Type == nameClaimType).Any())
			{
				string[] checkTypes = new[] { "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn", "preferred_username", "CommonName", "unique_name", "upn", "name" };
				foreach (var nct in checkTypes)
				{
					string checkType = jwtToken.Claims.Where(a => String.Compare(a.Type, nct, true) == 0 && !String.IsNullOrEmpty(a.Value)).Select(a => a.Type).FirstOrDefault();
					if (checkType != null)
					{
						nameClaimType = checkType;
						break;
					}
				}
			}

			return nameClaimType;
		}

		/// <summary>
		/// Keeps at most one record per local user. A new non-null id is inserted or replaces a
		/// different stored value, an equal value writes nothing, and a null id deletes any
		/// existing record.
		/// </summary>
		private void AddOrUpdateUsersTeamcenterId(string userId, string tcUserId)
		{
			using (ApplicationDbContext context = new ApplicationDbContext())
			{
				TeamcenterUserId tcUserIdRecord = context.TeamcenterUserIds.Where<TeamcenterUserId>(a => a.UserId == userId).FirstOrDefault<TeamcenterUserId>();
				if (tcUserIdRecord != null)
				{
					if (tcUserId != null)
					{
						if (tcUserIdRecord.TcUserId != tcUserId)
						{
							tcUserIdRecord.TcUserId = tcUserId;
							context.SaveChanges();
						}
					}
					else
					{
						context.TeamcenterUserIds.Remove(tcUserIdRecord);
						context.SaveChanges();
					}
				}
				else if (tcUserId != null)
				{
					tcUserIdRecord = new TeamcenterUserId();
					tcUserIdRecord.UserId = userId;
					tcUserIdRecord.TcUserId = tcUserId;
					context.TeamcenterUserIds.Add(tcUserIdRecord);
					context.SaveChanges();
				}
			}
		}

		/// <summary>
		/// Expects state of the form
		/// "OpenIdConnect.AuthenticationProperties=&lt;value&gt;&amp;...". It returns null if the
		/// marker is missing or not followed by '='. The value runs to the next '&amp;' or the end,
		/// has '+' turned into a space, is unescaped, and is then unprotected with the options'
		/// StateDataFormat.
		/// </summary>
		private AuthenticationProperties GetPropertiesFromState(OpenIdConnectAuthenticationOptions options, string state)
		{
			// extract properties from state
			int stateExtraStart = 0;
			if (String.IsNullOrWhiteSpace(state) || (stateExtraStart = state.IndexOf("OpenIdConnect.AuthenticationProperties", StringComparison.Ordinal)) == -1)
			{
				return null;
			}

			int stateExtraStartValue = stateExtraStart + "OpenIdConnect.AuthenticationProperties".Length;
			if ((stateExtraStartValue == -1) || (stateExtraStartValue == state.Length) || state[stateExtraStartValue] != '=')
			{
				return null;
			}

			stateExtraStartValue++;

			// The '&' index is relative to the substring, which is why it serves directly as the
			// length in the Substring call below. For example, "...Properties=abc%2Bd&x=1" yields
			// "abc+d".
			var stateExtraEnd = state.Substring(stateExtraStartValue, state.Length - stateExtraStartValue).IndexOf("&", StringComparison.Ordinal);
			if (stateExtraEnd == -1)
			{
				return options.StateDataFormat.Unprotect(Uri.UnescapeDataString(state.Substring(stateExtraStartValue).Replace('+', ' ')));
			}
			else
			{
				return options.StateDataFormat.Unprotect(Uri.UnescapeDataString(state.Substring(stateExtraStartValue, stateExtraEnd).Replace('+', ' ')));
			}
		}


		/// <summary>
		/// Authentication is configured first, so its middleware sits ahead of SignalR in the
		/// pipeline. The user-id provider and the error module are registered before MapSignalR
		/// wires up the hubs.
		/// </summary>
		public void Configuration(IAppBuilder app)
		{
			ConfigureAuth(app);

			// configure SignalR
			GlobalHost.DependencyResolver.Register(typeof(Microsoft.AspNet.SignalR.IUserIdProvider), () => new MyIdProvider());
			GlobalHost.HubPipeline.AddModule(new ErrorHandlingPipelineModule());
			app.MapSignalR();
		}

	}
}
