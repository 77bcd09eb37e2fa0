// Stand-in for Microsoft.AspNet.Identity.EntityFramework: users, roles, claims and logins as EF6 entities, the Identity DbContext and the EF stores.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Annotations;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUserRole
    {
        public virtual string UserId { get; set; }
        public virtual string RoleId { get; set; }
    }

    public class IdentityUserClaim
    {
        public virtual int Id { get; set; }
        public virtual string UserId { get; set; }
        public virtual string ClaimType { get; set; }
        public virtual string ClaimValue { get; set; }
    }

    public class IdentityUserLogin
    {
        public virtual string LoginProvider { get; set; }
        public virtual string ProviderKey { get; set; }
        public virtual string UserId { get; set; }
    }

    public class IdentityUser : IUser
    {
        /// <summary>
        /// Real IdentityUser also has a constructor that takes a user name. This stub has only the
        /// parameterless one, which sets Id to a new GUID string.
        /// </summary>
        public IdentityUser() { Id = Guid.NewGuid().ToString(); }

        public virtual string Id { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Email { get; set; }
        public virtual bool EmailConfirmed { get; set; }
        public virtual string PasswordHash { get; set; }
        public virtual string SecurityStamp { get; set; }
        public virtual string PhoneNumber { get; set; }
        public virtual bool PhoneNumberConfirmed { get; set; }
        public virtual bool TwoFactorEnabled { get; set; }
        public virtual DateTime? LockoutEndDateUtc { get; set; }
        public virtual bool LockoutEnabled { get; set; }
        public virtual int AccessFailedCount { get; set; }
        public virtual ICollection<IdentityUserRole> Roles { get; private set; } = new List<IdentityUserRole>();
        public virtual ICollection<IdentityUserClaim> Claims { get; private set; } = new List<IdentityUserClaim>();
        public virtual ICollection<IdentityUserLogin> Logins { get; private set; } = new List<IdentityUserLogin>();
    }

    public class IdentityRole : IRole
    {
        public IdentityRole() { Id = Guid.NewGuid().ToString(); }
        public IdentityRole(string roleName) : this() { Name = roleName; }

        public virtual string Id { get; set; }
        public virtual string Name { get; set; }
        public virtual ICollection<IdentityUserRole> Users { get; private set; } = new List<IdentityUserRole>();
    }

    /// <summary>The EF context holding the Identity tables (AspNetUsers, AspNetRoles, AspNetUserRoles, AspNetUserClaims, AspNetUserLogins).</summary>
    public class IdentityDbContext<TUser> : DbContext where TUser : IdentityUser
    {
        /// <summary>
        /// throwIfV1Schema is ignored here. In the real IdentityDbContext, passing true makes the
        /// constructor throw when the database holds the Identity 1.0 schema.
        /// </summary>
        public IdentityDbContext(string nameOrConnectionString, bool throwIfV1Schema) : base(nameOrConnectionString) { }

        public virtual IDbSet<TUser> Users { get; set; }
        public virtual IDbSet<IdentityRole> Roles { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            var user = modelBuilder.Entity<TUser>().ToTable("AspNetUsers");
            user.HasMany(u => u.Roles).WithRequired().HasForeignKey(ur => ur.UserId);
            user.HasMany(u => u.Claims).WithRequired().HasForeignKey(uc => uc.UserId);
            user.HasMany(u => u.Logins).WithRequired().HasForeignKey(ul => ul.UserId);
            user.Property(u => u.UserName).IsRequired().HasMaxLength(256)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName, new IndexAnnotation(new IndexAttribute("UserNameIndex") { IsUnique = true }));
            user.Property(u => u.Email).HasMaxLength(256);
            modelBuilder.Entity<IdentityUserRole>().HasKey(r => new { r.UserId, r.RoleId }).ToTable("AspNetUserRoles");
            modelBuilder.Entity<IdentityUserLogin>().HasKey(l => new { l.LoginProvider, l.ProviderKey, l.UserId }).ToTable("AspNetUserLogins");
            modelBuilder.Entity<IdentityUserClaim>().ToTable("AspNetUserClaims");
            var role = modelBuilder.Entity<IdentityRole>().ToTable("AspNetRoles");
            role.Property(r => r.Name).IsRequired().HasMaxLength(256)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName, new IndexAnnotation(new IndexAttribute("RoleNameIndex") { IsUnique = true }));
            role.HasMany(r => r.Users).WithRequired().HasForeignKey(ur => ur.RoleId);
        }
    }

    /// <summary>Keeps users, their roles, claims and logins in the EF context; each change is saved at once.</summary>
    public class UserStore<TUser> : IUserStore<TUser>, IQueryableUserStore<TUser, string>, IUserPasswordStore<TUser, string>, IUserSecurityStampStore<TUser, string>,
        IUserRoleStore<TUser, string>, IUserClaimStore<TUser, string>, IUserLoginStore<TUser, string>, IUserEmailStore<TUser, string>,
        IUserPhoneNumberStore<TUser, string>, IUserTwoFactorStore<TUser, string>, IUserLockoutStore<TUser, string>
        where TUser : IdentityUser
    {
        public UserStore(DbContext context) { Context = context ?? throw new ArgumentNullException(nameof(context)); AutoSaveChanges = true; }

        public DbContext Context { get; }
        public bool AutoSaveChanges { get; set; }
        public IQueryable<TUser> Users => Context.Set<TUser>();

        private DbSet<IdentityRole> RoleSet => Context.Set<IdentityRole>();
        private DbSet<IdentityUserRole> UserRoles => Context.Set<IdentityUserRole>();
        private DbSet<IdentityUserClaim> UserClaims => Context.Set<IdentityUserClaim>();
        private DbSet<IdentityUserLogin> UserLogins => Context.Set<IdentityUserLogin>();

        private Task Save() { if (AutoSaveChanges) Context.SaveChanges(); return Task.FromResult(0); }
        private static Task Done() { return Task.FromResult(0); }

        /// <summary>
        /// Unlike the real UserStore, no method in this stub checks for a null user or for a
        /// disposed store. A null user therefore fails with NullReferenceException, where the real
        /// store throws ArgumentNullException. Calls after Dispose run normally, where the real
        /// store throws ObjectDisposedException.
        /// </summary>
        public Task CreateAsync(TUser user) { Context.Set<TUser>().Add(user); return Save(); }
        public Task UpdateAsync(TUser user)
        {
            if (Context.Entry(user).State == EntityState.Detached) Context.Set<TUser>().Attach(user);
            Context.Entry(user).State = EntityState.Modified;
            return Save();
        }
        public Task DeleteAsync(TUser user) { Context.Set<TUser>().Remove(user); return Save(); }
        public Task<TUser> FindByIdAsync(string userId) { return Task.FromResult(Users.FirstOrDefault(u => u.Id == userId)); }
        public Task<TUser> FindByNameAsync(string userName)
        {
            string upper = (userName ?? "").ToUpper();
            return Task.FromResult(Users.FirstOrDefault(u => u.UserName.ToUpper() == upper));
        }

        public Task SetPasswordHashAsync(TUser user, string passwordHash) { user.PasswordHash = passwordHash; return Done(); }
        public Task<string> GetPasswordHashAsync(TUser user) { return Task.FromResult(user.PasswordHash); }
        public Task<bool> HasPasswordAsync(TUser user) { return Task.FromResult(user.PasswordHash != null); }
        public Task SetSecurityStampAsync(TUser user, string stamp) { user.SecurityStamp = stamp; return Done(); }
        public Task<string> GetSecurityStampAsync(TUser user) { return Task.FromResult(user.SecurityStamp); }

        private IdentityRole FindRole(string roleName)
        {
            string upper = (roleName ?? "").ToUpper();
            return RoleSet.FirstOrDefault(r => r.Name.ToUpper() == upper);
        }

        public Task AddToRoleAsync(TUser user, string roleName)
        {
            // A null or blank roleName is looked up like any other name and ends in
            // InvalidOperationException when no role matches. The real store throws
            // ArgumentException for such a name before looking anything up.
            var role = FindRole(roleName) ?? throw new InvalidOperationException($"Role {roleName} does not exist.");
            UserRoles.Add(new IdentityUserRole { UserId = user.Id, RoleId = role.Id });
            return Done();
        }

        public Task RemoveFromRoleAsync(TUser user, string roleName)
        {
            var role = FindRole(roleName);
            var link = role == null ? null : UserRoles.FirstOrDefault(ur => ur.UserId == user.Id && ur.RoleId == role.Id);
            if (link != null) UserRoles.Remove(link);
            return Done();
        }

        public Task<IList<string>> GetRolesAsync(TUser user)
        {
            IList<string> names = (from ur in UserRoles where ur.UserId == user.Id join r in RoleSet on ur.RoleId equals r.Id select r.Name).ToList();
            return Task.FromResult(names);
        }

        public Task<bool> IsInRoleAsync(TUser user, string roleName)
        {
            var role = FindRole(roleName);
            return Task.FromResult(role != null && UserRoles.Any(ur => ur.UserId == user.Id && ur.RoleId == role.Id));
        }

        public Task<IList<Claim>> GetClaimsAsync(TUser user)
        {
            IList<Claim> claims = UserClaims.Where(c => c.UserId == user.Id).ToList().Select(c => new Claim(c.ClaimType, c.ClaimValue)).ToList();
            return Task.FromResult(claims);
        }

        public Task AddClaimAsync(TUser user, Claim claim)
        {
            UserClaims.Add(new IdentityUserClaim { UserId = user.Id, ClaimType = claim.Type, ClaimValue = claim.Value });
            return Done();
        }

        public Task RemoveClaimAsync(TUser user, Claim claim)
        {
            foreach (var c in UserClaims.Where(c => c.UserId == user.Id && c.ClaimType == claim.Type && c.ClaimValue == claim.Value).ToList()) UserClaims.Remove(c);
            return Done();
        }

        public Task AddLoginAsync(TUser user, UserLoginInfo login)
        {
            UserLogins.Add(new IdentityUserLogin { UserId = user.Id, LoginProvider = login.LoginProvider, ProviderKey = login.ProviderKey });
            return Done();
        }

        public Task RemoveLoginAsync(TUser user, UserLoginInfo login)
        {
            var entry = UserLogins.FirstOrDefault(l => l.UserId == user.Id && l.LoginProvider == login.LoginProvider && l.ProviderKey == login.ProviderKey);
            if (entry != null) UserLogins.Remove(entry);
            return Done();
        }

        public Task<IList<UserLoginInfo>> GetLoginsAsync(TUser user)
        {
            IList<UserLoginInfo> logins = UserLogins.Where(l => l.UserId == user.Id).ToList().Select(l => new UserLoginInfo(l.LoginProvider, l.ProviderKey)).ToList();
            return Task.FromResult(logins);
        }

        public Task<TUser> FindAsync(UserLoginInfo login)
        {
            var entry = UserLogins.FirstOrDefault(l => l.LoginProvider == login.LoginProvider && l.ProviderKey == login.ProviderKey);
            return entry == null ? Task.FromResult<TUser>(null) : FindByIdAsync(entry.UserId);
        }

        public Task<string> GetEmailAsync(TUser user) { return Task.FromResult(user.Email); }
        public Task<bool> GetEmailConfirmedAsync(TUser user) { return Task.FromResult(user.EmailConfirmed); }
        public Task SetEmailConfirmedAsync(TUser user, bool confirmed) { user.EmailConfirmed = confirmed; return Done(); }
        public Task<TUser> FindByEmailAsync(string email)
        {
            string upper = (email ?? "").ToUpper();
            return Task.FromResult(Users.FirstOrDefault(u => u.Email.ToUpper() == upper));
        }

        public Task SetPhoneNumberAsync(TUser user, string phoneNumber) { user.PhoneNumber = phoneNumber; return Done(); }
        public Task<string> GetPhoneNumberAsync(TUser user) { return Task.FromResult(user.PhoneNumber); }
        public Task<bool> GetPhoneNumberConfirmedAsync(TUser user) { return Task.FromResult(user.PhoneNumberConfirmed); }
        public Task SetPhoneNumberConfirmedAsync(TUser user, bool confirmed) { user.PhoneNumberConfirmed = confirmed; return Done(); }
        public Task SetTwoFactorEnabledAsync(TUser user, bool enabled) { user.TwoFactorEnabled = enabled; return Done(); }
        public Task<bool> GetTwoFactorEnabledAsync(TUser user) { return Task.FromResult(user.TwoFactorEnabled); }

        public Task<DateTimeOffset> GetLockoutEndDateAsync(TUser user)
        {
            return Task.FromResult(user.LockoutEndDateUtc.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(user.LockoutEndDateUtc.Value, DateTimeKind.Utc)) : default(DateTimeOffset));
        }
        public Task SetLockoutEndDateAsync(TUser user, DateTimeOffset lockoutEnd)
        {
            user.LockoutEndDateUtc = lockoutEnd == DateTimeOffset.MinValue ? (DateTime?)null : lockoutEnd.UtcDateTime;
            return Done();
        }
        public Task<int> IncrementAccessFailedCountAsync(TUser user) { user.AccessFailedCount++; return Task.FromResult(user.AccessFailedCount); }
        public Task ResetAccessFailedCountAsync(TUser user) { user.AccessFailedCount = 0; return Done(); }
        public Task<int> GetAccessFailedCountAsync(TUser user) { return Task.FromResult(user.AccessFailedCount); }
        public Task<bool> GetLockoutEnabledAsync(TUser user) { return Task.FromResult(user.LockoutEnabled); }
        public Task SetLockoutEnabledAsync(TUser user, bool enabled) { user.LockoutEnabled = enabled; return Done(); }

        /// <summary>The context belongs to the caller, which disposes it.</summary>
        public void Dispose() { }
    }

    /// <summary>
    /// The real RoleStore also implements UpdateAsync, DeleteAsync, FindByIdAsync and a public
    /// queryable Roles property. This stub offers only CreateAsync and FindByNameAsync.
    /// </summary>
    public class RoleStore<TRole> : IRoleStore<TRole, string> where TRole : IdentityRole, new()
    {
        public RoleStore(DbContext context) { Context = context ?? throw new ArgumentNullException(nameof(context)); }

        public DbContext Context { get; }
        private IQueryable<TRole> Roles => Context.Set<TRole>();

        public Task CreateAsync(TRole role) { Context.Set<TRole>().Add(role); Context.SaveChanges(); return Task.FromResult(0); }
        public Task<TRole> FindByNameAsync(string roleName)
        {
            string upper = (roleName ?? "").ToUpper();
            return Task.FromResult(Roles.FirstOrDefault(r => r.Name.ToUpper() == upper));
        }
        public void Dispose() { }
    }
}
