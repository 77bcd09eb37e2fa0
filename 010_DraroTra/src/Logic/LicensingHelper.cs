/*
 * Static helpers for a licensing back end built on an Entity Framework ApplicationDbContext. They
 * create customers, machines, registration requests and customer-machine licences, attach feature
 * rows (LicenseComponent) to licences, and query which licences are enabled, unexpired, trial or
 * 'Pro'. Trial status lives only in feature ids stored as LicenseComponent rows, so many queries
 * join licences to components by licence id and feature id. Counts of active non-trial licences
 * are compared with feature counts saved in Global.FlexLicManager to work out spare capacity,
 * auto-allocate licences or features, and trim licences over a limit. The rest builds HTML
 * notification emails gated by app settings, encrypts licence text, hashes passwords, reads build
 * time and version, and parses dates across cultures, time zones and calendars. Database methods
 * mostly use the caller's context, some saving and some leaving SaveChanges to the caller, while
 * three open and dispose their own context.
 */
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DraroTra.Models;
using DraroTra.Controllers.Api;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using System.Reflection;

namespace DraroTra.Logic
{
#pragma warning disable CS0618
    /// <summary>
    /// All methods are static and the class holds no fields; state lives in the passed or newly
    /// opened context, in Global.FlexLicManager and in app settings.
    /// </summary>
    public static class LicensingHelper
    {
        /// <summary>
        /// Ensures a Customer row exists whose EmailAddress equals the user's email. Matching is by
        /// email only, so an existing customer with that address is reused and no second row is
        /// added. An unknown userId does nothing.
        /// </summary>
        public static void EnsureCustomerForUser( ApplicationDbContext context, string userId )
        {
            // Check user
            var au = context.Users.Where( u => u.Id == userId ).FirstOrDefault();

            if (au != null)
            {
                // Customer ids are random Guids, so the email address is the only link between a
                // user and a customer.
                if (!context.Customers.Any(c => c.EmailAddress == au.Email))
                {
                    // Add Customer
                    var c = new DraroTra.EFModels.Licensing.Customer
                    {
                        Id = Guid.NewGuid().ToString(),
                        EmailAddress = au.Email
                    };

                    // The Guid uses the default format, 36 characters with hyphens, unlike
                    // CreateNewCustomer which uses 32 hex digits.
                    context.Customers.Add(c);

                    // Saved at once, so the customer exists even if the caller never saves; any
                    // other pending changes on the same context are written too.
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Builds an unsaved Customer whose id is a Guid in "N" format, 32 hex digits without
        /// hyphens; the caller must add it to a context and save.
        /// </summary>
        public static Customer CreateNewCustomer( string name, string company, string email )
        {
            var newCustomerId = Guid.NewGuid().ToString( "N" );

            return new Customer()
            {
                Id = newCustomerId,
                ContactName = name,
                CompanyName = company,
                EmailAddress = email
            };
        }

        /// <summary>
        /// Builds an unsaved Machine. A null customer leaves CustomerId null instead of throwing,
        /// and the id is taken as given, so uniqueness is up to the caller.
        /// </summary>
        public static Machine CreateNewMachine( string id, Customer customer, string description, string type )
        {
            return new Machine()
            {
                Id = id,
                CustomerId = customer?.Id,
                Description = description,
                Type = type
            };
        }

        /// <summary>
        /// Adds one LicenseComponent per requested feature id under a new licence id, "XRLIC" plus
        /// 32 hex digits (37 characters), and saves them, but creates no CustomerMachineLicence;
        /// callers pair the returned id with CreateCustomerMachineLicence. Each id must be listed
        /// in Global.FlexLicManager.CmlLicenseFeatures.
        /// </summary>
        public static string SetupLicenseComponents( ApplicationDbContext context, string[] licenseFeatures )
        {
            // Add CustomerMachineLicence
            var newLicenseId = "XRLIC" + Guid.NewGuid().ToString( "N" );
            // Counts the components added so that SaveChanges is skipped for an empty array; the
            // new id is still returned in that case.
            var modified = 0;
            foreach (var licFeature in licenseFeatures)
            {
                // Duplicate ids in the array are not merged, so the same feature would be added
                // twice.
                if (Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.Id == licFeature).Any())
                {
                    // Create LicenseComponent
                    var licComp = new DraroTra.EFModels.Licensing.LicenseComponent()
                    {
                        LicenseId = newLicenseId,
                        LicenseableFeatureId = licFeature
                    };

                    context.LicenseComponents.Add(licComp);

                    modified++;
                }
                else
                {
                    // Thrown before SaveChanges, so nothing from this call is saved yet, but
                    // components added for earlier ids stay tracked on the context and a later
                    // SaveChanges on it will write them.
                    throw new KeyNotFoundException("Licensable component was not found with the supplied Id");
                }
            }

            if (modified > 0)
            {
                // Saving here also commits any other pending changes on the shared context.
                context.SaveChanges();
            }

            return newLicenseId;
        }

        /// <summary>
        /// Builds an unsaved licence with Enabled set and ModifiedDate equal to issueDate; nothing
        /// checks that expiryDate comes after issueDate.
        /// </summary>
        public static CustomerMachineLicence CreateCustomerMachineLicence(string licenseId, string customerId, string machineId, string description, DateTime issueDate, DateTime expiryDate, string issuedBy, string requestId, string requestAcceptedReason)
        {
            return new CustomerMachineLicence()
            {
                Id = licenseId,
                CustomerId = customerId,
                MachineId = machineId,
                Description = description,
                IssueDate = issueDate,
                ExpiryDate = expiryDate,
                IssuedBy = issuedBy,
                RequestId = requestId,
                RequestAcceptedReason = requestAcceptedReason,
                Enabled = true,
                ModifiedDate = issueDate
            };
        }

        /// <summary>
        /// Turns a duration and unit into an absolute expiry moment measured from now. An
        /// unparsable duration becomes 0, a unit other than "months" or "days" (any case) keeps the
        /// 90-day default, and a null unit throws on ToLower.
        /// </summary>
        public static DateTime DetermineExpiryDate( string duration, string durationUnits )
        {
            // Default span used when the unit is not recognised.
            TimeSpan ts = new TimeSpan( 90, 0, 0, 0 );

            int dur = 0;
            int.TryParse( duration, out dur );

            switch (durationUnits.ToLower())
            {
                case "months":
                    // Months go through AddMonths, so their length follows the calendar: duration
                    // "2" with unit "Months" gives the span to the same day two months on, between
                    // 59 and 62 days.
                    ts = DateTime.Now.AddMonths( dur ) - DateTime.Now;
                    break;
                case "days":
                    // A negative duration gives an expiry in the past.
                    ts = new TimeSpan( dur, 0, 0, 0 );
                    break;
            }

            // Now is read again here, so the result is measured from this moment rather than from
            // the reads used to build the span.
            return DateTime.Now.Add( ts );
        }

        /// <summary>
        /// Stores a registration request stamped with local now and returns a display id, "XR" plus
        /// the row id padded to ten digits; id 42 gives "XR0000000042".
        /// </summary>
        public static string NewRegistrationRequest( ApplicationDbContext context, string machineId, string licenceType, string machineType, string userName )
        {
            // Add returns the tracked entity, whose Id is read once it has been saved.
            var res = context.RegistrationRequests.Add( new RegistrationRequest()
            {
                MachineId = machineId,
                RequestDate = DateTime.Now,
                LicenceType = licenceType,
                MachineType = machineType,
                UserName = userName
            } );

            context.SaveChanges();

            // Id is read after SaveChanges so that a store-generated key has been written back to
            // the entity.
            return "XR" + res.Id.ToString( "D10" );
        }

        /// <summary>
        /// Enabled licences for the machine whose expiry lies strictly after now; the filter is the
        /// same as GetActiveMachineLicences.
        /// </summary>
        public static List<CustomerMachineLicence> GetValidMachineLicences( ApplicationDbContext context, string machineId )
        {
            // Captured in a local so the query compares against this process's clock as a fixed
            // parameter.
            var timeNow = DateTime.Now;

            return context.CustomerMachineLicences.Where( cml => cml.MachineId == machineId && cml.ExpiryDate > timeNow && cml.Enabled == true ).Select( cml => cml ).ToList();
        }

        /// <summary>
        /// Enabled licences whose expiry is at or before now; a licence expiring exactly now counts
        /// as expired here and not as valid, and disabled licences appear in neither list.
        /// </summary>
        public static List<CustomerMachineLicence> GetExpiredMachineLicences( ApplicationDbContext context, string machineId )
        {
            var timeNow = DateTime.Now;

            return context.CustomerMachineLicences.Where( cml => cml.MachineId == machineId && cml.ExpiryDate <= timeNow && cml.Enabled == true ).Select( cml => cml ).ToList();
        }

        /// <summary>
        /// Every licence for the machine, whatever its enabled flag or expiry.
        /// </summary>
        public static List<CustomerMachineLicence> GetMachineLicences( ApplicationDbContext context, string machineId )
        {
            return context.CustomerMachineLicences.Where( cml => cml.MachineId == machineId ).Select( cml => cml ).ToList();
        }

        /// <summary>
        /// Enabled, unexpired licences for the machine; used by the Pro and free checks and by
        /// feature auto-allocation.
        /// </summary>
        public static List<CustomerMachineLicence> GetActiveMachineLicences( ApplicationDbContext context, string machineId )
        {
            var timeNow = DateTime.Now;

            return context.CustomerMachineLicences.Where( cml => cml.MachineId == machineId && cml.Enabled == true && cml.ExpiryDate > timeNow ).Select( cml => cml ).ToList();
        }

        /// <summary>
        /// Licences for the machine carrying a component with the feature id, in any state; the
        /// join yields a licence once per matching component row.
        /// </summary>
        public static List<CustomerMachineLicence> GetMachineLicencesWithFeature( ApplicationDbContext context, string machineId, string featureId )
        {
            var res = ( from cml in context.CustomerMachineLicences.Where( cml => cml.MachineId == machineId )
                        from lc in context.LicenseComponents.Where( lc => lc.LicenseId == cml.Id && lc.LicenseableFeatureId == featureId )
                        select cml   );

            return res.ToList();
        }

        /// <summary>
        /// As GetMachineLicencesWithFeature, but limited to enabled licences that have not expired.
        /// </summary>
        public static List<CustomerMachineLicence> GetActiveMachineLicencesWithFeature( ApplicationDbContext context, string machineId, string featureId )
        {
            var timeNow = DateTime.Now;
            var res = (from cml in context.CustomerMachineLicences.Where(cml => cml.MachineId == machineId && cml.Enabled == true && cml.ExpiryDate > timeNow)
                       from lc in context.LicenseComponents.Where(lc => lc.LicenseId == cml.Id && lc.LicenseableFeatureId == featureId)
                       select cml);

            return res.ToList();
        }

        /// <summary>
        /// Licences of every customer whose EmailAddress equals email; an address with no customer
        /// gives an empty list.
        /// </summary>
        public static List<CustomerMachineLicence> GetLicencesForCustomer( ApplicationDbContext context, string email )
        {
            var res = ( from cus in context.Customers.Where( c => c.EmailAddress == email )
                        from cml in context.CustomerMachineLicences.Where( cml => cml.CustomerId == cus.Id )
                        select cml );

            return res.ToList();
        }

        /// <summary>
        /// Adds a feature filter to GetLicencesForCustomer by joining customer, licence and
        /// component.
        /// </summary>
        public static List<CustomerMachineLicence> GetLicencesForCustomerWithFeature( ApplicationDbContext context, string email, string featureId )
        {
            var res = ( from cus in context.Customers.Where( c => c.EmailAddress == email )
                        from cml in context.CustomerMachineLicences.Where( cml => cml.CustomerId == cus.Id )
                        from lc in context.LicenseComponents.Where( lc => lc.LicenseId == cml.Id && lc.LicenseableFeatureId == featureId )
                        select cml );

            return res.ToList();
        }

        /// <summary>
        /// Opens its own context, finds the customer's licences holding PendingEmailConfTrial,
        /// swaps that feature for 3MonthTrial and restarts each as a three-month licence from now.
        /// Returns how many licences were converted, 0 when none match.
        /// </summary>
        public static int ConvertEmailConfPendingLicencesToTrialLicences(string email)
        {
            int nr = 0;
            using (DraroTra.EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                // Returned as a list of entities tracked by this context, so the edits below are
                // saved by it.
                var licences = LicensingHelper.GetLicencesForCustomerWithFeature(context, email, "PendingEmailConfTrial");
                foreach (var cml in licences)
                {
                    // The component entity itself is needed for Remove, so it is looked up again;
                    // only the first match is removed.
                    var lc = context.LicenseComponents.Where(a => a.LicenseId == cml.Id && a.LicenseableFeatureId == "PendingEmailConfTrial").FirstOrDefault();
                    if (lc != null)
                    {
                        context.LicenseComponents.Remove(lc);
                    }

                    // The trial component is added even if no pending component was found.
                    var lc2 = new DraroTra.EFModels.Licensing.LicenseComponent()
                    {
                        LicenseableFeatureId = "3MonthTrial",
                        LicenseId = cml.Id
                    };
                    context.LicenseComponents.Add(lc2);

                    var tn = DateTime.Now;
                    // Issue, modified and expiry dates share one timestamp, so expiry falls
                    // exactly three calendar months after issue.
                    cml.IssueDate = tn;
                    cml.ModifiedDate = tn;
                    cml.ExpiryDate = tn.AddMonths(3);
                    cml.Description = "Free 3 month trial licence for new customers";

                    // Saved per licence, so if a later iteration throws, the earlier conversions
                    // stay committed.
                    context.SaveChanges();

                    nr++;
                }
            }

            return nr;
        }

        /// <summary>
        /// Builds the text machineId, a semicolon and the expiry as two-digit day, month and year
        /// (six digits, no time), then encrypts it with Encrypt2 under encKey; Decrypt2 with the
        /// same key gives the text back.
        /// </summary>
        public static byte[] CreateLicenceBytes( DateTime expDate, string machineId, string encKey )
        {
            var formattedMsg = $"{machineId};{expDate.ToString("ddMMyy")}";

            return Encrypt2( formattedMsg, encKey );
        }

        /// <summary>
        /// A licence is trial only when it has a 3MonthTrial component; a licence with only
        /// PendingEmailConfTrial is not trial here, so the counting and limit methods treat it as
        /// 'Pro'.
        /// </summary>
        public static bool IsTrialLicense( ApplicationDbContext context, CustomerMachineLicence cml )
        {
            return context.LicenseComponents.Where(a => a.LicenseId == cml.Id && a.LicenseableFeatureId == "3MonthTrial").Any();
        }

        /// <summary>
        /// True when the licence has a PendingEmailConfTrial component.
        /// </summary>
        public static bool IsEmailConfPendingTrialLicense(ApplicationDbContext context, CustomerMachineLicence cml)
        {
            return context.LicenseComponents.Where(a => a.LicenseId == cml.Id && a.LicenseableFeatureId == "PendingEmailConfTrial").Any();
        }

        /// <summary>
        /// True if any licence for the machine, in any state including disabled or expired, has
        /// carried the 3MonthTrial feature.
        /// </summary>
        public static bool HasATrialLicenseBeenAppliedToMachine( ApplicationDbContext context, string machineId )
        {
            // Join CustomerMachineLicence and LicenseComponent
            // Where LicenseableFeatureId is 3MonthTrial
            // Where MachineId is equal to supplied machineId
            var found = context.LicenseComponents.Where( a => a.LicenseableFeatureId == "3MonthTrial")
                .SelectMany( b => context.CustomerMachineLicences.Where( c => c.Id == b.LicenseId && c.MachineId == machineId), (b, c) => c.MachineId )
                .Count();

            return found > 0;
        }

        /// <summary>
        /// Collects every customer id on licences for the machine and reports whether any licence
        /// of those customers, on any machine including this one, has a 3MonthTrial component.
        /// </summary>
        public static bool HaveMachineCustomersOtherMachinesHaveHadTrials( ApplicationDbContext context, string machineId )
        {
            // Find all the customers that this machine has licences for,
            // then check whether any 3 month trial licences belong to those customers

            var customersForMachine = context.CustomerMachineLicences.Where( cml => cml.MachineId == machineId ).Select( cm => cm.CustomerId ).ToArray();

            // The customer ids are loaded first and passed as an in-memory array tested with
            // Contains; an empty array matches nothing and gives false.
            var found = context.LicenseComponents.Where( a => a.LicenseableFeatureId == "3MonthTrial" )
                .SelectMany( b => context.CustomerMachineLicences.Where( c => c.Id == b.LicenseId && customersForMachine.Contains( c.CustomerId ) ), (b, c) => new { MachineId = c.MachineId, ExpiryDate = c.ExpiryDate } )
                .Count();

            return found > 0;
        }

        /// <summary>
        /// Checks only that some licence row exists for the machine, in any state; the licence's
        /// customer id is not examined.
        /// </summary>
        public static bool IsMachineRegisteredToaCustomer( ApplicationDbContext context, string machineId )
        {
            return ( from cml in context.CustomerMachineLicences.Where( c => c.MachineId == machineId ) select cml.MachineId ).Count() > 0;
        }

        /// <summary>
        /// True when any enabled, unexpired licence lacks the 3MonthTrial feature; one component
        /// query runs per licence until the first match.
        /// </summary>
        public static bool DoesMachineHaveValidProLicense(ApplicationDbContext context, string machineId)
        {
            bool foundValidProLicense = false;
            var cmlList = GetActiveMachineLicences(context, machineId);
            foreach( var cml in cmlList )
            {
                if (IsTrialLicense(context, cml) == false)
                {
                    foundValidProLicense = true;
                    break;
                }
            }

            return foundValidProLicense;
        }

        /// <summary>
        /// The mirror test: true when any enabled, unexpired licence has the 3MonthTrial feature.
        /// </summary>
        public static bool DoesMachineHaveValidFreeLicense(ApplicationDbContext context, string machineId)
        {
            bool foundValidFreeLicense = false;
            var cmlList = GetActiveMachineLicences(context, machineId);
            foreach (var cml in cmlList)
            {
                if (IsTrialLicense(context, cml) == true)
                {
                    foundValidFreeLicense = true;
                    break;
                }
            }

            return foundValidFreeLicense;
        }

        /// <summary>
        /// False when the machine has no licences. Otherwise true only if every licence is both
        /// enabled and expired, so a single disabled licence or a single still-valid one makes the
        /// result false.
        /// </summary>
        public static bool AreAllMachinesLicencesExpired(ApplicationDbContext context, string machineId)
        {
            bool allLicencesExpired = false;
            var licences = GetMachineLicences(context, machineId);
            var timeNow = DateTime.Now;
            if (licences.Count > 0)
            {
                allLicencesExpired = licences.All(a => a.Enabled == true && a.ExpiryDate <= timeNow);
            }

            return allLicencesExpired;
        }

        /// <summary>
        /// Returns "AR" plus the id of the first matching request padded to ten digits, or null
        /// when the machine has no request; with several requests no ordering fixes which comes
        /// first.
        /// </summary>
        public static string FindRegistrationRequestIdForMachineId(ApplicationDbContext context, string machineId)
        {
            string requestId = null;

            RegistrationRequest rr = context.RegistrationRequests.Where(r => r.MachineId == machineId).Select(r => r).FirstOrDefault();
            if (rr != null)
            {
                requestId = "AR" + rr.Id.ToString("D10");
            }

            return requestId;
        }

        /// <summary>
        /// Works out how many licences may carry a feature from counts saved in
        /// Global.FlexLicManager. An unknown feature gives 0. A required saved feature must exist
        /// with a count above 0, or the result is 0. With no per-licence saved feature named the
        /// result is Int32.MaxValue, meaning no cap; otherwise it is that feature's saved count, or
        /// 0 if none is saved.
        /// </summary>
        public static Int32 GetLicenseFeatureTotalFromSavedFlexLmFeatureCount(string featureId)
        {
            Int32 count = 0;

            LicensableFeatureInfo lfi = Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.Id == featureId).FirstOrDefault();
            if (lfi != null)
            {
                Boolean check = false;

                // No required feature means the check passes.
                if (lfi.RequiresFlexLmFeature != null)
                {
                    FlexLmFeatureBasicInfo flfriRF = Global.FlexLicManager.GetSavedFeatureBasicInfo(lfi.RequiresFlexLmFeature);
                    if( flfriRF != null )
                    {
                        if (flfriRF.Count > 0)
                        {
                            check = true;
                        }
                    }
                }
                else
                {
                    check = true;
                }

                if (check == true)
                {
                    if (lfi.PerLicenseFlexLmFeature != null)
                    {
                        FlexLmFeatureBasicInfo pffriPL = Global.FlexLicManager.GetSavedFeatureBasicInfo(lfi.PerLicenseFlexLmFeature);
                        if (pffriPL != null)
                        {
                            count = pffriPL.Count;
                        }
                    }
                    else
                    {
                        // Stands for unlimited; GetLicenseFeatureSpareCount subtracts a
                        // non-negative count from it, which cannot overflow.
                        count = Int32.MaxValue;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Spare slots for a feature: the allowed total minus active non-trial licences already
        /// holding it, floored at 0; a total of 10 with 12 in use gives -2, returned as 0.
        /// </summary>
        public static Int32 GetLicenseFeatureSpareCount(ApplicationDbContext context, string featureId)
        {
            Int32 spareCount = LicensingHelper.GetLicenseFeatureTotalFromSavedFlexLmFeatureCount(featureId) - LicensingHelper.GetActiveLicenceFeatureCount(context, featureId);

            return Math.Max( spareCount, 0 );
        }

        /// <summary>
        /// Spare device licences: the saved count of the device feature named by
        /// Global.FlexLicManager minus all active non-trial licences, floored at 0. With no saved
        /// device feature the available count stays 0, so the result is 0.
        /// </summary>
        public static Int32 GetLicenseSpareCount( ApplicationDbContext context )
        {
            String deviceFeatureName = Global.FlexLicManager.GetDeviceFeatureName();
            Int32 activeCount = GetActiveProLicenceCount(context);
            Int32 availableCount = 0;


            FlexLmFeatureBasicInfo ffriAC = Global.FlexLicManager.GetSavedFeatureBasicInfo(deviceFeatureName);
            if (ffriAC != null)
            {
                availableCount = ffriAC.Count;
            }

            Int32 spareCount = availableCount - activeCount;

            return Math.Max(spareCount, 0);
        }

        /// <summary>
        /// Adds the feature to the machine's most recently issued active licence when a spare slot
        /// exists, the licence lacks the feature, and the licence does not outlast the feature's
        /// own expiry date if one is set. Returns true only when a component was added. Limit
        /// enforcement runs afterwards and may take features or licences away again; the return
        /// value does not reflect that.
        /// </summary>
        public static Boolean AutoAllocateFeatureToActiveLicense( ApplicationDbContext context, string machineId, string feature )
        {
            Boolean success = false;

            Int32 spare = GetLicenseFeatureSpareCount(context, feature);
            if (spare > 0)
            {
                List<CustomerMachineLicence> cmls = GetActiveMachineLicences(context, machineId);
                if (cmls.Count > 0)
                {
                    // The latest IssueDate wins; ties fall to whatever order the list has.
                    CustomerMachineLicence cml_e = cmls.OrderByDescending(a => a.IssueDate).FirstOrDefault();

                    DateTime? dtLimit = null;
                    LicensableFeatureInfo lfVS = Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.Id == feature).FirstOrDefault();
                    if (lfVS != null)
                    {
                        if (lfVS.ExpiryDate != null)
                        {
                            dtLimit = lfVS.ExpiryDate;
                        }
                    }

                    Boolean okExpDate = true;
                    if (dtLimit != null)
                    {
                        // A licence expiring after the feature's limit date blocks allocation
                        // outright rather than being shortened.
                        if (cml_e.ExpiryDate > dtLimit)
                        {
                            okExpDate = false;
                        }
                    }

                    if (okExpDate == true)
                    {
                        // A second call for the same feature therefore adds nothing and returns
                        // false.
                        if (!context.LicenseComponents.Where(a => a.LicenseId == cml_e.Id && a.LicenseableFeatureId == feature).Any())
                        {
                            LicenseComponent vsNew = new LicenseComponent()
                            {
                                LicenseId = cml_e.Id,
                                LicenseableFeatureId = feature
                            };
                            context.LicenseComponents.Add(vsNew);

                            cml_e.ModifiedDate = DateTime.Now;

                            // Saved before logging and enforcement so that both see the new
                            // component.
                            context.SaveChanges();

                            UsageLogHelper.RecordLicenseEvent(cml_e.Id, "Edit", null, machineId, null, $"Auto-allocated feature \"{feature}\" to license due to user role.");

                            // Need to force a check on functions here
                            Int32 dissumed_local = 0;
                            Int32 disabled = 0;
                            // The two counters are passed by ref, but the values written back into
                            // these locals are discarded.
                            Global.FlexLicManager.EnforceCustomerMachineLicenceLimits(ref dissumed_local, ref disabled);

                            success = true;
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Creates a new licence for the machine carrying one feature when spare device licences
        /// remain. Expiry is local midnight today plus one month, capped by the web application's
        /// own licence expiry if that is earlier. The licence is tied to the first customer whose
        /// email matches the user's, or to no customer. Returns true when created.
        /// </summary>
        public static Boolean AutoAllocateToCreateLicenseWithFeature( ApplicationDbContext context, string userId, string machineId, string feature )
        {
            Boolean success = false;

            // Goes from user id to the user's email to customers with that email, and runs the
            // query at once into an array.
            var custsList = context.Users.Where(a => a.Id == userId).Select(a => a.Email)
                .SelectMany(ue => context.Customers.Where(a => a.EmailAddress == ue), (ue, c) => c).ToArray();

            // Date drops the time of day, so the expiry falls at midnight.
            DateTime dtExp = DateTime.Now.Date.AddMonths(1);

            if (Global.FlexLicManager.WebApplicationLicenseExpiryDate.HasValue == true)
            {
                if (Global.FlexLicManager.WebApplicationLicenseExpiryDate.Value < dtExp)
                {
                    dtExp = Global.FlexLicManager.WebApplicationLicenseExpiryDate.Value;
                }
            }

            // Only spare device licences gate creation; the feature's own spare count is not
            // consulted.
            Int32 spare = GetLicenseSpareCount(context);
            if (spare > 0)
            {
                // generate an XR client key
                string licenceId = LicensingHelper.SetupLicenseComponents(context, new string[] { feature });

                // First dig out the user company name
                var cust = custsList.FirstOrDefault();

                // The licence id comes from SetupLicenseComponents, which has already saved the
                // component or thrown KeyNotFoundException for an unknown feature. IssuedBy is
                // empty and no request id or accepted reason is set.
                var cml = LicensingHelper.CreateCustomerMachineLicence(licenceId, cust?.Id, machineId, $"Auto-allocated licence for new device from userId {userId}.", DateTime.Now, dtExp, "", null, null);
                context.CustomerMachineLicences.Add(cml);

                // Saves the licence row that matches the components saved earlier.
                context.SaveChanges();

                // Need to force a check on functions here
                Int32 dissumed_local = 0;
                Int32 disabled = 0;
                // Enforcement runs after saving, so the new licence is counted and may be disabled
                // if limits are now exceeded; true is still returned.
                Global.FlexLicManager.EnforceCustomerMachineLicenceLimits( ref dissumed_local, ref disabled );

                success = true;
            }

            return success;
        }

        /// <summary>
        /// Triple DES in ECB mode with the key taken from the MD5 hash of the UTF-8 key string; the
        /// 16-byte hash gives a two-key Triple DES key. Padding is the provider default.
        /// </summary>
        public static byte[] Encrypt( string source, string key )
        {
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider();
            des.Key = MD5.ComputeHash( Encoding.UTF8.GetBytes( key ) );
            des.Mode = CipherMode.ECB;

            byte[] contents = Encoding.UTF8.GetBytes( source );

            return des.CreateEncryptor().TransformFinalBlock( contents, 0, contents.Length );
        }

        /// <summary>
        /// Encrypts a string with a 256-bit Rijndael key derived from the key string by
        /// Rfc2898DeriveBytes (PBKDF2) with a fixed salt and 10000 iterations, in CBC mode with a
        /// fixed IV. The same input and key always give the same bytes, and Decrypt2 must repeat
        /// exactly this derivation.
        /// </summary>
        public static byte[] Encrypt2( string source, string key )
        {
            byte[] encBytes = null;
            using (var keyAuthor = new System.Security.Cryptography.RijndaelManaged())
            {
                var saltbytes = Encoding.UTF8.GetBytes("D0879724");
                var keyStretcher = new Rfc2898DeriveBytes(key, saltbytes);
                // The derived key depends on this count, so changing it here or in Decrypt2 makes
                // existing data undecryptable.
                keyStretcher.IterationCount = 10000;

                keyAuthor.Mode = CipherMode.CBC;
                keyAuthor.Key = keyStretcher.GetBytes(32);
                // The IV string is 16 characters, giving the 16 bytes a 128-bit block needs.
                keyAuthor.IV = Encoding.UTF8.GetBytes("8FF14F9290CC9884");

                using (ICryptoTransform symAuthorTransform = keyAuthor.CreateEncryptor())
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var cryptoStreamEncr = new CryptoStream(memoryStream, symAuthorTransform, CryptoStreamMode.Write))
                        {
                            // Disposing the writer flushes the text and closes the crypto stream,
                            // which writes the final padded block; MemoryStream.ToArray still
                            // works after the stream is closed.
                            using (var mswrite = new StreamWriter(cryptoStreamEncr))
                            {
                                mswrite.Write(source);
                            }

                            encBytes = memoryStream.ToArray();
                        }
                    }
                }
            }

            return encBytes;
        }

        /// <summary>
        /// Reverses Encrypt2 with the identical salt, iteration count, mode and IV. A wrong key or
        /// altered bytes usually surface as a CryptographicException from the padding check, though
        /// garbled text is also possible.
        /// </summary>
        public static String Decrypt2( byte[] encBytes, string key )
        {
            string source = null;

            using (var keyAuthor = new System.Security.Cryptography.RijndaelManaged())
            {
                var saltbytes = Encoding.UTF8.GetBytes("D0879724");
                var keyStretcher = new Rfc2898DeriveBytes(key, saltbytes);
                keyStretcher.IterationCount = 10000;

                keyAuthor.Mode = CipherMode.CBC;
                keyAuthor.Key = keyStretcher.GetBytes(32);
                keyAuthor.IV = Encoding.UTF8.GetBytes("8FF14F9290CC9884");

                using (ICryptoTransform symAuthorTransform = keyAuthor.CreateDecryptor())
                {
                    using (var memoryStream = new MemoryStream( encBytes ))
                    {
                        using (var cryptoStreamDen = new CryptoStream(memoryStream, symAuthorTransform, CryptoStreamMode.Read))
                        {
                            using (var msread = new StreamReader(cryptoStreamDen))
                            {
                                // The reader decodes the plaintext bytes written by Encrypt2's
                                // UTF-8 StreamWriter.
                                source = msread.ReadToEnd();
                            }
                        }
                    }
                }
            }

            return source;
        }

        /// <summary>
        /// Seed list of six features. The ids 3MonthTrial and PendingEmailConfTrial are matched as
        /// literal strings throughout this class, so renaming them here would break trial detection
        /// and conversion.
        /// </summary>
        public static List<LicensableFeature> GetDefaultLicensableFeatures()
        {
            return new List<LicensableFeature>()
            {
                new LicensableFeature()
                {
                    Id = "LF0001",
                    Name = "ViewMetaData",
                    Description = "Access the part information database."
                },
                new LicensableFeature()
                {
                    Id = "LF0002",
                    Name = "ViewModels",
                    Description = "Access model data packages."
                },
                new LicensableFeature()
                {
                    Id = "3MonthTrial",
                    Name = "3MonthTrial",
                    Description = "Feature denotes that this license is a 3 month free trial. Overrides all other features."
                },
                new LicensableFeature()
                {
                    Id = "PendingEmailConfTrial",
                    Name = "PendingEmailConfTrial",
                    Description = "Feature denotes that this license was provided to supply a grace period of access until a user confirms their email address. Once their email is confirmed this feature should be removed from the licence. Overrides all other features."
                },
                new LicensableFeature()
                {
                    Id = "ProductionBuildExp",
                    Name = "Production Build Experience",
                    Description = "User can load \"Build\" experience files on their device."
                },
                new LicensableFeature()
                {
                    Id = "ProductionLayoutExp",
                    Name = "Production Layout Experience",
                    Description = "User can load \"Production Layout\" experience files on their device."
                }
            };
        }

        /// <summary>
        /// Determine the reason for why a license might not be available for this machine
        /// </summary>
        /// <param name="context"></param>
        /// <param name="machineId"></param>
        /// <returns></returns>
        public static string GetLicenseFailureMessage( ApplicationDbContext context, string machineId, string requestId, bool? trial = null, bool newReg = false )
        {
            // The text is built in stages: an optional registration notice, then one of four state
            // branches, then contact instructions for non-trial requests.
            var addMsg = "";

            // Check to see if any licences for a machine have expired
            bool allLicencesExpired = LicensingHelper.AreAllMachinesLicencesExpired( context, machineId );

            // Create message
            if (newReg == true)
            {
                // This notice survives only if a later branch appends; the Pro and free branches
                // assign and so replace it.
                addMsg = "Your machine has been registered.";
            }

            // Taken for trial false with no active non-trial licence; if the machine does have
            // one, control falls to the last two branches and still yields a failure text.
            if( trial != null && trial == false && LicensingHelper.DoesMachineHaveValidProLicense(context, machineId) == false)
            {
                addMsg = "Your machine does not have a valid 'Pro' licence.";
                if (allLicencesExpired == true)
                {
                    addMsg = "The license for your machine has expired.";
                }
            }
            else if (trial != null && trial == true && LicensingHelper.DoesMachineHaveValidFreeLicense(context, machineId) == false)
            {
                // Free branch, taken for trial true with no active 3MonthTrial licence; the reason
                // is refined by the first of the three checks below that holds.
                addMsg = "Your machine does not have a valid 'Free' licence.";
                if (allLicencesExpired == true)
                {
                    addMsg = "The license for your machine has expired.";
                }

                // Checked in order, so a machine with its own trial history gets that reason even
                // when its customers' other machines also had trials.
                if (HasATrialLicenseBeenAppliedToMachine(context, machineId) == true )
                {
                    addMsg += " Your trial licence has already been used.";
                }
                else if (HaveMachineCustomersOtherMachinesHaveHadTrials(context, machineId) == true )
                {
                    addMsg += " Another of your machines has already received the trial licence.";
                }
                else if( IsMachineRegisteredToaCustomer(context, machineId) == true )
                {
                    addMsg += " You have yet to request your trial licence.";
                }
            }
            else if (allLicencesExpired == true)
            {
                // Reached when trial is null or a valid licence of the requested kind exists;
                // appended directly after any registration notice with no separator.
                addMsg += "The licenses for your machine have expired.";
            }
            else
            {
                addMsg += "Your machine does not have a valid licence.";
            }

            // Only non-trial requests get the admin address from the EmailToAdminAddress setting
            // and the request id appended after a space.
            if (trial != null && trial == false)
            {
                var email = System.Configuration.ConfigurationManager.AppSettings["EmailToAdminAddress"];
                var msg2 = string.Format( "To request a licence please email {0} stating your RegistrationRequestId: {1}.", email, requestId);

                addMsg = $"{addMsg} {msg2}";
            }

            return addMsg;
        }

        /// <summary>
        /// Calls an EmailHelper function to determine availability of an SMTP server and then use it.
        /// </summary>
        public static void SendVerificationEmailToUser( ApplicationUserManager manager, ApplicationUser au, string customerContactName, string customerEmail, Uri requestUri )
        {
            // Send an email with this link
            var code = manager.GenerateEmailConfirmationToken( au.Id );
            // Generates a fresh confirmation token for the user and builds the callback link from
            // it and the user id with IdentityHelper.
            var callbackUrl = IdentityHelper.GetUserConfirmationRedirectUrl( code, au.Id, requestUri );

            String fromURLEm = requestUri.GetLeftPart( UriPartial.Authority );
            // The root is the request's scheme, host and port plus the application's virtual root
            // from "~"; here it appears only in the subject line.
            String rootURLEm = fromURLEm + System.Web.VirtualPathUtility.ToAbsolute( "~" );

            var message = new IdentityMessage
            {
                Destination = au.Email,
                Subject = $"TVP server '{rootURLEm}': Confirm your Email Address",
                Body = "<p>" +
                    $"Dear {customerContactName}" +
                    "</p>" +
                    "<h3>Thank you for requesting a trial licence for the TVP server!</h3>" +
                    "<p>We have granted you a 1 day license prior to confirming your email address.</p>" +
                    $"<p>Please confirm your email address by clicking <a href=\"{callbackUrl}\">here</a>.</p>" +
                    $"<p>Alternatively copy the following link directly into your browser:<br/>{callbackUrl}</p>" +
                    $"<p>Once confirmed you will be granted your 90 day licence.</p>" +
                    $"<p>Please note that the link is only valid for the latest validation email.</p>" +
                    $"<p>Regards<br/>Torvovex</p>"
            };
            string logMessage;
            // The log message returned by EmailHelper is discarded.
            EmailHelper.SendMailRecordToEventLog( manager, message, false, out logMessage );
        }

        /// <summary>
        /// Calls an EmailHelper function to determine availability of an SMTP server and then use it.
        /// </summary>
        public static void SendTrialLicenceStartEmailToUser( ApplicationUserManager manager, ApplicationUser au, string customerContactName, string customerEmail, Uri requestUri )
        {
            // A missing or non-boolean SmtpServerAvailable setting leaves okToSend false, so
            // nothing is sent.
            Boolean okToSend = false;
            Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["SmtpServerAvailable"], out okToSend);
            if (okToSend == true)
            {
                String fromURLEm = requestUri.GetLeftPart(UriPartial.Authority);
                String rootURLEm = fromURLEm + System.Web.VirtualPathUtility.ToAbsolute("~");

                var message = new IdentityMessage
                {
                    Destination = au.Email,
                    Subject = $"TVP server '{rootURLEm}': Trial License Registered",
                    Body = "<p>" +
                        $"Dear {customerContactName}" +
                        "</p>" +
                        $"<p>Thank you for confirming your email address.</p><h3>Your trial licence for the TVP server is now active!</h3>" +
                        "" +
                        $"<p>Regards<br/>Torvovex</p>"
                };
                string logMessage;
                EmailHelper.SendMailRecordToEventLog( manager, message, false, out logMessage );
            }
        }

        /// <summary>
        /// Calls an EmailHelper function to determine availability of an SMTP server and then use it.
        /// </summary>
        public static void SendNewLicenseRequestEmailNotificationToAdmin( ApplicationUserManager manager, Uri requestUri, string requestId, string machineId, string licenceType, string machineType, string userName )
        {
            // Sends to the address in the EmailToAdminAddress setting, and only when
            // SmtpServerAvailable parses as true.
            Boolean okToSend = false;
            Boolean.TryParse( System.Configuration.ConfigurationManager.AppSettings["SmtpServerAvailable"], out okToSend );
            if (okToSend == true)
            {
                String fromURLEm = requestUri.GetLeftPart( UriPartial.Authority );
                String rootURLEm = fromURLEm + System.Web.VirtualPathUtility.ToAbsolute( "~" );

                // Construct tabular info on new license
                StringBuilder sb = new StringBuilder();
                // Builds an HTML table of the request details that is placed into the body.
                sb.Append("<table>");
                sb.AppendFormat("<tr><td><b>Request Id</b></td><td>{0}</td></tr>", requestId);
                sb.AppendFormat("<tr><td><b>Machine Id</b></td><td>{0}</td></tr>", machineId);
                sb.AppendFormat("<tr><td><b>Licence Type</b></td><td>{0}</td></tr>", licenceType);
                sb.AppendFormat("<tr><td><b>Machine Type</b></td><td>{0}</td></tr>", machineType);
                sb.AppendFormat("<tr><td><b>User Name</b></td><td>{0}</td></tr>", userName);
                sb.Append("</table>");

                var email = System.Configuration.ConfigurationManager.AppSettings["EmailToAdminAddress"];

                // The body links to review pages under the application root.
                var message = new IdentityMessage
                {
                    Destination = email,
                    Subject = $"TVP server '{rootURLEm}': License request",
                    Body = $"<p>TVP server '{rootURLEm}' has sent you an email to inform you of a new license request.</p>{sb.ToString()}" +
                           $"<p>Please login to the server to review the request ({rootURLEm}/ARWebServer/Licensing/MachinesWithoutLicense). If the request has already been granted a license but that license has expired then check the license listings instead ({rootURLEm}ARWebServer/Licensing/Licenses).</p>"
                };
                string logMessage;
                EmailHelper.SendMailRecordToEventLog( manager, message, false, out logMessage );
            }
        }

        /// <summary>
        /// Calls an EmailHelper function to determine availability of an SMTP server and then use it.
        /// </summary>
        public static void SendLicenseRequestAcceptedEmailNotificationToCustomer(ApplicationUserManager manager, Uri requestUri, string requestId, string machineId, string licenceType, string machineType, string userName, string licenseId, DateTime issueDate, DateTime expiryDate, String[] licenseFeatures)
        {
            // userName is used as the recipient address, so it must be an email address for
            // delivery.
            Boolean okToSend = false;
            Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["SmtpServerAvailable"], out okToSend);
            if (okToSend == true)
            {
                String fromURLEm = requestUri.GetLeftPart(UriPartial.Authority);
                String rootURLEm = fromURLEm + System.Web.VirtualPathUtility.ToAbsolute("~");

                // Construct tabular info on new license
                StringBuilder sb = new StringBuilder();
                sb.Append("<table>");
                sb.AppendFormat("<tr><td><b>Request Id</b></td><td>{0}</td></tr>", requestId);
                sb.AppendFormat("<tr><td><b>Machine Id</b></td><td>{0}</td></tr>", machineId);
                sb.AppendFormat("<tr><td><b>Licence Type</b></td><td>{0}</td></tr>", licenceType);
                sb.AppendFormat("<tr><td><b>Machine Type</b></td><td>{0}</td></tr>", machineType);
                sb.AppendFormat("<tr><td><b>User Name</b></td><td>{0}</td></tr>", userName);
                sb.AppendFormat("<tr><td><b>License Id</b></td><td>{0}</td></tr>", licenseId);
                // The "F" format gives the full date and long time in the current culture.
                sb.AppendFormat("<tr><td><b>Issue Date</b></td><td>{0}</td></tr>", issueDate.ToString("F"));
                sb.AppendFormat("<tr><td><b>Expiry Date</b></td><td>{0}</td></tr>", expiryDate.ToString("F"));
                // Each feature id becomes a list item; a null licenseFeatures array throws here.
                sb.AppendFormat("<tr><td><b>License Features</b></td><td><ul>{0}</ul></td></tr>", string.Join("", licenseFeatures.Select(a => $"<li>{a}</li>") ));
                sb.Append("</table>");

                var message = new IdentityMessage
                {
                    Destination = userName,
                    Subject = $"TVP server '{rootURLEm}': License request accepted",
                    Body = $"<p>TVP server '{rootURLEm}' has sent you an email to inform you that a license request was accepted.</p>{sb.ToString()}" +
                           $"<p>The device that made the request is now able to visualize data using the SpinFire XR software.</p>"
                };
                string logMessage;
                EmailHelper.SendMailRecordToEventLog(manager, message, false, out logMessage);
            }
        }

        /// <summary>
        /// Calls an EmailHelper function to determine availability of an SMTP server and then use it.
        /// </summary>
        public static void SendNewLicenseEmailNotificationToCustomer( ApplicationUserManager manager, Uri requestUri, string machineId, string licenceType, string machineType, string userName, string licenseId, DateTime issueDate, DateTime expiryDate, String[] licenseFeatures )
        {
            // Same table as the accepted notice minus the request id row, sent to userName.
            Boolean okToSend = false;
            Boolean.TryParse( System.Configuration.ConfigurationManager.AppSettings["SmtpServerAvailable"], out okToSend );
            if (okToSend == true)
            {
                String fromURLEm = requestUri.GetLeftPart( UriPartial.Authority );
                String rootURLEm = fromURLEm + System.Web.VirtualPathUtility.ToAbsolute( "~" );

                // Construct tabular info on new license
                StringBuilder sb = new StringBuilder();
                sb.Append("<table>");
                sb.AppendFormat("<tr><td><b>Machine Id</b></td><td>{0}</td></tr>", machineId);
                sb.AppendFormat("<tr><td><b>Licence Type</b></td><td>{0}</td></tr>", licenceType);
                sb.AppendFormat("<tr><td><b>Machine Type</b></td><td>{0}</td></tr>", machineType);
                sb.AppendFormat("<tr><td><b>User Name</b></td><td>{0}</td></tr>", userName);
                sb.AppendFormat("<tr><td><b>License Id</b></td><td>{0}</td></tr>", licenseId);
                sb.AppendFormat("<tr><td><b>Issue Date</b></td><td>{0}</td></tr>", issueDate.ToString("F"));
                sb.AppendFormat("<tr><td><b>Expiry Date</b></td><td>{0}</td></tr>", expiryDate.ToString("F"));
                sb.AppendFormat("<tr><td><b>License Features</b></td><td><ul>{0}</ul></td></tr>", string.Join("", licenseFeatures.Select(a => $"<li>{a}</li>") ));
                sb.Append("</table>");

                var message = new IdentityMessage
                {
                    Destination = userName,
                    Subject = $"TVP server '{rootURLEm}': New license",
                    Body = $"<p>TVP server '{rootURLEm}' has sent you an email to inform you that a new license was created for a device that you are associated with.</p>{sb.ToString()}" +
                           $"<p>That device (with machineId below) is now able to visualize data using the SpinFire XR software.</p>"
                };
                string logMessage;
                EmailHelper.SendMailRecordToEventLog( manager, message, false, out logMessage );
            }
        }

        /// <summary>
        /// Calls an EmailHelper function to determine availability of an SMTP server and then use it.
        /// </summary>
        public static void SendLicenseUpdatedActiveEmailNotificationToCustomer(ApplicationUserManager manager, Uri requestUri, string machineId, string licenceType, string machineType, string userName, string licenseId, DateTime issueDate, DateTime expiryDate, String[] licenseFeatures)
        {
            // Same content as the new-licence notice but with an 'updated' subject and wording.
            Boolean okToSend = false;
            Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["SmtpServerAvailable"], out okToSend);
            if (okToSend == true)
            {
                String fromURLEm = requestUri.GetLeftPart(UriPartial.Authority);
                String rootURLEm = fromURLEm + System.Web.VirtualPathUtility.ToAbsolute("~");

                // Construct tabular info on new license
                StringBuilder sb = new StringBuilder();
                sb.Append("<table>");
                sb.AppendFormat("<tr><td><b>Machine Id</b></td><td>{0}</td></tr>", machineId);
                sb.AppendFormat("<tr><td><b>Licence Type</b></td><td>{0}</td></tr>", licenceType);
                sb.AppendFormat("<tr><td><b>Machine Type</b></td><td>{0}</td></tr>", machineType);
                sb.AppendFormat("<tr><td><b>User Name</b></td><td>{0}</td></tr>", userName);
                sb.AppendFormat("<tr><td><b>License Id</b></td><td>{0}</td></tr>", licenseId);
                sb.AppendFormat("<tr><td><b>Issue Date</b></td><td>{0}</td></tr>", issueDate.ToString("F"));
                sb.AppendFormat("<tr><td><b>Expiry Date</b></td><td>{0}</td></tr>", expiryDate.ToString("F"));
                sb.AppendFormat("<tr><td><b>License Features</b></td><td><ul>{0}</ul></td></tr>", string.Join("", licenseFeatures.Select(a => $"<li>{a}</li>")));
                sb.Append("</table>");

                var message = new IdentityMessage
                {
                    Destination = userName,
                    Subject = $"TVP server '{rootURLEm}': License updated",
                    Body = $"<p>TVP server '{rootURLEm}' has sent you an email to inform you that a license was updated for a device that you are associated with.</p>{sb.ToString()}" +
                           $"<p>That device (with machineId below) is now able to visualize data using the SpinFire XR software.</p>"
                };
                string logMessage;
                EmailHelper.SendMailRecordToEventLog(manager, message, false, out logMessage);
            }
        }

        /// <summary>
        /// Calls an EmailHelper function to determine availability of an SMTP server and then use it.
        /// </summary>
        public static void SendLicenseExpiredEmailNotificationToAdmin( ApplicationUserManager manager, Uri requestUri, string requestId, string machineId, string licenceType, string machineType, string userName, string licenseId, DateTime issueDate, DateTime expiryDate, String[] licenseFeatures )
        {
            // Admin notice for an expired licence, sent to EmailToAdminAddress only when
            // SmtpServerAvailable is true.
            Boolean okToSend = false;
            Boolean.TryParse( System.Configuration.ConfigurationManager.AppSettings["SmtpServerAvailable"], out okToSend );
            if (okToSend == true)
            {
                String fromURLEm = requestUri.GetLeftPart( UriPartial.Authority );
                String rootURLEm = fromURLEm + System.Web.VirtualPathUtility.ToAbsolute( "~" );

                // Construct tabular info on new license
                StringBuilder sb = new StringBuilder();
                sb.Append("<table>");
                sb.AppendFormat("<tr><td><b>Request Id</b></td><td>{0}</td></tr>", requestId);
                sb.AppendFormat("<tr><td><b>Machine Id</b></td><td>{0}</td></tr>", machineId);
                sb.AppendFormat("<tr><td><b>Licence Type</b></td><td>{0}</td></tr>", licenceType);
                sb.AppendFormat("<tr><td><b>Machine Type</b></td><td>{0}</td></tr>", machineType);
                sb.AppendFormat("<tr><td><b>User Name</b></td><td>{0}</td></tr>", userName);
                sb.AppendFormat("<tr><td><b>License Id</b></td><td>{0}</td></tr>", licenseId);
                sb.AppendFormat("<tr><td><b>Issue Date</b></td><td>{0}</td></tr>", issueDate.ToString("F"));
                sb.AppendFormat("<tr><td><b>Expiry Date</b></td><td>{0}</td></tr>", expiryDate.ToString("F"));
                sb.AppendFormat("<tr><td><b>License Features</b></td><td><ul>{0}</ul></td></tr>", string.Join("", licenseFeatures.Select(a => $"<li>{a}</li>") ));
                sb.Append("</table>");

                var email = System.Configuration.ConfigurationManager.AppSettings["EmailToAdminAddress"];

                var message = new IdentityMessage
                {
                    Destination = email,
                    Subject = $"TVP server '{rootURLEm}': License expired",
                    Body = $"<p>TVP server '{rootURLEm}' has sent you an email to inform you that a license has expired.</p>{sb.ToString()}" +
                           $"<p>Please login to the server to update the expiry date ({rootURLEm}/ARWebServer/Licensing/Licenses) or take no action.</p>"
                };
                string logMessage;
                EmailHelper.SendMailRecordToEventLog( manager, message, false, out logMessage );
            }
        }

        /// <summary>
        /// Creates a 3MonthTrial licence running three calendar months from now, issued by
        /// "System", and links the machine's first registration request to it. The components are
        /// saved by SetupLicenseComponents, but the licence row and the request change are only
        /// added to the context, so the caller must call SaveChanges. customer and machine must not
        /// be null.
        /// </summary>
        public static string Issue3MonthTrialLicence(ApplicationDbContext context, Customer customer, Machine machine)
        {
            string[] licFeatures = new[] { "3MonthTrial" };
            var tn = DateTime.Now;
            var expDate = tn.AddMonths(3);
            var description = "Free 3 month trial license for new customers";
            var issuedBy = "System";

            string licenceId = LicensingHelper.SetupLicenseComponents(context, licFeatures);
            var cml = LicensingHelper.CreateCustomerMachineLicence(licenceId, customer.Id, machine.Id, description, tn, expDate, issuedBy, null, null);
            context.CustomerMachineLicences.Add(cml);

            // Only the first request found for the machine is linked.
            var rr = context.RegistrationRequests.Where(r => r.MachineId == machine.Id).FirstOrDefault();
            if (rr != null)
            {
                rr.LicenseId = licenceId;
            }

            return licenceId;
        }

        /// <summary>
        /// As Issue3MonthTrialLicence but with the PendingEmailConfTrial feature and a two-day
        /// expiry; ConvertEmailConfPendingLicencesToTrialLicences later turns such licences into
        /// three-month trials.
        /// </summary>
        public static string Issue2DayEmailConfPendingTrialLicence(ApplicationDbContext context, Customer customer, Machine machine)
        {
            string[] licFeatures = new[] { "PendingEmailConfTrial" };
            var tn = DateTime.Now;
            var expDate = tn.AddDays(2);
            var description = "Free 2 day licence to allow use until the customers email address is validated";
            var issuedBy = "System";

            string licenceId = LicensingHelper.SetupLicenseComponents(context, licFeatures);
            var cml = LicensingHelper.CreateCustomerMachineLicence(licenceId, customer.Id, machine.Id, description, tn, expDate, issuedBy, null, null);
            context.CustomerMachineLicences.Add(cml);

            var rr = context.RegistrationRequests.Where(r => r.MachineId == machine.Id).FirstOrDefault();
            if (rr != null)
            {
                rr.LicenseId = licenceId;
            }

            return licenceId;
        }

        /// <summary>
        /// One-day variant of the pending-email licence; otherwise identical, including leaving the
        /// licence unsaved.
        /// </summary>
        public static string Issue1DayEmailConfPendingTrialLicence(ApplicationDbContext context, Customer customer, Machine machine)
        {
            string[] licFeatures = new[] { "PendingEmailConfTrial" };
            var tn = DateTime.Now;
            var expDate = tn.AddDays(1);
            var description = "Free 1 day licence to allow use until the customers email address is validated";
            var issuedBy = "System";

            string licenceId = LicensingHelper.SetupLicenseComponents(context, licFeatures);
            var cml = LicensingHelper.CreateCustomerMachineLicence(licenceId, customer.Id, machine.Id, description, tn, expDate, issuedBy, null, null);
            context.CustomerMachineLicences.Add(cml);

            var rr = context.RegistrationRequests.Where(r => r.MachineId == machine.Id).FirstOrDefault();
            if (rr != null)
            {
                rr.LicenseId = licenceId;
            }

            return licenceId;
        }

        /// <summary>
        /// Opens its own context and disables enabled, unexpired non-trial licences beyond limit,
        /// most recently issued first, then adds the number disabled to the caller's counter. With
        /// five such licences and a limit of 3 the two newest are disabled; at or under the limit
        /// nothing changes and disabled is left as it was.
        /// </summary>
        public static void EnforceCustomerMachineLicenceLimit( int limit, ref int disabled )
        {
            var timeNow = DateTime.Now;

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Descending IssueDate puts the newest licences at the front, which is the part
                // the loop disables.
                var cmlsList = context.CustomerMachineLicences.Where(a => a.ExpiryDate > timeNow && a.Enabled == true).OrderByDescending(a => a.IssueDate).Select(a => a).ToList();

                var cmlsLocalList = new List<CustomerMachineLicence>();
                foreach (var cml in cmlsList)
                {
                    // Trial licences are never counted or disabled by this limit.
                    if (IsTrialLicense(context, cml) == false)
                    {
                        cmlsLocalList.Add(cml);
                    }
                }

                cmlsList.Clear();

                Int32 licences_current = cmlsLocalList.Count();
                if (licences_current > limit)
                {
                    Int32 licences_to_disable = licences_current - limit;
                    for( Int32 i = 0; i < licences_to_disable; i++)
                    {
                        // Only the Enabled flag changes; the licence and its components remain.
                        cmlsLocalList[i].Enabled = false;
                    }

                    context.SaveChanges();
                    // Incremented rather than set, so a caller can accumulate the total across
                    // several limit checks.
                    disabled += licences_to_disable;
                }
            }

            return;
        }

        /// <summary>
        /// Opens its own context and, when more enabled, unexpired non-trial licences hold the
        /// feature than limit, removes that feature's component from the excess licences instead of
        /// disabling them. Adds the number trimmed to disabled and writes a usage log entry.
        /// </summary>
        public static void EnforceCustomerMachineLicenceFeatureLimit(string licFeatureId, int limit, ref int disabled)
        {
            var timeNow = DateTime.Now;

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // The query has no ordering, so which licences lose the feature depends on the
                // order the database returns.
                var cmlsList = context.LicenseComponents.Where(a => a.LicenseableFeatureId == licFeatureId)
                    .SelectMany(lid => context.CustomerMachineLicences.Where(a => a.Id == lid.LicenseId && a.ExpiryDate > timeNow && a.Enabled == true), (lid, l) => l)
                    .ToList();

                var cmlsLocalList = new List<CustomerMachineLicence>();
                foreach (var cml in cmlsList)
                {
                    if (IsTrialLicense(context, cml) == false)
                    {
                        cmlsLocalList.Add(cml);
                    }
                }

                cmlsList.Clear();

                Int32 licences_current = cmlsLocalList.Count();
                if (licences_current > limit)
                {
                    // This will trim back the possible list
                    Int32 licences_to_disable = licences_current - limit;
                    for (Int32 i = 0; i < licences_to_disable; i++)
                    {
                        // Copied to a local so the query below captures a plain string.
                        var licId = cmlsLocalList[i].Id;

                        // Removes every component of this feature on the licence, duplicates
                        // included.
                        context.LicenseComponents.RemoveRange(context.LicenseComponents.Where(a => a.LicenseId == licId && a.LicenseableFeatureId == licFeatureId).ToList());
                    }

                    context.SaveChanges();

                    disabled += licences_to_disable;

                    var msg = $"Removed feature {licFeatureId} from {licences_to_disable} 'Pro' license(s) to meet license feature count of {limit}.";
                    // Logged only when something was removed.
                    UsageLogHelper.AddUsageLogEntry("ProductLicense", "DisableLicense", false, 8, null, msg);
                }
            }

            return;
        }

        /// <summary>
        /// Counts enabled, unexpired licences without the 3MonthTrial feature across all machines,
        /// running one component query per licence.
        /// </summary>
        public static Int32 GetActiveProLicenceCount(ApplicationDbContext context)
        {
            var timeNow = DateTime.Now;
            var cmlsList = context.CustomerMachineLicences.Where(a => a.ExpiryDate > timeNow && a.Enabled == true).Select(a => a).ToList();

            var cmlsLocalList = new List<CustomerMachineLicence>();
            foreach (var cml in cmlsList)
            {
                if (IsTrialLicense(context, cml) == false)
                {
                    cmlsLocalList.Add(cml);
                }
            }

            cmlsList.Clear();

            return cmlsLocalList.Count();
        }

        /// <summary>
        /// Counts enabled, unexpired non-trial licences carrying the feature; the join yields one
        /// row per component, so a licence with the feature twice is counted twice.
        /// </summary>
        public static Int32 GetActiveLicenceFeatureCount(ApplicationDbContext context, string licFeatureId)
        {
            var timeNow = DateTime.Now;

            var cmlsList = context.LicenseComponents.Where(a => a.LicenseableFeatureId == licFeatureId)
                .Select(a => a.LicenseId)
                .SelectMany(lid => context.CustomerMachineLicences.Where(a => a.Id == lid && a.ExpiryDate > timeNow && a.Enabled == true), (lid, l) => l)
                .ToList();

            var cmlsLocalList = new List<CustomerMachineLicence>();
            foreach (var cml in cmlsList)
            {
                if (IsTrialLicense(context, cml) == false)
                {
                    cmlsLocalList.Add(cml);
                }
            }

            return cmlsLocalList.Count();
        }

        /// <summary>
        /// Feature ids of all components on the licence; an unknown id gives an empty array.
        /// </summary>
        public static string[] GetFeaturesOfLicense(ApplicationDbContext context, string licenseId)
        {
            return context.LicenseComponents.Where(a => a.LicenseId == licenseId).Select( a => a.LicenseableFeatureId ).ToArray();
        }

        /// <summary>
        /// Stamps LastCheckoutDate with local now and saves; an unknown id does nothing.
        /// </summary>
        public static void RecordLicenseCheckout(ApplicationDbContext context, string licenseId)
        {
            var cml = context.CustomerMachineLicences.Where(a => a.Id == licenseId).FirstOrDefault();
            if (cml != null)
            {
                cml.LastCheckoutDate = DateTime.Now;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// PBKDF2 over the password with a random 16-byte salt, 1000 iterations and a 32-byte
        /// subkey. The output is 49 bytes, base64 encoded to 68 characters: byte 0 is not written,
        /// bytes 1 to 16 hold the salt and 17 to 48 the subkey. Each call differs, so checking a
        /// password means reading the salt back from bytes 1 to 16 and deriving again.
        /// </summary>
        public static string HashPassword(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            byte[] salt;
            byte[] subkey;
            // This constructor generates the random salt itself, read back through the Salt
            // property.
            using (var deriveBytes = new Rfc2898DeriveBytes(password, 16, 1000))
            {
                salt = deriveBytes.Salt;
                subkey = deriveBytes.GetBytes(32);
            }

            var outputBytes = new byte[1 + 16 + 32];
            Buffer.BlockCopy(salt, 0, outputBytes, 1, 16);
            Buffer.BlockCopy(subkey, 0, outputBytes, 1 + 16, 32);

            return Convert.ToBase64String(outputBytes);
        }

        /// <summary>
        /// Deterministic variant with a fixed salt: the same password always yields the same
        /// 44-character base64 string, so results can be compared directly. The output is 33 bytes,
        /// with byte 0 not written and bytes 1 to 32 holding the subkey.
        /// </summary>
        public static string HashPasswordFixedSalt(string password)
        {
            byte[] salt = System.Text.Encoding.UTF8.GetBytes("8F0AB13A");

            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            byte[] salt_preset;
            byte[] subkey;

            salt_preset = salt;

            using (var deriveBytes = new Rfc2898DeriveBytes(password, salt_preset, 1000))
            {
                subkey = deriveBytes.GetBytes(32);
            }

            var outputBytes = new byte[1 + 32];
            Buffer.BlockCopy(subkey, 0, outputBytes, 1, 32);

            return Convert.ToBase64String(outputBytes);
        }

        /// <summary>
        /// Reads the link timestamp stored in the running assembly's PE file and returns it as UTC.
        /// Only the first 2048 bytes are read, so the headers must lie within them.
        /// </summary>
        public static DateTime GetLinkerTimeUtc()
        {
            var filePath = Assembly.GetExecutingAssembly().Location;
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;

            var buffer = new byte[2048];

            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                stream.Read(buffer, 0, 2048);

            // Offset 60 holds the position of the PE header, read as a 32-bit little-endian
            // integer.
            var offset = BitConverter.ToInt32(buffer, c_PeHeaderOffset);
            // The COFF TimeDateStamp sits 8 bytes past the PE header start and counts seconds
            // since the Unix epoch.
            var secondsSince1970 = BitConverter.ToInt32(buffer, offset + c_LinkerTimestampOffset);

            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var linkTimeUtc = epoch.AddSeconds(secondsSince1970);

            return linkTimeUtc;
        }

        /// <summary>
        /// Assembly version of the running code, as given by its assembly name.
        /// </summary>
        public static Version GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Parses with the named culture when one is given, otherwise with the current culture.
        /// GetCultureInfo raises CultureNotFoundException for an unknown name rather than returning
        /// null. dt is assigned on every path, default on failure.
        /// </summary>
        public static bool ParseDateTimeString(string dtString, string cultureName, out DateTime dt)
        {
            bool parsed = false;

            if (!String.IsNullOrWhiteSpace(cultureName))
            {
                // Parse
                var ci = System.Globalization.CultureInfo.GetCultureInfo(cultureName);
                if (ci != null)
                {
                    parsed = DateTime.TryParse(dtString, ci, System.Globalization.DateTimeStyles.None, out dt);
                }
                else
                {
                    parsed = DateTime.TryParse(dtString, out dt);
                }
            }
            else
            {
                parsed = DateTime.TryParse(dtString, out dt);
            }

            return parsed;
        }

        /// <summary>
        /// Tries every culture the system knows, in the order GetCultures returns them, and stops
        /// at the first that parses. A string readable several ways, such as day-month versus
        /// month-day, takes the reading of whichever culture comes first. Null or blank input
        /// returns false with dt default and dateCulture null.
        /// </summary>
        public static bool ParseDateTimeStringUnknownCulture(string dtString, out DateTime dt, out System.Globalization.CultureInfo dateCulture)
        {
            bool parsed = false;
            dt = default(DateTime);
            dateCulture = null;

            if (!String.IsNullOrWhiteSpace(dtString))
            {
                // Dig out all string cultures
                var cis = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures);

                foreach (var ci in cis)
                {
                    parsed = DateTime.TryParse(dtString, ci, System.Globalization.DateTimeStyles.None, out dt);
                    if (parsed == true)
                    {
                        dateCulture = ci;
                        break;
                    }
                }
            }

            return parsed;
        }

        /// <summary>
        /// Treats the DateTime's fields as a wall-clock time in the named IANA zone from NodaTime's
        /// TZDB provider and returns that instant as server local time. A null or unknown zone id
        /// returns null. Local times skipped or repeated by clock changes are resolved leniently
        /// instead of throwing.
        /// </summary>
        public static DateTime? GetLocalDateTimeFromSuppliedDateTime(DateTime dateTime, string timeZone, string calendar)
        {
            var tz = timeZone == null ? null : NodaTime.DateTimeZoneProviders.Tzdb.GetZoneOrNull(timeZone);
            if (tz == null)
            {
                return null;
            }

            NodaTime.CalendarSystem calSys = NodaTime.CalendarSystem.Iso;
            // buddhist, chinese, roc, any unlisted name and null all keep the ISO calendar.
            switch (calendar)
            {
                case "buddhist":
                    break;
                case "chinese":
                    break;
                case "coptic":
                    calSys = NodaTime.CalendarSystem.Coptic;
                    break;
                case "gregory":
                    calSys = NodaTime.CalendarSystem.Gregorian;
                    break;
                case "hebrew":
                    calSys = NodaTime.CalendarSystem.HebrewCivil;
                    break;
                case "islamic":
                    calSys = NodaTime.CalendarSystem.IslamicBcl;
                    break;
                case "islamic-umalqura":
                    calSys = NodaTime.CalendarSystem.UmAlQura;
                    break;
                case "iso8601":
                    calSys = NodaTime.CalendarSystem.Iso;
                    break;
                case "persian":
                    calSys = NodaTime.CalendarSystem.PersianSimple;
                    break;
                case "roc":
                    break;
            }

            // Supplied date is in which timezone
            var correctedDateTime = NodaTime.LocalDateTime.FromDateTime(dateTime, calSys).InZoneLeniently(tz);

            // 31/08/2018 00:00:00 in zone Europe/London (+01) is 30/08/2018 23:00:00 in UTC
            return correctedDateTime.ToDateTimeOffset().LocalDateTime;
        }

        /// <summary>
        /// Parses in stages: with the given locale, then by trying every culture, then converts the
        /// result from the given time zone to server local time. Notes are appended at each step,
        /// so notes must be non-null whenever one is written. Returns whether any parse succeeded;
        /// dt keeps the parsed value if the zone conversion cannot be made.
        /// </summary>
        public static bool TryParseDateTime(string dtString, string locale, string timeZone, string calendar, out DateTime dt, List<string> notes)
        {
            if (dtString != null)
            {
                // Removed specific left to right mark before parsing
                dtString = dtString.Replace("\u200e", string.Empty);
            }

            // See if we can parse with given locale
            bool parsed = ParseDateTimeString(dtString, locale, out dt);
            if (parsed == false)
            {
                // A locale name GetCultureInfo does not know throws in ParseDateTimeString and
                // never reaches this fallback.
                notes.Add(string.Format("Failed to parse date string '{0}' with locale '{1}'.", dtString, locale != null ? locale : "(missing)"));

                // What Culture Info do we need for given locale?
                System.Globalization.CultureInfo localeCi = null;

                // That didn't work lets guess
                parsed = LicensingHelper.ParseDateTimeStringUnknownCulture(dtString, out dt, out localeCi);
                if (parsed == true)
                {
                    notes.Add(string.Format("Was able to parse date string '{0}' with locale '{1}'.", dtString, localeCi.EnglishName));
                }
                else
                {
                    notes.Add(string.Format("Failed to parse date string '{0}'.", dtString));
                }
            }

            if (parsed == true)
            {
                // Take into account any timezone and calendars that are supplied
                var localDateTimeFromSupplied = GetLocalDateTimeFromSuppliedDateTime(dt, timeZone, calendar);
                // Without a usable zone, dt keeps the parsed value unconverted.
                if (localDateTimeFromSupplied != null)
                {
                    notes.Add(string.Format("Date '{0}' in timezone '{1}' and calendar '{2}' is '{3}' in local time.", dt, timeZone, calendar, localDateTimeFromSupplied));

                    dt = localDateTimeFromSupplied.Value;
                }
                else
                {
                    // Noted only when a zone or calendar was actually supplied; a calendar alone
                    // has no effect because the conversion needs a zone.
                    if (!String.IsNullOrEmpty(timeZone) || !String.IsNullOrEmpty(calendar))
                    {
                        notes.Add(string.Format("Failed to make use of supplied timezone '{0}' and calendar '{1}'.", timeZone, calendar));
                    }
                }
            }

            return parsed;
        }
    }
#pragma warning restore CS0618
}
