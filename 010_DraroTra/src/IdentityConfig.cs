namespace DraroTra
{
    using System;
    using System.Configuration;
    using System.Security.Claims;
    using System.Threading.Tasks;

    using Microsoft.AspNet.Identity;
    using Microsoft.AspNet.Identity.EntityFramework;
    using Microsoft.AspNet.Identity.Owin;
    using Microsoft.Owin;
    using Microsoft.Owin.Security;
    using Microsoft.Owin.Security.DataProtection;

    using OtpNet;

    using DraroTra.EFContext.Application;
    using DraroTra.EFModels;
    using DraroTra.Models;

    public class EmailService : IIdentityMessageService
    {
        // Plug in your email service here to send an email.
        public async Task SendAsync(IdentityMessage message)
        {
            EmailModel model = new EmailModel();
            await model.configSendEmailasync(message);
        }
    }

    public class SmsService : IIdentityMessageService
    {
        // Plug in your SMS service here to send a text message.
        public Task SendAsync(IdentityMessage message)
        {
            return Task.FromResult(0);
        }
    }

public class TotpAuthenticatorTokenProvider : IUserTokenProvider<ApplicationUser, string>
    {
        public Task<string?> GenerateAsync(string purpose, UserManager<ApplicationUser, string> manager, ApplicationUser user)
        {
            return Task.FromResult<string?>(null);
        }

        public Task<bool> ValidateAsync(string purpose, string token, UserManager<ApplicationUser, string> manager, ApplicationUser user)
        {
            // Each account's own secret: its security stamp, as the phone and e-mail code providers key their codes.
            byte[] totpSecretBytes = System.Text.Encoding.Unicode.GetBytes(user.SecurityStamp);
            int timeToLive = 30;
            OtpHashMode hashMode = OtpHashMode.Sha256;
            int digits = 6;
            long timestamp = 0;


            var totp = new Totp(totpSecretBytes, timeToLive, hashMode, digits, null);

            // This gives us some grace on making our user enter and validate a TOTP code. Grace of two intervals before and two intervals after.
            var window = new VerificationWindow(previous: 2, future: 2);

            bool valid = totp.VerifyTotp(token, out timestamp, window);
            return Task.FromResult(valid);
        }

        public Task NotifyAsync(string token, UserManager<ApplicationUser, string> manager, ApplicationUser user)
        {
            return Task.FromResult(true);
        }

        public Task<bool> IsValidProviderForUserAsync(UserManager<ApplicationUser, string> manager, ApplicationUser user)
        {
            bool totpValidated = false;

            return Task.FromResult(user.TwoFactorEnabled && totpValidated);
        }
    }

    // Configure the application user manager used in this application. UserManager is defined in ASP.NET Identity and is used by the application.
    public class ApplicationUserManager : UserManager<ApplicationUser>
    {
        public ApplicationUserManager(IUserStore<ApplicationUser> store)
            : base(store)
        {
        }

        public static ApplicationUserManager Create(IdentityFactoryOptions<ApplicationUserManager> options, IOwinContext context)
        {
            var manager = new ApplicationUserManager(new UserStore<ApplicationUser>(context.Get<ApplicationDbContext>()));

            // Configure validation logic for usernames
            manager.UserValidator = new UserValidator<ApplicationUser>(manager)
            {
                AllowOnlyAlphanumericUserNames = false,
                RequireUniqueEmail = true
            };

            // Configure validation logic for passwords
            manager.PasswordValidator = new PasswordValidator
            {
                RequiredLength = 6,
                RequireNonLetterOrDigit = true,
                RequireDigit = true,
                RequireLowercase = true,
                RequireUppercase = true,
            };

            // Register two factor authentication providers. This application uses Phone and Email as a first step to receive a code for verifying the user
            // You can write your own provider and plug it in here.
            manager.RegisterTwoFactorProvider("Phone Code", new PhoneNumberTokenProvider<ApplicationUser>
            {
                MessageFormat = "Your security code is {0}"
            });

            manager.RegisterTwoFactorProvider("Email Code", new EmailTokenProvider<ApplicationUser>
            {
                Subject = "Security Code",
                BodyFormat = "Your security code is {0}"
            });

            manager.RegisterTwoFactorProvider("TOPT Authenticator", new TotpAuthenticatorTokenProvider());


            // Configure user lockout defaults
            manager.UserLockoutEnabledByDefault = true;
            manager.DefaultAccountLockoutTimeSpan = TimeSpan.FromMinutes(15);
            manager.MaxFailedAccessAttemptsBeforeLockout = 5;

            // Timeout and maximum access attempts are set at config level.
            if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings["DefaultAccountLockoutMinutes"], out int DefaultAccountLockoutMinutes)
                        && DefaultAccountLockoutMinutes > 0)
            {
                manager.DefaultAccountLockoutTimeSpan = TimeSpan.FromMinutes(DefaultAccountLockoutMinutes);
            }
            if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings["MaxFailedAccessAttemptsBeforeLockout"], out int MaxFailedAccessAttemptsBeforeLockout)
                        && MaxFailedAccessAttemptsBeforeLockout > 0)
            {
                manager.MaxFailedAccessAttemptsBeforeLockout = MaxFailedAccessAttemptsBeforeLockout;
            }

            // Configure email and sms services
            manager.EmailService = new EmailService();

            manager.SmsService = new SmsService();
            IDataProtectionProvider dataProtectionProvider = options.DataProtectionProvider;
            
            if (dataProtectionProvider != null)
            {
                manager.UserTokenProvider =
                    new DataProtectorTokenProvider<ApplicationUser>(dataProtectionProvider.Create("ASP.NET Identity"));
            }

            return manager;
        }
    }

    // Configure the application sign-in manager which is used in this application.
    public class ApplicationSignInManager : SignInManager<ApplicationUser, string>
    {
        public ApplicationSignInManager(ApplicationUserManager userManager, IAuthenticationManager authenticationManager)
            : base(userManager, authenticationManager)
        {
        }

        public override Task<ClaimsIdentity> CreateUserIdentityAsync(ApplicationUser user)
        {
            return user.GenerateUserIdentityAsync(UserManager as ApplicationUserManager);
        }

        public static ApplicationSignInManager Create(IdentityFactoryOptions<ApplicationSignInManager> options, IOwinContext context)
        {
            return new ApplicationSignInManager(context.GetUserManager<ApplicationUserManager>(), context.Authentication);
        }
    }
}
