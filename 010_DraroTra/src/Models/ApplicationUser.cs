/*
 * Extends the Identity user with creation, enabled, login and password-change fields, and builds
 * the claims identity stored in the application cookie. GenerateUserIdentity starts from the
 * manager's identity and adds a PasswordExpires claim for users with a password hash whose
 * password is flagged or has aged out. When Global reports the Teamcenter API available, it also
 * adds Teamcenter access and CDSID claims from the database. Finally it drops the largest
 * OIDC_IdToken claims until the claims fit a size limit. The async variant wraps the synchronous
 * result.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.Logic;
using System.Security.Claims;
using Newtonsoft.Json;
using DraroTra.EFModels.Teamcenter;

namespace DraroTra.Models
{
    // You can add profile data for the user by adding more properties to your ApplicationUser class, please visit http://go.microsoft.com/fwlink/?LinkID=317594 to learn more.
    public class ApplicationUser : IdentityUser
    {
        public DateTime CreatedOnUtc { get; set; }
        public bool Enabled { get; set; }
        public DateTime? LastLoginUtc { get; set; }
        public DateTime? LastDrAppLoginUtc { get; set; }

        public bool PasswordExpired { get; set; }
        public DateTime? PasswordChangedUtc { get; set; }

        public System.Security.Claims.ClaimsIdentity GenerateUserIdentity(ApplicationUserManager manager)
        {
            ClaimsIdentity userIdentity = manager.CreateIdentity(this, DefaultAuthenticationTypes.ApplicationCookie);
            if (this.PasswordHash != null)
            {
                //add the password expiry date claim
                bool passExpired = false;
                // This stays MinValue when expiry comes only from the PasswordExpired flag, so the
                // claim then carries that minimum date.
                DateTime passExpireDate = DateTime.MinValue;

                int numDaysValid = -1;
                // A missing or unparsable EnforceMaxPasswordAgeDays gives -1, and any value of 0
                // or less turns off age-based expiry.
                if (!int.TryParse(ConfigurationManager.AppSettings["EnforceMaxPasswordAgeDays"], out numDaysValid))
                {
                    numDaysValid = -1;
                }

                DateTime utcNow = DateTime.UtcNow;

                passExpired = PasswordExpired;

                if (numDaysValid > 0 && !passExpired)
                {
                    if (PasswordChangedUtc != null)
                    {
                        // Age counts from the last change when one is recorded, otherwise from
                        // account creation. With a 90-day limit and a change 100 days ago, the
                        // password is expired and the expiry date is the change time plus 90 days.
                        if (utcNow.Subtract(PasswordChangedUtc.Value).TotalDays >= numDaysValid)
                        {
                            passExpired = true;
                            passExpireDate = PasswordChangedUtc.Value.AddDays(numDaysValid);
                        }
                    }

                    if (PasswordChangedUtc == null)
                    {
                        if (utcNow.Subtract(CreatedOnUtc).TotalDays >= numDaysValid)
                        {
                            passExpired = true;
                            passExpireDate = CreatedOnUtc.AddDays(numDaysValid);
                        }
                    }
                }



                if (passExpired)
                {
                    // The 'O' round-trip format keeps the full date and time in the claim value.
                    userIdentity.AddClaim(new Claim("PasswordExpires", passExpireDate.ToString("O")));
                }
            }

            {
                string userId = userIdentity.GetUserId();

                if (Global.TeamcenterApiAvailable)
                {
                    using (ApplicationDbContext context = new ApplicationDbContext())
                    {
                        // A blocklist entry for the user adds TcAccess=false; without an entry no
                        // claim is added.
                        if (context.TeamcenterUserBlocklist.Where(a => a.UserId == userId).Any())
                        {
                            userIdentity.AddClaim(new Claim("TcAccess", "false"));
                        }
                    }
                }
            }


            if(Global.TeamcenterApiAvailable)
            {
                // An existing CDSID claim is kept. Otherwise the stored Teamcenter user id, if
                // there is one, is added under that claim type.
                string cdsid = (from a in userIdentity.Claims where a.Type == "CDSID" select a.Value).FirstOrDefault();

                if(cdsid == null)
                {
                    using (ApplicationDbContext context = new ApplicationDbContext())
                    {
                        string userId = userIdentity.GetUserId();

                        cdsid = context.TeamcenterUserIds.Where(a => a.UserId == userId).Select(a => a.TcUserId).FirstOrDefault();

                        if(cdsid != null)
                        {
                            userIdentity.AddClaim(new Claim("CDSID", cdsid));
                        }
                    }
                }
            }


            const int maxClaimsSize = 4095;

            // Size is estimated as the total length of every claim's string form, not as the
            // encoded cookie size.
            int approomateClaimsSize = userIdentity.Claims.Select(a => a.ToString().Length).Sum();

            // Each pass removes the single largest OIDC_IdToken: claim and recounts. At a total of
            // 5000 with a largest claim of 1200, one pass gives 3800 and the loop stops. When no
            // such claims remain, the loop ends even if the total is still over the limit.
            while (approomateClaimsSize > maxClaimsSize)
            {
                Claim largestOidcClaim = (from a in userIdentity.Claims where a.Type.StartsWith("OIDC_IdToken:") orderby a.Value.Length descending select a).FirstOrDefault();

                if (largestOidcClaim == null)
                {
                    break;
                }

                userIdentity.RemoveClaim(largestOidcClaim);

                approomateClaimsSize = userIdentity.Claims.Select(a => a.ToString().Length).Sum();
            }


            return userIdentity;
        }

        public System.Threading.Tasks.Task<ClaimsIdentity> GenerateUserIdentityAsync(ApplicationUserManager manager)
        {
            // Runs synchronously, database queries included, and returns an already completed
            // task.
            return Task.FromResult(GenerateUserIdentity(manager));
        }
    }
}
