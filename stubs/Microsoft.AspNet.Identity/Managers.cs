// Stand-in for Microsoft.AspNet.Identity.Core: the store interfaces, UserManager and RoleManager, and the synchronous extension methods that do their work.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IUser<out TKey> { TKey Id { get; } string UserName { get; set; } }
    public interface IUser : IUser<string> { }
    /// <summary>
    /// Unlike the real IRole&lt;TKey&gt;, this stub declares no Id property, so code written
    /// against the interface cannot read a role's key.
    /// </summary>
    public interface IRole<out TKey> { string Name { get; set; } }
    public interface IRole : IRole<string> { }

    public interface IUserStore<TUser, in TKey> : IDisposable where TUser : class, IUser<TKey>
    {
        Task CreateAsync(TUser user);
        Task UpdateAsync(TUser user);
        Task DeleteAsync(TUser user);
        Task<TUser> FindByIdAsync(TKey userId);
        Task<TUser> FindByNameAsync(string userName);
    }
    public interface IUserStore<TUser> : IUserStore<TUser, string> where TUser : class, IUser<string> { }

    public interface IQueryableUserStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey> { IQueryable<TUser> Users { get; } }
    public interface IUserPasswordStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetPasswordHashAsync(TUser user, string passwordHash);
        Task<string> GetPasswordHashAsync(TUser user);
        Task<bool> HasPasswordAsync(TUser user);
    }
    public interface IUserSecurityStampStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetSecurityStampAsync(TUser user, string stamp);
        Task<string> GetSecurityStampAsync(TUser user);
    }
    public interface IUserRoleStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task AddToRoleAsync(TUser user, string roleName);
        Task RemoveFromRoleAsync(TUser user, string roleName);
        Task<IList<string>> GetRolesAsync(TUser user);
        Task<bool> IsInRoleAsync(TUser user, string roleName);
    }
    public interface IUserClaimStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<IList<Claim>> GetClaimsAsync(TUser user);
        Task AddClaimAsync(TUser user, Claim claim);
        Task RemoveClaimAsync(TUser user, Claim claim);
    }
    public interface IUserLoginStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task AddLoginAsync(TUser user, UserLoginInfo login);
        Task RemoveLoginAsync(TUser user, UserLoginInfo login);
        Task<IList<UserLoginInfo>> GetLoginsAsync(TUser user);
        Task<TUser> FindAsync(UserLoginInfo login);
    }
    /// <summary>
    /// The real IUserEmailStore also declares SetEmailAsync. This stub has no way to change a
    /// user's email through the store.
    /// </summary>
    public interface IUserEmailStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<string> GetEmailAsync(TUser user);
        Task<bool> GetEmailConfirmedAsync(TUser user);
        Task SetEmailConfirmedAsync(TUser user, bool confirmed);
        Task<TUser> FindByEmailAsync(string email);
    }
    public interface IUserPhoneNumberStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetPhoneNumberAsync(TUser user, string phoneNumber);
        Task<string> GetPhoneNumberAsync(TUser user);
        Task<bool> GetPhoneNumberConfirmedAsync(TUser user);
        Task SetPhoneNumberConfirmedAsync(TUser user, bool confirmed);
    }
    public interface IUserTwoFactorStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetTwoFactorEnabledAsync(TUser user, bool enabled);
        Task<bool> GetTwoFactorEnabledAsync(TUser user);
    }
    public interface IUserLockoutStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<DateTimeOffset> GetLockoutEndDateAsync(TUser user);
        Task SetLockoutEndDateAsync(TUser user, DateTimeOffset lockoutEnd);
        Task<int> IncrementAccessFailedCountAsync(TUser user);
        Task ResetAccessFailedCountAsync(TUser user);
        Task<int> GetAccessFailedCountAsync(TUser user);
        Task<bool> GetLockoutEnabledAsync(TUser user);
        Task SetLockoutEnabledAsync(TUser user, bool enabled);
    }

    /// <summary>
    /// The real IRoleStore also declares UpdateAsync, DeleteAsync and FindByIdAsync. This stub
    /// keeps only creation and lookup by name.
    /// </summary>
    public interface IRoleStore<TRole, in TKey> : IDisposable where TRole : IRole<TKey>
    {
        Task CreateAsync(TRole role);
        Task<TRole> FindByNameAsync(string roleName);
    }

    /// <summary>
    /// The real UserManager does its work in async instance methods such as CreateAsync and
    /// FindByIdAsync, and the synchronous extension methods wrap those. In this stub the async
    /// methods are absent, and the extensions in UserManagerExtensions call the store directly.
    /// </summary>
    public class UserManager<TUser, TKey> : IDisposable where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        private readonly Dictionary<string, IUserTokenProvider<TUser, TKey>> _factors = new Dictionary<string, IUserTokenProvider<TUser, TKey>>();

        /// <summary>
        /// The real constructor also sets a ClaimsIdentityFactory. This stub has no such property,
        /// and UserManagerExtensions.CreateIdentity builds the claims itself.
        /// </summary>
        public UserManager(IUserStore<TUser, TKey> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            UserValidator = new UserValidator<TUser, TKey>(this);
            PasswordHasher = new PasswordHasher();
            DefaultAccountLockoutTimeSpan = TimeSpan.Zero;
        }

        protected internal IUserStore<TUser, TKey> Store { get; set; }
        public IPasswordHasher PasswordHasher { get; set; }
        public IIdentityValidator<TUser> UserValidator { get; set; }
        public IIdentityValidator<string> PasswordValidator { get; set; }
        public IIdentityMessageService EmailService { get; set; }
        public IIdentityMessageService SmsService { get; set; }
        public IUserTokenProvider<TUser, TKey> UserTokenProvider { get; set; }
        public bool UserLockoutEnabledByDefault { get; set; }
        public int MaxFailedAccessAttemptsBeforeLockout { get; set; }
        public TimeSpan DefaultAccountLockoutTimeSpan { get; set; }

        public virtual bool SupportsUserSecurityStamp => Store is IUserSecurityStampStore<TUser, TKey>;
        public virtual bool SupportsUserRole => Store is IUserRoleStore<TUser, TKey>;
        public virtual bool SupportsUserClaim => Store is IUserClaimStore<TUser, TKey>;
        public virtual bool SupportsUserLockout => Store is IUserLockoutStore<TUser, TKey>;
        public virtual IQueryable<TUser> Users => Of<IQueryableUserStore<TUser, TKey>>().Users;

        internal T Of<T>() where T : class
        {
            return Store as T ?? throw new NotSupportedException("Store does not implement " + typeof(T).Name + ".");
        }
        internal IUserEmailStore<TUser, TKey> GetEmailStore() { return Of<IUserEmailStore<TUser, TKey>>(); }
        internal IUserPasswordStore<TUser, TKey> PasswordStore => Of<IUserPasswordStore<TUser, TKey>>();
        internal IUserPhoneNumberStore<TUser, TKey> PhoneStore => Of<IUserPhoneNumberStore<TUser, TKey>>();
        internal IUserTwoFactorStore<TUser, TKey> TwoFactorStore => Of<IUserTwoFactorStore<TUser, TKey>>();
        internal IUserLoginStore<TUser, TKey> LoginStore => Of<IUserLoginStore<TUser, TKey>>();
        internal IUserClaimStore<TUser, TKey> ClaimStore => Of<IUserClaimStore<TUser, TKey>>();
        internal IUserRoleStore<TUser, TKey> RoleStore => Of<IUserRoleStore<TUser, TKey>>();
        private IUserLockoutStore<TUser, TKey> LockoutStore => Of<IUserLockoutStore<TUser, TKey>>();

        internal TUser Require(TKey userId)
        {
            return this.FindById(userId) ?? throw new InvalidOperationException($"UserId not found.");
        }

        private static string NewStamp() { return Guid.NewGuid().ToString(); }

        internal void UpdateStampInternal(TUser user)
        {
            if (SupportsUserSecurityStamp) Of<IUserSecurityStampStore<TUser, TKey>>().SetSecurityStampAsync(user, NewStamp()).Sync();
        }

        internal IdentityResult UpdatePasswordInternal(TUser user, string newPassword)
        {
            if (PasswordValidator != null)
            {
                var result = PasswordValidator.ValidateAsync(newPassword).Sync();
                if (!result.Succeeded) return result;
            }
            PasswordStore.SetPasswordHashAsync(user, PasswordHasher.HashPassword(newPassword)).Sync();
            UpdateStampInternal(user);
            return IdentityResult.Success;
        }

        internal string GetSecurityStamp(TKey userId) { return Of<IUserSecurityStampStore<TUser, TKey>>().GetSecurityStampAsync(Require(userId)).Sync(); }
        internal string GetEmail(TKey userId) { return GetEmailStore().GetEmailAsync(Require(userId)).Sync(); }
        internal bool IsPhoneNumberConfirmed(TKey userId) { return PhoneStore.GetPhoneNumberConfirmedAsync(Require(userId)).Sync(); }

        // tokens
        internal string GenerateUserToken(string purpose, TKey userId)
        {
            if (UserTokenProvider == null) throw new NotSupportedException("No IUserTokenProvider is registered.");
            var user = Require(userId);
            return AsyncHelper.RunSync(() => UserTokenProvider.GenerateAsync(purpose, this, user));
        }

        internal bool VerifyUserToken(TKey userId, string purpose, string token)
        {
            if (UserTokenProvider == null) throw new NotSupportedException("No IUserTokenProvider is registered.");
            var user = this.FindById(userId);
            return user != null && AsyncHelper.RunSync(() => UserTokenProvider.ValidateAsync(purpose, token, this, user));
        }

        // two factor
        public virtual void RegisterTwoFactorProvider(string twoFactorProvider, IUserTokenProvider<TUser, TKey> provider) { _factors[twoFactorProvider] = provider; }

        internal IList<string> GetValidTwoFactorProviders(TKey userId)
        {
            var user = Require(userId);
            return _factors.Where(f => AsyncHelper.RunSync(() => f.Value.IsValidProviderForUserAsync(this, user))).Select(f => f.Key).ToList();
        }

        // lockout
        public bool IsLockedOut(TKey userId)
        {
            var user = Require(userId);
            return LockoutStore.GetLockoutEnabledAsync(user).Sync() && LockoutStore.GetLockoutEndDateAsync(user).Sync() >= DateTimeOffset.UtcNow;
        }

        /// <summary>Counts a failed attempt; at the limit the account is locked for DefaultAccountLockoutTimeSpan and the count starts again.</summary>
        public IdentityResult AccessFailed(TKey userId)
        {
            var user = Require(userId);
            int count = LockoutStore.IncrementAccessFailedCountAsync(user).Sync();
            if (count >= MaxFailedAccessAttemptsBeforeLockout)
            {
                LockoutStore.SetLockoutEndDateAsync(user, DateTimeOffset.UtcNow.Add(DefaultAccountLockoutTimeSpan)).Sync();
                LockoutStore.ResetAccessFailedCountAsync(user).Sync();
            }
            return this.Update(user);
        }

        public IdentityResult ResetAccessFailedCount(TKey userId)
        {
            var user = Require(userId);
            if (LockoutStore.GetAccessFailedCountAsync(user).Sync() == 0) return IdentityResult.Success;
            LockoutStore.ResetAccessFailedCountAsync(user).Sync();
            return this.Update(user);
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { if (disposing) Store?.Dispose(); }
    }

    public class UserManager<TUser> : UserManager<TUser, string> where TUser : class, IUser<string>
    {
        public UserManager(IUserStore<TUser> store) : base(store) { }
    }

    public class RoleManager<TRole, TKey> : IDisposable where TRole : class, IRole<TKey> where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Unlike the real RoleManager, this constructor does not throw ArgumentNullException for a
        /// null store. A null store fails only later, for instance with NullReferenceException in
        /// Dispose or when a role is created. The real constructor also sets a RoleValidator, while
        /// here the same name checks are written inline in RoleManagerExtensions.Create.
        /// </summary>
        public RoleManager(IRoleStore<TRole, TKey> store) { Store = store; }
        protected internal IRoleStore<TRole, TKey> Store { get; }
        public void Dispose() { Store.Dispose(); }
    }

    public class RoleManager<TRole> : RoleManager<TRole, string> where TRole : class, IRole<string>
    {
        public RoleManager(IRoleStore<TRole, string> store) : base(store) { }
    }

    /// <summary>The user manager's work, done synchronously against its store.</summary>
    public static class UserManagerExtensions
    {
        internal const string IdentityProviderClaimType = "http://schemas.microsoft.com/accesscontrolservice/2010/07/claims/identityprovider";
        internal const string DefaultIdentityProviderClaimValue = "ASP.NET Identity";
        internal const string SecurityStampClaimType = "AspNet.Identity.SecurityStamp";

        public static ClaimsIdentity CreateIdentity<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user, string authenticationType) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var id = new ClaimsIdentity(authenticationType, ClaimTypes.Name, ClaimTypes.Role);
            id.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString(), ClaimValueTypes.String));
            id.AddClaim(new Claim(ClaimTypes.Name, user.UserName, ClaimValueTypes.String));
            id.AddClaim(new Claim(IdentityProviderClaimType, DefaultIdentityProviderClaimValue, ClaimValueTypes.String));
            if (m.SupportsUserSecurityStamp) id.AddClaim(new Claim(SecurityStampClaimType, m.GetSecurityStamp(user.Id) ?? ""));
            if (m.SupportsUserRole)
            {
                foreach (string role in m.GetRoles(user.Id)) id.AddClaim(new Claim(ClaimTypes.Role, role, ClaimValueTypes.String));
            }
            if (m.SupportsUserClaim) id.AddClaims(m.GetClaims(user.Id));
            return id;
        }

        public static TUser FindById<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.Store.FindByIdAsync(userId).Sync(); }
        public static TUser FindByName<TUser, TKey>(this UserManager<TUser, TKey> m, string userName) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.Store.FindByNameAsync(userName).Sync(); }
        public static TUser FindByEmail<TUser, TKey>(this UserManager<TUser, TKey> m, string email) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.GetEmailStore().FindByEmailAsync(email).Sync(); }
        public static TUser Find<TUser, TKey>(this UserManager<TUser, TKey> m, UserLoginInfo login) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.LoginStore.FindAsync(login).Sync(); }

        public static IdentityResult Create<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            m.UpdateStampInternal(user);
            var result = m.UserValidator.ValidateAsync(user).Sync();
            if (!result.Succeeded) return result;
            if (m.UserLockoutEnabledByDefault && m.SupportsUserLockout) m.Of<IUserLockoutStore<TUser, TKey>>().SetLockoutEnabledAsync(user, true).Sync();
            m.Store.CreateAsync(user).Sync();
            return IdentityResult.Success;
        }

        public static IdentityResult Create<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user, string password) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var result = m.UpdatePasswordInternal(user, password);
            return result.Succeeded ? m.Create(user) : result;
        }

        public static IdentityResult Update<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var result = m.UserValidator.ValidateAsync(user).Sync();
            if (!result.Succeeded) return result;
            m.Store.UpdateAsync(user).Sync();
            return IdentityResult.Success;
        }

        public static IdentityResult Delete<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { m.Store.DeleteAsync(user).Sync(); return IdentityResult.Success; }

        // passwords
        public static bool CheckPassword<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user, string password) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            if (user == null) return false;
            string hash = m.PasswordStore.GetPasswordHashAsync(user).Sync();
            return m.PasswordHasher.VerifyHashedPassword(hash, password) != PasswordVerificationResult.Failed;
        }

        public static bool HasPassword<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.PasswordStore.HasPasswordAsync(m.Require(userId)).Sync(); }

        public static IdentityResult AddPassword<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string password) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            if (m.PasswordStore.GetPasswordHashAsync(user).Sync() != null) return IdentityResult.Failed("User already has a password set.");
            var result = m.UpdatePasswordInternal(user, password);
            return result.Succeeded ? m.Update(user) : result;
        }

        public static IdentityResult ChangePassword<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string currentPassword, string newPassword) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            if (!m.CheckPassword(user, currentPassword)) return IdentityResult.Failed("Incorrect password.");
            var result = m.UpdatePasswordInternal(user, newPassword);
            return result.Succeeded ? m.Update(user) : result;
        }

        public static IdentityResult ResetPassword<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string token, string newPassword) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            if (!m.VerifyUserToken(userId, "ResetPassword", token)) return IdentityResult.Failed("Invalid token.");
            var result = m.UpdatePasswordInternal(user, newPassword);
            return result.Succeeded ? m.Update(user) : result;
        }

        // tokens and email
        public static string GeneratePasswordResetToken<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.GenerateUserToken("ResetPassword", userId); }
        public static string GenerateEmailConfirmationToken<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.GenerateUserToken("Confirmation", userId); }

        public static IdentityResult ConfirmEmail<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string token) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            if (!m.VerifyUserToken(userId, "Confirmation", token)) return IdentityResult.Failed("Invalid token.");
            m.GetEmailStore().SetEmailConfirmedAsync(user, true).Sync();
            return m.Update(user);
        }

        public static bool IsEmailConfirmed<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.GetEmailStore().GetEmailConfirmedAsync(m.Require(userId)).Sync(); }

        // phone
        public static string GetPhoneNumber<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.PhoneStore.GetPhoneNumberAsync(m.Require(userId)).Sync(); }

        public static IdentityResult SetPhoneNumber<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string phoneNumber) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            m.PhoneStore.SetPhoneNumberAsync(user, phoneNumber).Sync();
            m.PhoneStore.SetPhoneNumberConfirmedAsync(user, false).Sync();
            m.UpdateStampInternal(user);
            return m.Update(user);
        }

        public static string GenerateChangePhoneNumberToken<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string phoneNumber) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            return new TotpSecurityStampBasedTokenProvider<TUser, TKey>().GenerateAsync("PhoneNumber:" + phoneNumber, m, user).Sync();
        }

        // two factor
        public static bool GetTwoFactorEnabled<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.TwoFactorStore.GetTwoFactorEnabledAsync(m.Require(userId)).Sync(); }

        public static IdentityResult SetTwoFactorEnabled<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, bool enabled) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            m.TwoFactorStore.SetTwoFactorEnabledAsync(user, enabled).Sync();
            m.UpdateStampInternal(user);
            return m.Update(user);
        }

        // logins
        public static IList<UserLoginInfo> GetLogins<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.LoginStore.GetLoginsAsync(m.Require(userId)).Sync(); }

        public static IdentityResult AddLogin<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, UserLoginInfo login) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            if (m.LoginStore.FindAsync(login).Sync() != null) return IdentityResult.Failed("A user with that external login already exists.");
            m.LoginStore.AddLoginAsync(user, login).Sync();
            return m.Update(user);
        }

        public static IdentityResult RemoveLogin<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, UserLoginInfo login) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            m.LoginStore.RemoveLoginAsync(user, login).Sync();
            m.UpdateStampInternal(user);
            return m.Update(user);
        }

        // claims
        public static IList<Claim> GetClaims<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.ClaimStore.GetClaimsAsync(m.Require(userId)).Sync(); }

        public static IdentityResult AddClaim<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, Claim claim) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            m.ClaimStore.AddClaimAsync(user, claim).Sync();
            return m.Update(user);
        }

        public static IdentityResult RemoveClaim<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, Claim claim) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            m.ClaimStore.RemoveClaimAsync(user, claim).Sync();
            return m.Update(user);
        }

        // roles
        public static IList<string> GetRoles<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.RoleStore.GetRolesAsync(m.Require(userId)).Sync(); }
        public static bool IsInRole<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string role) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.RoleStore.IsInRoleAsync(m.Require(userId), role).Sync(); }
        public static IdentityResult AddToRole<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string role) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return m.AddToRoles(userId, role); }

        public static IdentityResult AddToRoles<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, params string[] roles) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            var current = m.RoleStore.GetRolesAsync(user).Sync();
            foreach (string role in roles)
            {
                if (current.Contains(role, StringComparer.OrdinalIgnoreCase)) return IdentityResult.Failed("User already in role.");
                m.RoleStore.AddToRoleAsync(user, role).Sync();
            }
            return m.Update(user);
        }

        public static IdentityResult RemoveFromRole<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string role) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
        {
            var user = m.Require(userId);
            if (!m.RoleStore.IsInRoleAsync(user, role).Sync()) return IdentityResult.Failed("User is not in role.");
            m.RoleStore.RemoveFromRoleAsync(user, role).Sync();
            return m.Update(user);
        }
    }

    /// <summary>The role manager's work, done synchronously against its store.</summary>
    public static class RoleManagerExtensions
    {
        public static IdentityResult Create<TRole, TKey>(this RoleManager<TRole, TKey> m, TRole role) where TRole : class, IRole<TKey> where TKey : IEquatable<TKey>
        {
            if (string.IsNullOrWhiteSpace(role.Name)) return IdentityResult.Failed("Name cannot be null or empty.");
            if (m.RoleExists(role.Name)) return IdentityResult.Failed($"Name {role.Name} is already taken.");
            m.Store.CreateAsync(role).Sync();
            return IdentityResult.Success;
        }

        public static TRole FindByName<TRole, TKey>(this RoleManager<TRole, TKey> m, string roleName) where TRole : class, IRole<TKey> where TKey : IEquatable<TKey> { return m.Store.FindByNameAsync(roleName).Sync(); }
        public static bool RoleExists<TRole, TKey>(this RoleManager<TRole, TKey> m, string roleName) where TRole : class, IRole<TKey> where TKey : IEquatable<TKey> { return m.FindByName(roleName) != null; }
    }
}
