// Stand-in for Microsoft.AspNet.Identity.Core: the store interfaces, UserManager and RoleManager, and their synchronous extension methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IUser<out TKey> { TKey Id { get; } string UserName { get; set; } }
    public interface IUser : IUser<string> { }
    public interface IRole<out TKey> { TKey Id { get; } string Name { get; set; } }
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
    public interface IUserEmailStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetEmailAsync(TUser user, string email);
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

    public interface IRoleStore<TRole, in TKey> : IDisposable where TRole : IRole<TKey>
    {
        Task CreateAsync(TRole role);
        Task<TRole> FindByNameAsync(string roleName);
    }

    public class UserManager<TUser, TKey> : IDisposable where TUser : class, IUser<TKey> where TKey : IEquatable<TKey>
    {
        private readonly Dictionary<string, IUserTokenProvider<TUser, TKey>> _factors = new Dictionary<string, IUserTokenProvider<TUser, TKey>>();

        public UserManager(IUserStore<TUser, TKey> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            UserValidator = new UserValidator<TUser, TKey>(this);
            PasswordHasher = new PasswordHasher();
            ClaimsIdentityFactory = new ClaimsIdentityFactory<TUser, TKey>();
            DefaultAccountLockoutTimeSpan = TimeSpan.Zero;
        }

        protected internal IUserStore<TUser, TKey> Store { get; set; }
        public IPasswordHasher PasswordHasher { get; set; }
        public IIdentityValidator<TUser> UserValidator { get; set; }
        public IIdentityValidator<string> PasswordValidator { get; set; }
        public ClaimsIdentityFactory<TUser, TKey> ClaimsIdentityFactory { get; set; }
        public IIdentityMessageService EmailService { get; set; }
        public IIdentityMessageService SmsService { get; set; }
        public IUserTokenProvider<TUser, TKey> UserTokenProvider { get; set; }
        public bool UserLockoutEnabledByDefault { get; set; }
        public int MaxFailedAccessAttemptsBeforeLockout { get; set; }
        public TimeSpan DefaultAccountLockoutTimeSpan { get; set; }
        public IDictionary<string, IUserTokenProvider<TUser, TKey>> TwoFactorProviders => _factors;

        public virtual bool SupportsUserSecurityStamp => Store is IUserSecurityStampStore<TUser, TKey>;
        public virtual bool SupportsUserRole => Store is IUserRoleStore<TUser, TKey>;
        public virtual bool SupportsUserClaim => Store is IUserClaimStore<TUser, TKey>;
        public virtual bool SupportsUserLockout => Store is IUserLockoutStore<TUser, TKey>;
        public virtual IQueryable<TUser> Users => Of<IQueryableUserStore<TUser, TKey>>().Users;

        private T Of<T>() where T : class
        {
            return Store as T ?? throw new NotSupportedException("Store does not implement " + typeof(T).Name + ".");
        }
        internal IUserEmailStore<TUser, TKey> GetEmailStore() { return Of<IUserEmailStore<TUser, TKey>>(); }

        private async Task<TUser> Require(TKey userId)
        {
            return await FindByIdAsync(userId) ?? throw new InvalidOperationException($"UserId not found.");
        }

        private static string NewStamp() { return Guid.NewGuid().ToString(); }

        private async Task UpdateStampInternal(TUser user)
        {
            if (SupportsUserSecurityStamp) await Of<IUserSecurityStampStore<TUser, TKey>>().SetSecurityStampAsync(user, NewStamp());
        }

        public virtual Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType) { return ClaimsIdentityFactory.CreateAsync(this, user, authenticationType); }

        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            await UpdateStampInternal(user);
            var result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded) return result;
            if (UserLockoutEnabledByDefault && SupportsUserLockout) await Of<IUserLockoutStore<TUser, TKey>>().SetLockoutEnabledAsync(user, true);
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            var result = await UpdatePasswordInternal(user, password);
            return result.Succeeded ? await CreateAsync(user) : result;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            var result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded) return result;
            await Store.UpdateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> DeleteAsync(TUser user) { await Store.DeleteAsync(user); return IdentityResult.Success; }
        public virtual Task<TUser> FindByIdAsync(TKey userId) { return Store.FindByIdAsync(userId); }
        public virtual Task<TUser> FindByNameAsync(string userName) { return Store.FindByNameAsync(userName); }
        public virtual Task<TUser> FindByEmailAsync(string email) { return GetEmailStore().FindByEmailAsync(email); }
        public virtual Task<TUser> FindAsync(UserLoginInfo login) { return Of<IUserLoginStore<TUser, TKey>>().FindAsync(login); }

        public virtual async Task<TUser> FindAsync(string userName, string password)
        {
            var user = await FindByNameAsync(userName);
            return user != null && await CheckPasswordAsync(user, password) ? user : null;
        }

        // passwords
        private async Task<IdentityResult> UpdatePasswordInternal(TUser user, string newPassword)
        {
            if (PasswordValidator != null)
            {
                var result = await PasswordValidator.ValidateAsync(newPassword);
                if (!result.Succeeded) return result;
            }
            await Of<IUserPasswordStore<TUser, TKey>>().SetPasswordHashAsync(user, PasswordHasher.HashPassword(newPassword));
            await UpdateStampInternal(user);
            return IdentityResult.Success;
        }

        public virtual async Task<bool> CheckPasswordAsync(TUser user, string password)
        {
            if (user == null) return false;
            string hash = await Of<IUserPasswordStore<TUser, TKey>>().GetPasswordHashAsync(user);
            var result = PasswordHasher.VerifyHashedPassword(hash, password);
            if (result == PasswordVerificationResult.SuccessRehashNeeded)
            {
                await Of<IUserPasswordStore<TUser, TKey>>().SetPasswordHashAsync(user, PasswordHasher.HashPassword(password));
                await Store.UpdateAsync(user);
            }
            return result != PasswordVerificationResult.Failed;
        }

        public virtual async Task<bool> HasPasswordAsync(TKey userId) { return await Of<IUserPasswordStore<TUser, TKey>>().HasPasswordAsync(await Require(userId)); }

        public virtual async Task<IdentityResult> AddPasswordAsync(TKey userId, string password)
        {
            var user = await Require(userId);
            if (await Of<IUserPasswordStore<TUser, TKey>>().GetPasswordHashAsync(user) != null) return IdentityResult.Failed("User already has a password set.");
            var result = await UpdatePasswordInternal(user, password);
            return result.Succeeded ? await UpdateAsync(user) : result;
        }

        public virtual async Task<IdentityResult> ChangePasswordAsync(TKey userId, string currentPassword, string newPassword)
        {
            var user = await Require(userId);
            if (!await CheckPasswordAsync(user, currentPassword)) return IdentityResult.Failed("Incorrect password.");
            var result = await UpdatePasswordInternal(user, newPassword);
            return result.Succeeded ? await UpdateAsync(user) : result;
        }

        public virtual async Task<IdentityResult> ResetPasswordAsync(TKey userId, string token, string newPassword)
        {
            var user = await Require(userId);
            if (!await VerifyUserTokenAsync(userId, "ResetPassword", token)) return IdentityResult.Failed("Invalid token.");
            var result = await UpdatePasswordInternal(user, newPassword);
            return result.Succeeded ? await UpdateAsync(user) : result;
        }

        // security stamp
        public virtual async Task<string> GetSecurityStampAsync(TKey userId) { return await Of<IUserSecurityStampStore<TUser, TKey>>().GetSecurityStampAsync(await Require(userId)); }

        // tokens
        public virtual async Task<string> GenerateUserTokenAsync(string purpose, TKey userId)
        {
            if (UserTokenProvider == null) throw new NotSupportedException("No IUserTokenProvider is registered.");
            return await UserTokenProvider.GenerateAsync(purpose, this, await Require(userId));
        }

        public virtual async Task<bool> VerifyUserTokenAsync(TKey userId, string purpose, string token)
        {
            if (UserTokenProvider == null) throw new NotSupportedException("No IUserTokenProvider is registered.");
            var user = await FindByIdAsync(userId);
            return user != null && await UserTokenProvider.ValidateAsync(purpose, token, this, user);
        }

        public virtual Task<string> GeneratePasswordResetTokenAsync(TKey userId) { return GenerateUserTokenAsync("ResetPassword", userId); }
        public virtual Task<string> GenerateEmailConfirmationTokenAsync(TKey userId) { return GenerateUserTokenAsync("Confirmation", userId); }

        public virtual async Task<IdentityResult> ConfirmEmailAsync(TKey userId, string token)
        {
            var user = await Require(userId);
            if (!await VerifyUserTokenAsync(userId, "Confirmation", token)) return IdentityResult.Failed("Invalid token.");
            await GetEmailStore().SetEmailConfirmedAsync(user, true);
            return await UpdateAsync(user);
        }

        // email
        public virtual async Task<string> GetEmailAsync(TKey userId) { return await GetEmailStore().GetEmailAsync(await Require(userId)); }
        public virtual async Task<bool> IsEmailConfirmedAsync(TKey userId) { return await GetEmailStore().GetEmailConfirmedAsync(await Require(userId)); }

        // phone
        private IUserPhoneNumberStore<TUser, TKey> PhoneStore => Of<IUserPhoneNumberStore<TUser, TKey>>();
        public virtual async Task<string> GetPhoneNumberAsync(TKey userId) { return await PhoneStore.GetPhoneNumberAsync(await Require(userId)); }
        public virtual async Task<bool> IsPhoneNumberConfirmedAsync(TKey userId) { return await PhoneStore.GetPhoneNumberConfirmedAsync(await Require(userId)); }

        public virtual async Task<IdentityResult> SetPhoneNumberAsync(TKey userId, string phoneNumber)
        {
            var user = await Require(userId);
            await PhoneStore.SetPhoneNumberAsync(user, phoneNumber);
            await PhoneStore.SetPhoneNumberConfirmedAsync(user, false);
            await UpdateStampInternal(user);
            return await UpdateAsync(user);
        }

        public virtual async Task<string> GenerateChangePhoneNumberTokenAsync(TKey userId, string phoneNumber)
        {
            var user = await Require(userId);
            return await new TotpSecurityStampBasedTokenProvider<TUser, TKey>().GenerateAsync("PhoneNumber:" + phoneNumber, this, user);
        }

        // two factor
        public virtual void RegisterTwoFactorProvider(string twoFactorProvider, IUserTokenProvider<TUser, TKey> provider) { _factors[twoFactorProvider] = provider; }

        public virtual async Task<IList<string>> GetValidTwoFactorProvidersAsync(TKey userId)
        {
            var user = await Require(userId);
            var list = new List<string>();
            foreach (var f in _factors) if (await f.Value.IsValidProviderForUserAsync(this, user)) list.Add(f.Key);
            return list;
        }

        public virtual async Task<bool> GetTwoFactorEnabledAsync(TKey userId) { return await Of<IUserTwoFactorStore<TUser, TKey>>().GetTwoFactorEnabledAsync(await Require(userId)); }

        public virtual async Task<IdentityResult> SetTwoFactorEnabledAsync(TKey userId, bool enabled)
        {
            var user = await Require(userId);
            await Of<IUserTwoFactorStore<TUser, TKey>>().SetTwoFactorEnabledAsync(user, enabled);
            await UpdateStampInternal(user);
            return await UpdateAsync(user);
        }

        // messages
        public virtual async Task SendEmailAsync(TKey userId, string subject, string body)
        {
            if (EmailService != null) await EmailService.SendAsync(new IdentityMessage { Destination = await GetEmailAsync(userId), Subject = subject, Body = body });
        }

        public virtual async Task SendSmsAsync(TKey userId, string message)
        {
            if (SmsService != null) await SmsService.SendAsync(new IdentityMessage { Destination = await GetPhoneNumberAsync(userId), Body = message });
        }

        // logins
        private IUserLoginStore<TUser, TKey> LoginStore => Of<IUserLoginStore<TUser, TKey>>();
        public virtual async Task<IList<UserLoginInfo>> GetLoginsAsync(TKey userId) { return await LoginStore.GetLoginsAsync(await Require(userId)); }

        public virtual async Task<IdentityResult> AddLoginAsync(TKey userId, UserLoginInfo login)
        {
            var user = await Require(userId);
            if (await LoginStore.FindAsync(login) != null) return IdentityResult.Failed("A user with that external login already exists.");
            await LoginStore.AddLoginAsync(user, login);
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveLoginAsync(TKey userId, UserLoginInfo login)
        {
            var user = await Require(userId);
            await LoginStore.RemoveLoginAsync(user, login);
            await UpdateStampInternal(user);
            return await UpdateAsync(user);
        }

        // claims
        private IUserClaimStore<TUser, TKey> ClaimStore => Of<IUserClaimStore<TUser, TKey>>();
        public virtual async Task<IList<Claim>> GetClaimsAsync(TKey userId) { return await ClaimStore.GetClaimsAsync(await Require(userId)); }

        public virtual async Task<IdentityResult> AddClaimAsync(TKey userId, Claim claim)
        {
            var user = await Require(userId);
            await ClaimStore.AddClaimAsync(user, claim);
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveClaimAsync(TKey userId, Claim claim)
        {
            var user = await Require(userId);
            await ClaimStore.RemoveClaimAsync(user, claim);
            return await UpdateAsync(user);
        }

        // roles
        private IUserRoleStore<TUser, TKey> RoleStore => Of<IUserRoleStore<TUser, TKey>>();
        public virtual async Task<IList<string>> GetRolesAsync(TKey userId) { return await RoleStore.GetRolesAsync(await Require(userId)); }
        public virtual async Task<bool> IsInRoleAsync(TKey userId, string role) { return await RoleStore.IsInRoleAsync(await Require(userId), role); }

        public virtual async Task<IdentityResult> AddToRoleAsync(TKey userId, string role) { return await AddToRolesAsync(userId, role); }

        public virtual async Task<IdentityResult> AddToRolesAsync(TKey userId, params string[] roles)
        {
            var user = await Require(userId);
            var current = await RoleStore.GetRolesAsync(user);
            foreach (string role in roles)
            {
                if (current.Contains(role, StringComparer.OrdinalIgnoreCase)) return IdentityResult.Failed("User already in role.");
                await RoleStore.AddToRoleAsync(user, role);
            }
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveFromRoleAsync(TKey userId, string role)
        {
            var user = await Require(userId);
            if (!await RoleStore.IsInRoleAsync(user, role)) return IdentityResult.Failed("User is not in role.");
            await RoleStore.RemoveFromRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        // lockout
        private IUserLockoutStore<TUser, TKey> LockoutStore => Of<IUserLockoutStore<TUser, TKey>>();

        public virtual async Task<bool> IsLockedOutAsync(TKey userId)
        {
            var user = await Require(userId);
            return await LockoutStore.GetLockoutEnabledAsync(user) && await LockoutStore.GetLockoutEndDateAsync(user) >= DateTimeOffset.UtcNow;
        }



        /// <summary>Counts a failed attempt; at the limit the account is locked for DefaultAccountLockoutTimeSpan and the count starts again.</summary>
        public virtual async Task<IdentityResult> AccessFailedAsync(TKey userId)
        {
            var user = await Require(userId);
            int count = await LockoutStore.IncrementAccessFailedCountAsync(user);
            if (count >= MaxFailedAccessAttemptsBeforeLockout)
            {
                await LockoutStore.SetLockoutEndDateAsync(user, DateTimeOffset.UtcNow.Add(DefaultAccountLockoutTimeSpan));
                await LockoutStore.ResetAccessFailedCountAsync(user);
            }
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> ResetAccessFailedCountAsync(TKey userId)
        {
            var user = await Require(userId);
            if (await LockoutStore.GetAccessFailedCountAsync(user) == 0) return IdentityResult.Success;
            await LockoutStore.ResetAccessFailedCountAsync(user);
            return await UpdateAsync(user);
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
        public RoleManager(IRoleStore<TRole, TKey> store) { Store = store; }
        protected IRoleStore<TRole, TKey> Store { get; }

        public virtual async Task<IdentityResult> CreateAsync(TRole role)
        {
            if (string.IsNullOrWhiteSpace(role.Name)) return IdentityResult.Failed("Name cannot be null or empty.");
            if (await RoleExistsAsync(role.Name)) return IdentityResult.Failed($"Name {role.Name} is already taken.");
            await Store.CreateAsync(role);
            return IdentityResult.Success;
        }

        public virtual Task<TRole> FindByNameAsync(string roleName) { return Store.FindByNameAsync(roleName); }
        public virtual async Task<bool> RoleExistsAsync(string roleName) { return await FindByNameAsync(roleName) != null; }
        public void Dispose() { Store.Dispose(); }
    }

    public class RoleManager<TRole> : RoleManager<TRole, string> where TRole : class, IRole<string>
    {
        public RoleManager(IRoleStore<TRole, string> store) : base(store) { }
    }

    public static class UserManagerExtensions
    {
        public static ClaimsIdentity CreateIdentity<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user, string authenticationType) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.CreateIdentityAsync(user, authenticationType)); }
        public static TUser FindById<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.FindByIdAsync(userId)); }
        public static TUser FindByName<TUser, TKey>(this UserManager<TUser, TKey> m, string userName) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.FindByNameAsync(userName)); }
        public static TUser FindByEmail<TUser, TKey>(this UserManager<TUser, TKey> m, string email) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.FindByEmailAsync(email)); }
        public static TUser Find<TUser, TKey>(this UserManager<TUser, TKey> m, string userName, string password) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.FindAsync(userName, password)); }
        public static TUser Find<TUser, TKey>(this UserManager<TUser, TKey> m, UserLoginInfo login) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.FindAsync(login)); }
        public static IdentityResult Create<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.CreateAsync(user)); }
        public static IdentityResult Create<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user, string password) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.CreateAsync(user, password)); }
        public static IdentityResult Update<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.UpdateAsync(user)); }
        public static IdentityResult Delete<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.DeleteAsync(user)); }
        public static bool CheckPassword<TUser, TKey>(this UserManager<TUser, TKey> m, TUser user, string password) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.CheckPasswordAsync(user, password)); }
        public static bool HasPassword<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.HasPasswordAsync(userId)); }
        public static IdentityResult AddPassword<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string password) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.AddPasswordAsync(userId, password)); }
        public static IdentityResult ChangePassword<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string currentPassword, string newPassword) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.ChangePasswordAsync(userId, currentPassword, newPassword)); }
        public static IdentityResult ResetPassword<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string token, string newPassword) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.ResetPasswordAsync(userId, token, newPassword)); }
        public static string GeneratePasswordResetToken<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.GeneratePasswordResetTokenAsync(userId)); }
        public static string GenerateEmailConfirmationToken<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.GenerateEmailConfirmationTokenAsync(userId)); }
        public static IdentityResult ConfirmEmail<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string token) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.ConfirmEmailAsync(userId, token)); }
        public static bool IsEmailConfirmed<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.IsEmailConfirmedAsync(userId)); }
        public static string GetPhoneNumber<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.GetPhoneNumberAsync(userId)); }
        public static IdentityResult SetPhoneNumber<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string phoneNumber) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.SetPhoneNumberAsync(userId, phoneNumber)); }
        public static string GenerateChangePhoneNumberToken<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string phoneNumber) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.GenerateChangePhoneNumberTokenAsync(userId, phoneNumber)); }
        public static bool GetTwoFactorEnabled<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.GetTwoFactorEnabledAsync(userId)); }
        public static IdentityResult SetTwoFactorEnabled<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, bool enabled) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.SetTwoFactorEnabledAsync(userId, enabled)); }
        public static IList<UserLoginInfo> GetLogins<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.GetLoginsAsync(userId)); }
        public static IdentityResult AddLogin<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, UserLoginInfo login) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.AddLoginAsync(userId, login)); }
        public static IdentityResult RemoveLogin<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, UserLoginInfo login) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.RemoveLoginAsync(userId, login)); }
        public static IList<Claim> GetClaims<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.GetClaimsAsync(userId)); }
        public static IdentityResult AddClaim<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, Claim claim) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.AddClaimAsync(userId, claim)); }
        public static IdentityResult RemoveClaim<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, Claim claim) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.RemoveClaimAsync(userId, claim)); }
        public static IList<string> GetRoles<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.GetRolesAsync(userId)); }
        public static bool IsInRole<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string role) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.IsInRoleAsync(userId, role)); }
        public static IdentityResult AddToRole<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string role) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.AddToRoleAsync(userId, role)); }
        public static IdentityResult AddToRoles<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, params string[] roles) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.AddToRolesAsync(userId, roles)); }
        public static IdentityResult RemoveFromRole<TUser, TKey>(this UserManager<TUser, TKey> m, TKey userId, string role) where TUser : class, IUser<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.RemoveFromRoleAsync(userId, role)); }
    }

    public static class RoleManagerExtensions
    {
        public static IdentityResult Create<TRole, TKey>(this RoleManager<TRole, TKey> m, TRole role) where TRole : class, IRole<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.CreateAsync(role)); }
        public static TRole FindByName<TRole, TKey>(this RoleManager<TRole, TKey> m, string roleName) where TRole : class, IRole<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.FindByNameAsync(roleName)); }
        public static bool RoleExists<TRole, TKey>(this RoleManager<TRole, TKey> m, string roleName) where TRole : class, IRole<TKey> where TKey : IEquatable<TKey> { return AsyncHelper.RunSync(() => m.RoleExistsAsync(roleName)); }
    }
}
