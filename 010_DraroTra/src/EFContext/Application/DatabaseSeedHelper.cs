/*
 * Fills the application database through Entity Framework with startup data: identity roles, test
 * accounts and their role memberships, a shared folder linked to data directories on disk, part
 * metadata, a catalogue of conversion tool sets and conversions, CAD application records with
 * environment variables, and a default process with its configurations. The Seed methods write
 * through the ApplicationDbContext they are given and save between batches, so later rows can
 * refer to GUID string ids that are already stored. The identity methods append failures to a list
 * the caller supplies instead of throwing. Apart from those and
 * AddAllConceivableTheoremConversions, the seed methods add their fixed rows without looking for
 * existing ones, so repeating a call adds a second set.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Configuration;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.Identity.EntityFramework;
using DraroTra.Logic;
using DraroTra.Models;
using System.Web;
using DraroTra.DAL;
using DraroTra.EFModels.FolderStructure;
using System.Collections.Specialized;
using System.Collections.Generic;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.WebData;

namespace DraroTra.EFContext.Application
{
    /// <summary>
    /// Holds no fields and no state between calls: every method works only on the context and lists
    /// it is passed, and the identity methods build fresh RoleManager and UserManager instances
    /// over that context each time. Any method can be called on its own, but the data is related.
    /// SeedAspNetIdentity uses role names that SeedAspNetRoles also creates, and
    /// SeedFolderStructure only reaches users already stored when it runs.
    /// </summary>
    public class DatabaseSeedHelper
    {
        /// <summary>
        /// Ensures each role in the fixed list exists and creates only the absent ones. Existing
        /// roles are left untouched, so a rerun is harmless, and a name removed from the list is
        /// not deleted from the database. A creation failure does not stop the loop: its messages
        /// are appended to errors and the next name is tried.
        /// </summary>
        public void SeedAspNetRoles(ApplicationDbContext context, List<string> errors)
        {
            // Fifteen role names, matched by exact spelling. Nine of them are also created on
            // demand by SeedAspNetIdentity, so that method and this one can run in either order
            // without creating duplicates.
            string[] aspNetRoles = new string[] {
                "Admin",
                "SubAdmin",
                "LicenceCutter",
                "CadFileUploader",
                "MetadataUploader",
                "ContentPropertyEditor",
                "ProgramManager",
                "ExternalProcessing",
                "LibraryUploader",
                "RemoteExpert",
                "LocalProcessing",
                "AutoAllocatingLicenseRecipient",
                "TagAdmin",
                "TagUser",
                "TeamcenterAdmin",
            };

            // The RoleStore wraps the given context, and by default it saves on each create, so no
            // separate SaveChanges is needed in this method.
            RoleManager<IdentityRole> RoleManager = new RoleManager<IdentityRole>(new RoleStore<IdentityRole>(context));

            foreach (string role in aspNetRoles)
            {
                // This check makes the loop idempotent: on a second run every name is found and
                // nothing is written.
                if (!RoleManager.RoleExists(role))
                {
                    var roleobj = new IdentityRole { Name = role };
                    var resultRole = RoleManager.Create(roleobj);
                    // A failed IdentityResult, for example one where the role validator rejects
                    // the name, is not thrown; its messages are collected and the loop goes on to
                    // the next role.
                    if (!resultRole.Succeeded)
                    {
                        errors.AddRange(resultRole.Errors);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the nine roles and nine test accounts it needs if they are absent, then puts
        /// accounts into roles. The order matters because a membership needs both the user and the
        /// role object. The helpers return null when a create fails, and CheckOrSetUserInRole then
        /// skips that pair. Every failure ends up in identitySetupErrors; this method neither
        /// throws on failures nor returns a status.
        /// </summary>
        public void SeedAspNetIdentity(ApplicationDbContext context, List<string> identitySetupErrors)
        {
            // Both managers wrap stores over the same context, so rows written through one are
            // visible to lookups made by the other within this call.
            var rolemgr = new RoleManager<IdentityRole>(new RoleStore<IdentityRole>(context));
            var usermgr = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(context));

            // GetOrCreateRole looks each role up by name first, so after SeedAspNetRoles the
            // stored rows are reused, and if this method runs first it creates them.
            var adminRole = GetOrCreateRole(rolemgr, "Admin", identitySetupErrors);
            var subadminRole = GetOrCreateRole(rolemgr, "SubAdmin", identitySetupErrors);
            var licensecutterRole = GetOrCreateRole(rolemgr, "LicenceCutter", identitySetupErrors);
            var cadfileuploaderRole = GetOrCreateRole(rolemgr, "CadFileUploader", identitySetupErrors);
            var metadatauploaderRole = GetOrCreateRole(rolemgr, "MetadataUploader", identitySetupErrors);
            var contentpropertyEditorRole = GetOrCreateRole(rolemgr, "ContentPropertyEditor", identitySetupErrors);
            var remoteExpertRole = GetOrCreateRole(rolemgr, "RemoteExpert", identitySetupErrors);
            var tagAdminRole = GetOrCreateRole(rolemgr, "TagAdmin", identitySetupErrors);
            var tagUserRole = GetOrCreateRole(rolemgr, "TagUser", identitySetupErrors);

            // Accounts are matched by email. An existing account is returned unchanged, so a rerun
            // does not reset its password or its other fields. A null result means creation
            // failed, and the reason is already in identitySetupErrors.
            var admin1user = GetOrCreateUser(usermgr, "tesadmin1@tes.example", "<SEED_PASSWORD_ADMIN1>", identitySetupErrors);
            var admin2user = GetOrCreateUser(usermgr, "tesadmin2@tes.example", "<SEED_PASSWORD_ADMIN2>", identitySetupErrors);

            var progman1user = GetOrCreateUser(usermgr, "tesprogman1@tes.example", "<SEED_PASSWORD_PROGMAN1>", identitySetupErrors);

            var licensor1user = GetOrCreateUser(usermgr, "teslicensor1@tes.example", "<SEED_PASSWORD_LICENSOR1>", identitySetupErrors);

            // user1user and user4user are created, but neither is given a role below.
            var user1user = GetOrCreateUser(usermgr, "tesuser1@tes.example", "<SEED_PASSWORD_USER1>", identitySetupErrors);
            var user2user = GetOrCreateUser(usermgr, "tesuser2@tes.example", "<SEED_PASSWORD_USER2>", identitySetupErrors);
            var user3user = GetOrCreateUser(usermgr, "tesuser3@tes.example", "<SEED_PASSWORD_USER3>", identitySetupErrors);
            var user4user = GetOrCreateUser(usermgr, "tesuser4@tes.example", "<SEED_PASSWORD_USER4>", identitySetupErrors);

            var rexpert1user = GetOrCreateUser(usermgr, "remoteexpert1@tes.example", "<SEED_PASSWORD_REMOTEEXPERT1>", identitySetupErrors);

            // Memberships are checked before being added, so reruns add nothing. admin2user ends
            // up in two roles, Admin here and LicenceCutter below. progman1user gets SubAdmin and
            // TagAdmin, user2user gets CadFileUploader and TagUser, and user3user gets
            // CadFileUploader and MetadataUploader.
            CheckOrSetUserInRole(usermgr, admin1user, adminRole, identitySetupErrors);
            CheckOrSetUserInRole(usermgr, admin2user, adminRole, identitySetupErrors);

            CheckOrSetUserInRole(usermgr, progman1user, subadminRole, identitySetupErrors);

            CheckOrSetUserInRole(usermgr, user2user, cadfileuploaderRole, identitySetupErrors);
            CheckOrSetUserInRole(usermgr, user3user, cadfileuploaderRole, identitySetupErrors);
            CheckOrSetUserInRole(usermgr, user3user, metadatauploaderRole, identitySetupErrors);

            CheckOrSetUserInRole(usermgr, licensor1user, licensecutterRole, identitySetupErrors);
            CheckOrSetUserInRole(usermgr, admin2user, licensecutterRole, identitySetupErrors);

            // rexpert1user is the only account placed in RemoteExpert. contentpropertyEditorRole,
            // which is created above, is given to no account in this method.
            CheckOrSetUserInRole(usermgr, rexpert1user, remoteExpertRole, identitySetupErrors);

            CheckOrSetUserInRole(usermgr, progman1user, tagAdminRole, identitySetupErrors);
            CheckOrSetUserInRole(usermgr, user2user, tagUserRole, identitySetupErrors);
        }

        /// <summary>
        /// Creates one folder named Common, calls UserUploadHelper once for each stored user, then
        /// links every subdirectory name found under the configured VRData directory as content of
        /// the Common folder. Nothing looks for an existing Common folder, so each call adds
        /// another one with a new GUID id and links the data directories to that new folder.
        /// </summary>
        public void SeedFolderStructure(ApplicationDbContext context)
        {
            Console.WriteLine("Seeding FolderStructure tables");

            // COMMON DIRECTORY
            string commonFolderId = Guid.NewGuid().ToString();
            // The id is generated in code rather than by the database, so it can be passed to
            // SetAsFolderContent below without reading the row back.
            var commonFolder = new Folder
            {
                Id = commonFolderId,
                Name = "Common",
                Description = "A shared resource for all customers"
            };
            context.Folders.Add(commonFolder);
            // The Common folder is saved before any content links are made, so the row already
            // exists when FolderHelper refers to its id.
            context.SaveChanges();

            // USERNAME DIRECTORIES
            var allUsers = context.Users.Select(a => a.Id).ToList();
            // The ids were read into a list first, so no query is still being enumerated on this
            // context while the helper uses it. Only users stored when that list was read are
            // covered; accounts created afterwards are not reached by this loop.
            foreach (string userId in allUsers)
            {
                UserUploadHelper.EnsureUserFolderExists(context, userId);
            }

            // VRDATA - The common area per datadirectory/customer.
            // Update VRDATA content to Common folder
            var vrDatas = FindAllVrDataIds();
            // Each directory name under VRData is treated as a content id. When there are no
            // subdirectories the array is empty and nothing is linked.
            foreach (string vrData in vrDatas)
            {
                // A one-element array is passed, so each data id is linked to the Common folder
                // only.
                FolderHelper.SetAsFolderContent(context, vrData, new String[] { commonFolderId });
            }
        }

        /// <summary>
        /// Returns the bare names, not the full paths, of the immediate subdirectories of
        /// DataDir\VRData, and creates VRData first if it is absent. The order is whatever
        /// Directory.GetDirectories returns, which is not guaranteed to be sorted.
        /// </summary>
        private String[] FindAllVrDataIds()
        {
            // If the DataDir app setting is absent this value is null and Path.Combine throws
            // ArgumentNullException. A relative value is resolved against the current directory by
            // the Directory calls that follow.
            string datadir = ConfigurationManager.AppSettings["DataDir"];
            var vrDir = Path.Combine(datadir, "VRData");
            // Creating the directory keeps GetDirectories from throwing DirectoryNotFoundException
            // on a fresh data directory; in that case it returns an empty array.
            if (!Directory.Exists(vrDir)) { Directory.CreateDirectory(vrDir); }

            var vrDirs = Directory.GetDirectories(vrDir);
            int vrDirCount = vrDirs.Count();

            var vrDatas = new String[vrDirCount];
            for (int i = 0; i < vrDirCount; i++)
            {
                // GetFileName returns the last path segment, so <DataDir>\VRData\abc becomes abc.
                // Directories nested deeper than the first level are not listed.
                vrDatas[i] = Path.GetFileName(vrDirs[i]);
            }
            return vrDatas;
        }


        /// <summary>
        /// Returns the stored role with this name, or creates it when FindByName gives null. If
        /// creation fails, the new object is discarded, null is returned and the result's messages
        /// are added to identitySetupErrors, so callers must accept a null role.
        /// </summary>
        private IdentityRole GetOrCreateRole(RoleManager<IdentityRole> roleManager, String name, List<String> identitySetupErrors)
        {
            var roleobj = roleManager.FindByName(name);
            if (roleobj == null)
            {
                roleobj = new IdentityRole(name);
                var resultRole = roleManager.Create(roleobj);
                if (!resultRole.Succeeded)
                {
                    // Setting the object to null stops callers from treating an unsaved role as a
                    // real one; CheckOrSetUserInRole skips null roles.
                    roleobj = null;
                    identitySetupErrors.AddRange(resultRole.Errors);
                }
            }
            return roleobj;
        }

        /// <summary>
        /// Returns the account with this email, or creates one that uses the email as both Email
        /// and UserName. A failed create, such as a password or user name rejected by the manager's
        /// validators, gives null and adds its messages to identitySetupErrors. The password is
        /// used only when the account is new.
        /// </summary>
        private ApplicationUser GetOrCreateUser(UserManager<ApplicationUser> userManager, String email, String password, List<String> identitySetupErrors)
        {
            var user = userManager.FindByEmail(email);
            if (user == null)
            {
                // The new account is enabled and allows lockout. CreatedOnUtc is stamped only
                // here, so later runs that find the user keep the first timestamp.
                user = new ApplicationUser { CreatedOnUtc = DateTime.UtcNow, Email = email, Enabled = true, UserName = email, LockoutEnabled = true };
                var resultUser = userManager.Create(user, password);
                if (!resultUser.Succeeded)
                {
                    user = null;
                    identitySetupErrors.AddRange(resultUser.Errors);
                }
            }
            return user;
        }

        /// <summary>
        /// Puts the user in the role unless the user is already a member, and returns true when the
        /// user ends up in it. A null user or role, left by a failed GetOrCreate call, gives false
        /// without adding a message, because the reason was recorded when creation failed. Only
        /// AddToRole failures add messages here.
        /// </summary>
        private bool CheckOrSetUserInRole(UserManager<ApplicationUser> userManager, ApplicationUser user, Microsoft.AspNet.Identity.EntityFramework.IdentityRole role, List<String> identitySetupErrors)
        {
            bool success = false;
            var errorList = new List<String>();
            if (user == null || role == null)
            {
                success = false;
            }
            else if (userManager.IsInRole(user.Id, role.Name))
            {
                success = true;
            }
            else
            {
                var result = userManager.AddToRole(user.Id, role.Name);
                if (result.Succeeded)
                {
                    success = true;
                }
                else
                {
                    errorList.AddRange(result.Errors);
                }
            }
            // Errors are gathered in a local list and appended once. On success, and in the null
            // case, that list is empty and nothing is added.
            identitySetupErrors.AddRange(errorList);
            return success;
        }


        /// <summary>
        /// Inserts default categories, category items and item enrollments from PartMetadataHelper,
        /// saving each set before the next one is added. It then has the helper generate random
        /// part data and adds one renderer recommendation. Nothing in this method checks for
        /// existing rows.
        /// </summary>
        public void SeedPartMetadata(ApplicationDbContext context)
        {
            Console.WriteLine("Seeding Part Metadata database");
            PartMetadataHelper.GetDefaultCategories().ForEach(s => context.Categories.Add(s));
            // Saving after each set keeps the order categories, then items, then enrollments, so
            // each set is added only after the rows before it are stored.
            context.SaveChanges();

            PartMetadataHelper.GetDefaultCategoryItems().ForEach(s => context.CategoryItems.Add(s));
            context.SaveChanges();

            PartMetadataHelper.GetDefaultCategoryItemEnrollments().ForEach(s => context.CategoryItemEnrollments.Add(s));
            context.SaveChanges();

            // This count is passed straight to GenerateRandomDataForParts together with the
            // context.
            int FakeRandomMetadataWarehouseCount = 150;
            PartMetadataHelper.GenerateRandomDataForParts(FakeRandomMetadataWarehouseCount, context);

            // This row is only added to the context. It reaches the database with the next
            // SaveChanges on the same context, because no save follows it in this method.
            context.DefaultRendererRecommendations.Add(new DefaultRendererRecommendation
            {
                Id = Guid.NewGuid().ToString(),
                Name = "Axis Rotation",
                Value = "0,0,0"
            });
        }

        /// <summary>
        /// Builds the catalogue of tool sets (TheoremCd), the conversions they can run
        /// (TheoremConversion) and the links between them (TheoremCdConversion) in three saved
        /// batches: nine CDs, fourteen conversions, then nineteen links. The links use the GUID ids
        /// assigned in the object initialisers, and the two earlier saves put both parent rows in
        /// the database before any link row is written. No existing rows are looked up, so a rerun
        /// adds another full set with new ids.
        /// </summary>
        public void SeedTheoremCds(ApplicationDbContext context)
        {
            // Ids are fresh GUID strings set here so the link rows at the end can use them
            // directly. CadCD_1 to CadCD_8 and CadCD_ExpEAI are used again below only for their
            // Id.
            var CadCD_1 = new TheoremCd
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CAD_18.5_242NX_WIN64.01",
                InstallationPath = "C:\\Theorem\\CAD_18.5_242NX_WIN64.01",
                ReleaseDate = new DateTime(2017, 12, 15)
            };
            context.TheoremCds.Add(CadCD_1);

            var CadCD_2 = new TheoremCd
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CAD_19.3_CA5CRE_WIN.01",
                InstallationPath = "C:\\Theorem\\CAD_19.3_CA5CRE_WIN.01",
                ReleaseDate = new DateTime(2016, 7, 25)
            };
            context.TheoremCds.Add(CadCD_2);

            var CadCD_3 = new TheoremCd
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CAD_19.3_CA5CVW_WIN.01",
                InstallationPath = "C:\\Theorem\\CAD_19.3_CA5CVW_WIN.01",
                ReleaseDate = new DateTime(2016, 10, 06)
            };
            context.TheoremCds.Add(CadCD_3);

            var CadCD_4 = new TheoremCd
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CAD_19.3_CA5JT_WIN.02",
                InstallationPath = "C:\\Theorem\\CAD_19.3_CA5JT_WIN.02",
                ReleaseDate = new DateTime(2016, 10, 28)
            };
            context.TheoremCds.Add(CadCD_4);

            var CadCD_5 = new TheoremCd
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CAD_19.3_CA5NX_WIN.01",
                InstallationPath = "C:\\Theorem\\CAD_19.3_CA5NX_WIN.01",
                ReleaseDate = new DateTime(2016, 7, 20)
            };
            context.TheoremCds.Add(CadCD_5);

            var CadCD_6 = new TheoremCd
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CAD_19.3_INVJT_WIN.01",
                InstallationPath = "C:\\Theorem\\CAD_19.3_INVJT_WIN.01",
                ReleaseDate = new DateTime(2016, 9, 14)
            };
            context.TheoremCds.Add(CadCD_6);

            var CadCD_7 = new TheoremCd
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CAD_19.4_SWJT_WIN.01",
                InstallationPath = "C:\\Theorem\\CAD_19.4_SWJT_WIN.01",
                ReleaseDate = new DateTime(2016, 9, 14)
            };
            context.TheoremCds.Add(CadCD_7);


            var CadCD_8 = new TheoremCd
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CAD_19.4_NXSDB_WIN.01",
                InstallationPath = "C:\\Theorem\\CAD_19.4_NXSDB_WIN.01",
                ReleaseDate = new DateTime(2017, 1, 3)
            };
            context.TheoremCds.Add(CadCD_8);

            var CadCD_ExpEAI = new TheoremCd
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CAD_15.2_EAI3DX_WIN64.01",
                InstallationPath = "C:\\Users\\builduser\\Desktop\\cdCAD_15.2_EAI3DX_WIN64.01",
                ReleaseDate = new DateTime(2012, 11, 30)
            };
            context.TheoremCds.Add(CadCD_ExpEAI);

            // First save: all nine CD rows are stored before any conversion or link is added.
            context.SaveChanges();

            // Each conversion's Name is its Input and Output joined by an underscore, for example
            // Viewer_JT. AddAllConceivableTheoremConversions builds names the same way when it
            // adds pairs, and it matches existing rows by Input and Output.
            var viewerjtConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "Viewer_JT",
                Input = "Viewer",
                Output = "JT"
            };
            context.TheoremConversions.Add(viewerjtConversion);

            var catJTConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CATIA526_JT",
                Input = "CATIA526",
                Output = "JT"
            };
            context.TheoremConversions.Add(catJTConversion);

            var catVIEWERConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CATIA526_Viewer",
                Input = "CATIA526",
                Output = "Viewer"
            };
            context.TheoremConversions.Add(catVIEWERConversion);

            var nxVIEWERConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "UnigraphicsNX10_Viewer",
                Input = "UnigraphicsNX10",
                Output = "Viewer"
            };
            context.TheoremConversions.Add(nxVIEWERConversion);

            var pro2VIEWERConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "ProEngineerCR2_Viewer",
                Input = "ProEngineerCR2",
                Output = "Viewer"
            };
            context.TheoremConversions.Add(pro2VIEWERConversion);

            var stepVIEWERConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "STEP_Viewer",
                Input = "STEP",
                Output = "Viewer"
            };
            context.TheoremConversions.Add(stepVIEWERConversion);


            var swJTConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "SolidWorks2015_JT",
                Input = "SolidWorks2015",
                Output = "JT"
            };
            context.TheoremConversions.Add(swJTConversion);

            var swVIEWERConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "SolidWorks2015_Viewer",
                Input = "SolidWorks2015",
                Output = "Viewer"
            };
            context.TheoremConversions.Add(swVIEWERConversion);


            var invJTConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "Inventor_JT",
                Input = "Inventor",
                Output = "JT"
            };
            context.TheoremConversions.Add(invJTConversion);

            var invVIEWERConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "Inventor_Viewer",
                Input = "Inventor",
                Output = "Viewer"
            };
            context.TheoremConversions.Add(invVIEWERConversion);

            var pvVIEWERConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "ProductView_Viewer",
                Input = "ProductView",
                Output = "Viewer"
            };
            context.TheoremConversions.Add(pvVIEWERConversion);

            var jtVIEWERConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "JT_Viewer",
                Input = "JT",
                Output = "Viewer"
            };
            context.TheoremConversions.Add(jtVIEWERConversion);

            var sdbVIEWERConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "SurfDB_Viewer",
                Input = "SurfDB",
                Output = "Viewer"
            };
            context.TheoremConversions.Add(sdbVIEWERConversion);

            // expJTConversion is linked only to CadCD_ExpEAI below.
            var expJTConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Name = "3DXML_JT",
                Input = "3DXML",
                Output = "JT"
            };
            context.TheoremConversions.Add(expJTConversion);

            // Second save: all fourteen conversion rows exist before the links that point at them
            // are added.
            context.SaveChanges();

            // Links carry only the two foreign keys and have no Id of their own. CadCD_4 receives
            // four conversions: jtVIEWERConversion, viewerjtConversion, catJTConversion and
            // catVIEWERConversion. Which conversion a link carries is set by TheoremConversionId,
            // not by the link's variable name.
            var t8JTviewerJT = new TheoremCdConversion
            {
                TheoremCdId = CadCD_4.Id,
                TheoremConversionId = jtVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8JTviewerJT); //t8JTviewerJT

            var t8JTviewerROCCAD = new TheoremCdConversion
            {
                TheoremCdId = CadCD_4.Id,
                TheoremConversionId = viewerjtConversion.Id
            };
            context.TheoremCdConversions.Add(t8JTviewerROCCAD); //t8JTviewerROCCAD

            var t8JTroccadviewer = new TheoremCdConversion
            {
                TheoremCdId = CadCD_4.Id,
                TheoremConversionId = catJTConversion.Id
            };
            context.TheoremCdConversions.Add(t8JTroccadviewer); //t8JTroccadviewer

            var t8JTroccadJT = new TheoremCdConversion
            {
                TheoremCdId = CadCD_4.Id,
                TheoremConversionId = catVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8JTroccadJT); //t8JTroccadJT

            // One conversion can be offered by several CDs. catVIEWERConversion is linked to
            // CadCD_4, CadCD_5, CadCD_2 and CadCD_3, and nxVIEWERConversion is linked to CadCD_5,
            // CadCD_1 and CadCD_8.
            var t8NXviewerNX = new TheoremCdConversion
            {
                TheoremCdId = CadCD_5.Id,
                TheoremConversionId = nxVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8NXviewerNX); //t8NXviewerNX

            var t8NXframeworkviewer = new TheoremCdConversion
            {
                TheoremCdId = CadCD_5.Id,
                TheoremConversionId = catVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8NXframeworkviewer); //t8NXframeworkviewer



            // CadCD_1 gets stepVIEWERConversion here and nxVIEWERConversion next.
            var t8STEPviewerJT = new TheoremCdConversion
            {
                TheoremCdId = CadCD_1.Id,
                TheoremConversionId = stepVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8STEPviewerJT); //t8STEPviewerJT

            var t8STEPviewerNX = new TheoremCdConversion
            {
                TheoremCdId = CadCD_1.Id,
                TheoremConversionId = nxVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8STEPviewerNX); //t8STEPviewerNX



            var t8ProEXviewerV5 = new TheoremCdConversion
            {
                TheoremCdId = CadCD_2.Id,
                TheoremConversionId = pro2VIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8ProEXviewerV5); //t8ProEXviewerV5

            var t8ProEXviewerNX = new TheoremCdConversion
            {
                TheoremCdId = CadCD_2.Id,
                TheoremConversionId = catVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8ProEXviewerNX); //t8ProEXviewerNX



            var t8ProVXviewerNX = new TheoremCdConversion
            {
                TheoremCdId = CadCD_3.Id,
                TheoremConversionId = pvVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8ProVXviewerNX); //t8ProVXviewerNX

            var t8ProVXframeworkviewer = new TheoremCdConversion
            {
                TheoremCdId = CadCD_3.Id,
                TheoremConversionId = catVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8ProVXframeworkviewer); //t8ProVXframeworkviewer



            var t8SWviewerJT = new TheoremCdConversion
            {
                TheoremCdId = CadCD_7.Id,
                TheoremConversionId = swJTConversion.Id
            };
            context.TheoremCdConversions.Add(t8SWviewerJT); //t8SWviewerJT

            var t8SWviewerSW = new TheoremCdConversion
            {
                TheoremCdId = CadCD_7.Id,
                TheoremConversionId = swVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8SWviewerSW); //t8SWviewerSW


            var t8INVviewerJT = new TheoremCdConversion
            {
                TheoremCdId = CadCD_6.Id,
                TheoremConversionId = invJTConversion.Id
            };
            context.TheoremCdConversions.Add(t8INVviewerJT); //t8INVviewerJT

            var t8INVviewerNX = new TheoremCdConversion
            {
                TheoremCdId = CadCD_6.Id,
                TheoremConversionId = invVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8INVviewerNX); //t8INVviewerNX


            var t8NXSDBviewerNX = new TheoremCdConversion
            {
                TheoremCdId = CadCD_8.Id,
                TheoremConversionId = sdbVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8NXSDBviewerNX); //t8NXSDBviewerNX

            var t8NXSDBviewerViewer = new TheoremCdConversion
            {
                TheoremCdId = CadCD_8.Id,
                TheoremConversionId = nxVIEWERConversion.Id
            };
            context.TheoremCdConversions.Add(t8NXSDBviewerViewer); //t8NXSDBviewerViewer

            //EAI CD
            var t8EAIconvJT = new TheoremCdConversion
            {
                TheoremCdId = CadCD_ExpEAI.Id,
                TheoremConversionId = expJTConversion.Id
            };
            // CadCD_ExpEAI has a single link, to expJTConversion, which no other CD offers.
            context.TheoremCdConversions.Add(t8EAIconvJT); //EAI upload

            // Third save writes all nineteen links. Each of the fourteen conversions is now linked
            // to at least one CD.
            context.SaveChanges();
        }
        /// <summary>
        /// Inserts twenty-two CAD application records, eight for each of the first two families and
        /// six for the third, and stores environment variables for each one. Every application is
        /// saved on its own before AddCadEnvironVarsToDb, which saves again, so the variable rows
        /// always refer to a stored application id. No existing rows are checked, so a second call
        /// duplicates them all with new ids.
        /// </summary>
        public void SeedCadApplications(ApplicationDbContext context)
        {
            var cad1 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CATIA521",
                ApplicationFamilyName = "CATIA V5",
                DisplayName = "CATIA V5R21",
                VendorName = "Dassault Systèmes",
                InstallationPath = "C:\\Program Files\\Dassault Systemes\\B21",
                ReleaseDate = new DateTime(2011, 7, 1)
            };
            context.CadApplications.Add(cad1);

            context.SaveChanges();

            // The revision passed to GenerateCatiaEnvVars must match the B-number in
            // InstallationPath, because the generator rebuilds the installation directory from the
            // number instead of reading this record. Here 21 gives a path ending in B21, the same
            // as cad1's.
            var envVars1 = GenerateCatiaEnvVars(21);
            AddCadEnvironVarsToDb(context, cad1.Id, envVars1);


            var cad2 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CATIA522",
                ApplicationFamilyName = "CATIA V5",
                DisplayName = "CATIA V5-6R2012",
                VendorName = "Dassault Systèmes",
                InstallationPath = "C:\\Program Files\\Dassault Systemes\\B22",
                ReleaseDate = new DateTime(2012, 2, 1)
            };
            context.CadApplications.Add(cad2);

            context.SaveChanges();

            var envVars2 = GenerateCatiaEnvVars(22);
            AddCadEnvironVarsToDb(context, cad2.Id, envVars2);

            var cad3 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CATIA523",
                ApplicationFamilyName = "CATIA V5",
                DisplayName = "CATIA V5-6R2013",
                VendorName = "Dassault Systèmes",
                InstallationPath = "C:\\Program Files\\Dassault Systemes\\B23",
                ReleaseDate = new DateTime(2014, 1, 1)
            };
            context.CadApplications.Add(cad3);

            context.SaveChanges();

            var envVars3 = GenerateCatiaEnvVars(23);
            AddCadEnvironVarsToDb(context, cad3.Id, envVars3);

            var cad4 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CATIA524",
                ApplicationFamilyName = "CATIA V5",
                DisplayName = "CATIA V5-6R2014",
                VendorName = "Dassault Systèmes",
                InstallationPath = "C:\\Program Files\\Dassault Systemes\\B24",
                ReleaseDate = new DateTime(2015, 1, 1)
            };
            context.CadApplications.Add(cad4);

            context.SaveChanges();

            var envVars4 = GenerateCatiaEnvVars(24);
            AddCadEnvironVarsToDb(context, cad4.Id, envVars4);

            var cad5 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CATIA525",
                ApplicationFamilyName = "CATIA V5",
                DisplayName = "CATIA V5-6R2015",
                VendorName = "Dassault Systèmes",
                InstallationPath = "C:\\Program Files\\Dassault Systemes\\B25",
                ReleaseDate = new DateTime(2016, 1, 1)
            };
            context.CadApplications.Add(cad5);

            context.SaveChanges();

            var envVars5 = GenerateCatiaEnvVars(25);
            AddCadEnvironVarsToDb(context, cad5.Id, envVars5);

            var cad6 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CATIA526",
                ApplicationFamilyName = "CATIA V5",
                DisplayName = "CATIA V5-6R2016",
                VendorName = "Dassault Systèmes",
                InstallationPath = "C:\\Program Files\\Dassault Systemes\\B26",
                ReleaseDate = new DateTime(2016, 1, 1)
            };
            context.CadApplications.Add(cad6);

            context.SaveChanges();

            var envVars6 = GenerateCatiaEnvVars(26);
            AddCadEnvironVarsToDb(context, cad6.Id, envVars6);

            var cad7 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CATIA527",
                ApplicationFamilyName = "CATIA V5",
                DisplayName = "CATIA V5-6R2017",
                VendorName = "Dassault Systèmes",
                InstallationPath = "C:\\Program Files\\Dassault Systemes\\B27",
                ReleaseDate = new DateTime(2017, 1, 1)
            };
            context.CadApplications.Add(cad7);

            context.SaveChanges();

            var envVars7 = GenerateCatiaEnvVars(27);
            AddCadEnvironVarsToDb(context, cad7.Id, envVars7);

            var cad8 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "CATIA528",
                ApplicationFamilyName = "CATIA V5",
                DisplayName = "CATIA V5-6R2018",
                VendorName = "Dassault Systèmes",
                InstallationPath = "C:\\Program Files\\Dassault Systemes\\B28",
                ReleaseDate = new DateTime(2018, 1, 1)
            };
            context.CadApplications.Add(cad8);

            context.SaveChanges();

            var envVars8 = GenerateCatiaEnvVars(28);
            AddCadEnvironVarsToDb(context, cad8.Id, envVars8);


            var cad9 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "UnigraphicsNX7",
                ApplicationFamilyName = "NX",
                DisplayName = "NX 7",
                VendorName = "Siemens",
                InstallationPath = "C:\\Program Files\\Siemens\\NX 7.0",
                ReleaseDate = new DateTime(2010, 5, 20)
            };
            context.CadApplications.Add(cad9);

            context.SaveChanges();

            // GenerateNxEnvVars receives the version as a float. 7.0f produces a key ending in NX7
            // and a directory value equal to this record's InstallationPath. The number and the
            // path have to be kept in step by hand.
            var envVars9 = GenerateNxEnvVars(7.0f);
            AddCadEnvironVarsToDb(context, cad9.Id, envVars9);


            var cad10 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "UnigraphicsNX75",
                ApplicationFamilyName = "NX",
                DisplayName = "NX 7.5",
                VendorName = "Siemens",
                InstallationPath = "C:\\Program Files\\Siemens\\NX 7.5",
                ReleaseDate = new DateTime(2017, 1, 1)
            };
            context.CadApplications.Add(cad10);

            context.SaveChanges();

            // A fractional version takes the other branch of the generator: 7.5f gives a key
            // ending in NX75 and a value ending in NX 7.5.
            var envVars10 = GenerateNxEnvVars(7.5f);
            AddCadEnvironVarsToDb(context, cad10.Id, envVars10);

            var cad11 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "UnigraphicsNX8",
                ApplicationFamilyName = "NX",
                DisplayName = "NX 8",
                VendorName = "Siemens",
                InstallationPath = "C:\\Program Files\\Siemens\\NX 8.0",
                ReleaseDate = new DateTime(2011, 10, 17)
            };
            context.CadApplications.Add(cad11);

            context.SaveChanges();
            var envVars11 = GenerateNxEnvVars(8.0f);
            AddCadEnvironVarsToDb(context, cad11.Id, envVars11);


            var cad12 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "UnigraphicsNX85",
                ApplicationFamilyName = "NX",
                DisplayName = "NX 8.5",
                VendorName = "Siemens",
                InstallationPath = "C:\\Program Files\\Siemens\\NX 8.5",
                ReleaseDate = new DateTime(2017, 1, 1)
            };
            context.CadApplications.Add(cad12);

            context.SaveChanges();

            var envVars12 = GenerateNxEnvVars(8.5f);
            AddCadEnvironVarsToDb(context, cad12.Id, envVars12);



            var cad13 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "UnigraphicsNX9",
                ApplicationFamilyName = "NX",
                DisplayName = "NX 9",
                VendorName = "Siemens",
                InstallationPath = "C:\\Program Files\\Siemens\\NX 9.0",
                ReleaseDate = new DateTime(2013, 10, 14)
            };
            context.CadApplications.Add(cad13);

            context.SaveChanges();

            var envVars13 = GenerateNxEnvVars(9.0f);
            AddCadEnvironVarsToDb(context, cad13.Id, envVars13);


            var cad14 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "UnigraphicsNX10",
                ApplicationFamilyName = "NX",
                DisplayName = "NX 10",
                VendorName = "Siemens",
                InstallationPath = "C:\\Program Files\\Siemens\\NX 10.0",
                ReleaseDate = new DateTime(2014, 12, 14)
            };
            context.CadApplications.Add(cad14);

            context.SaveChanges();

            var envVars14 = GenerateNxEnvVars(10.0f);
            AddCadEnvironVarsToDb(context, cad14.Id, envVars14);


            var cad15 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "UnigraphicsNX11",
                ApplicationFamilyName = "NX",
                DisplayName = "NX 11",
                VendorName = "Siemens",
                InstallationPath = "C:\\Program Files\\Siemens\\NX 11.0",
                ReleaseDate = new DateTime(2016, 09, 08)
            };
            context.CadApplications.Add(cad15);

            context.SaveChanges();

            var envVars15 = GenerateNxEnvVars(11.0f);
            AddCadEnvironVarsToDb(context, cad15.Id, envVars15);


            var cad16 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "UnigraphicsNX12",
                ApplicationFamilyName = "NX",
                DisplayName = "NX 12",
                VendorName = "Siemens",
                InstallationPath = "C:\\Program Files\\Siemens\\NX 12.0",
                ReleaseDate = new DateTime(2017, 01, 01)
            };
            context.CadApplications.Add(cad16);

            context.SaveChanges();

            var envVars16 = GenerateNxEnvVars(12.0f);
            AddCadEnvironVarsToDb(context, cad16.Id, envVars16);


            var cad17 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "ProEngineerWF5",
                ApplicationFamilyName = "Creo",
                DisplayName = "Pro/E Wildfire 5",
                VendorName = "PTC",
                InstallationPath = "C:\\Program Files (x86)\\proeWildfire 5.0",
                ReleaseDate = new DateTime(2017, 1, 1)
            };
            context.CadApplications.Add(cad17);

            context.SaveChanges();

            // GenerateCreoEnvVars receives the record's own InstallationPath, so for this family
            // the installation variable always equals the stored path. The token WF5 names the key
            // and the start directory.
            var envVar17 = GenerateCreoEnvVars("WF5", cad17.InstallationPath);
            AddCadEnvironVarsToDb(context, cad17.Id, envVar17);


            var cad18 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "ProEngineerCR1",
                ApplicationFamilyName = "Creo",
                DisplayName = "Creo 1.0",
                VendorName = "PTC",
                InstallationPath = "C:\\Program Files\\PTC\\Creo 1.0\\Parametric",
                ReleaseDate = new DateTime(2011, 6, 1)
            };
            context.CadApplications.Add(cad18);

            context.SaveChanges();

            var envVar18 = GenerateCreoEnvVars("CR1", cad18.InstallationPath);
            AddCadEnvironVarsToDb(context, cad18.Id, envVar18);



            var cad19 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "ProEngineerCR2",
                ApplicationFamilyName = "Creo",
                DisplayName = "Creo 2.0",
                VendorName = "PTC",
                InstallationPath = "C:\\Program Files\\PTC\\Creo 2.0\\Parametric",
                ReleaseDate = new DateTime(2012, 4, 9)
            };
            context.CadApplications.Add(cad19);

            context.SaveChanges();

            var envVar19 = GenerateCreoEnvVars("CR2", cad19.InstallationPath);
            AddCadEnvironVarsToDb(context, cad19.Id, envVar19);


            // Because the generator copies InstallationPath, changing a path here also changes the
            // stored installation variable, however many folder levels the path has.
            var cad20 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "ProEngineerCR3",
                ApplicationFamilyName = "Creo",
                DisplayName = "Creo 3.0",
                VendorName = "PTC",
                InstallationPath = "C:\\Program Files\\PTC\\Creo 3.0\\M120\\Parametric",
                ReleaseDate = new DateTime(2014, 6, 17)
            };
            context.CadApplications.Add(cad20);

            context.SaveChanges();

            var envVar20 = GenerateCreoEnvVars("CR3", cad20.InstallationPath);
            AddCadEnvironVarsToDb(context, cad20.Id, envVar20);


            var cad21 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "ProEngineerCR4",
                ApplicationFamilyName = "Creo",
                DisplayName = "Creo 4.0",
                VendorName = "PTC",
                InstallationPath = "C:\\Program Files\\PTC\\Creo 4.0\\F000\\Parametric",
                ReleaseDate = new DateTime(2016, 12, 15)
            };
            context.CadApplications.Add(cad21);

            context.SaveChanges();

            var envVar21 = GenerateCreoEnvVars("CR4", cad21.InstallationPath);
            AddCadEnvironVarsToDb(context, cad21.Id, envVar21);


            var cad22 = new CadApplication
            {
                Id = Guid.NewGuid().ToString(),
                Name = "ProEngineerCR5",
                ApplicationFamilyName = "Creo",
                DisplayName = "Creo 5.0",
                VendorName = "PTC",
                InstallationPath = "C:\\Program Files\\PTC\\Creo 5.0\\F000\\Parametric",
                ReleaseDate = new DateTime(2017, 12, 15)
            };
            context.CadApplications.Add(cad22);

            context.SaveChanges();

            var envVar22 = GenerateCreoEnvVars("CR5", cad22.InstallationPath);
            AddCadEnvironVarsToDb(context, cad22.Id, envVar22);
        }

        /// <summary>
        /// Creates one process named DefaultExperience, three configurations for it and nine
        /// required input/output conversions. The process is saved first so its id exists for the
        /// configuration and conversion rows. Each configuration is then saved on its own, and the
        /// conversions are saved together at the end.
        /// </summary>
        public void SeedTpmProcesses(ApplicationDbContext context)
        {
            TpmProcess process = new TpmProcess
            {
                Id = Guid.NewGuid().ToString(),
                Name = "DefaultExperience"
            };
            context.TpmProcesses.Add(process);
            context.SaveChanges();

            // OptionsString is stored exactly as given, as a space-separated run of option names
            // and values. The configurations differ only in those values and in their texts.
            // HigherPerformance uses 1, 1 and 50000 where Default has 0.7, 5 and 500000, and
            // HigherAccuracy changes only tol, to 0.5.
            TpmProcessConfiguration conf = new TpmProcessConfiguration
            {
                Id = Guid.NewGuid().ToString(),
                TpmProcessId = process.Id,
                Name = "Default",
                Description = "Default optimization. A balance between visualization performance and accurancy.",
                OptionsString = "tol 0.7 dec 5 optTriangleThreshold 500000"
            };
            context.TpmProcessConfigurations.Add(conf);
            context.SaveChanges();

            TpmProcessConfiguration higherP = new TpmProcessConfiguration
            {
                Id = Guid.NewGuid().ToString(),
                TpmProcessId = process.Id,
                Name = "HigherPerformance",
                Description = "Increased tolerances and reduced thresholds for optimization. Creates a model with fewer triangles for better visualization performance at the cost of accuracy. ",
                OptionsString = "tol 1 dec 1 optTriangleThreshold 50000"
            };
            context.TpmProcessConfigurations.Add(higherP);
            context.SaveChanges();

            TpmProcessConfiguration higherA = new TpmProcessConfiguration
            {
                Id = Guid.NewGuid().ToString(),
                TpmProcessId = process.Id,
                Name = "HigherAccuracy",
                Description = "Reduced tolerances for optimization. Creates a higher accuracy model but the higher quantity of triangles may impact visualization performance.",
                OptionsString = "tol 0.5 dec 5 optTriangleThreshold 500000"
            };
            context.TpmProcessConfigurations.Add(higherA);
            context.SaveChanges();

            // Inputs here are family-level names, not the revision-level names used by
            // TheoremConversion rows. Every Input except SolidWorks equals a FamilyInternalName
            // seeded by SeedTheoremFormatRevisionNames, although this method does not check that.
            // These rows have no Id; they set only TpmProcessId, Input and Output.
            TpmProcessRequiredConversion jtv = new TpmProcessRequiredConversion
            {
                TpmProcessId = process.Id,
                Input = "JT",
                Output = "Viewer"
            };
            context.TpmProcessRequiredConversions.Add(jtv);

            TpmProcessRequiredConversion vjt = new TpmProcessRequiredConversion
            {
                TpmProcessId = process.Id,
                Input = "Viewer",
                Output = "JT"
            };
            context.TpmProcessRequiredConversions.Add(vjt);

            TpmProcessRequiredConversion stepv = new TpmProcessRequiredConversion
            {
                TpmProcessId = process.Id,
                Input = "STEP",
                Output = "Viewer"
            };
            context.TpmProcessRequiredConversions.Add(stepv);

            TpmProcessRequiredConversion invjt = new TpmProcessRequiredConversion
            {
                TpmProcessId = process.Id,
                Input = "Inventor",
                Output = "JT"
            };
            context.TpmProcessRequiredConversions.Add(invjt);

            TpmProcessRequiredConversion catjt = new TpmProcessRequiredConversion
            {
                TpmProcessId = process.Id,
                Input = "CATIAV5",
                Output = "JT"
            };
            context.TpmProcessRequiredConversions.Add(catjt);

            TpmProcessRequiredConversion catv = new TpmProcessRequiredConversion
            {
                TpmProcessId = process.Id,
                Input = "CreoView",
                Output = "Viewer"
            };
            context.TpmProcessRequiredConversions.Add(catv);

            TpmProcessRequiredConversion swjtc = new TpmProcessRequiredConversion
            {
                TpmProcessId = process.Id,
                Input = "SolidWorks",
                Output = "JT"
            };
            context.TpmProcessRequiredConversions.Add(swjtc);

            TpmProcessRequiredConversion creov = new TpmProcessRequiredConversion
            {
                TpmProcessId = process.Id,
                Input = "Creo",
                Output = "Viewer"
            };
            context.TpmProcessRequiredConversions.Add(creov);

            TpmProcessRequiredConversion nxv = new TpmProcessRequiredConversion
            {
                TpmProcessId = process.Id,
                Input = "NX",
                Output = "Viewer"
            };
            context.TpmProcessRequiredConversions.Add(nxv);

            // One save stores all nine required conversions.
            context.SaveChanges();
        }
        /// <summary>
        /// Adds only the two conversions between JT and Viewer, one in each direction. It does not
        /// check for rows with the same Input and Output, and SeedTheoremCds adds rows with the
        /// same values, so calling both leaves two of each. AddAllConceivableTheoremConversions
        /// then finds one of them through FirstOrDefault and adds nothing for that pair.
        /// </summary>
        public void SeedConversions(ApplicationDbContext context)
        {
            var jtviewerConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Input = "JT",
                Output = "Viewer",
                Name = "JT_Viewer"
            };
            context.TheoremConversions.Add(jtviewerConversion);

            var viewerjtConversion = new TheoremConversion
            {
                Id = Guid.NewGuid().ToString(),
                Input = "Viewer",
                Output = "JT",
                Name = "Viewer_JT"
            };
            context.TheoremConversions.Add(viewerjtConversion);

            context.SaveChanges();
        }

        /// <summary>
        /// Inserts thirty-three format revision rows, grouped by family, and saves them in one
        /// batch at the end. Several TsInstName values equal the Name values of the CadApplication
        /// records from SeedCadApplications, but the two sets differ: some revisions here have no
        /// application record, and UnigraphicsNX7 has an application record but no revision row.
        /// </summary>
        public void SeedTheoremFormatRevisionNames(ApplicationDbContext context)
        {
            //*******************CATIA Revision Names***********
            var cat519 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CATIA V5",
                FamilyInternalName = "CATIAV5",
                DisplayName = "CATIA V5R19",
                TsInstName = "CATIA519",
                InternalName = "R19",
                Date = new DateTime(2009, 1, 1)
            };
            // InternalName is the short revision token within the family. In this family the
            // tokens run from R19 to R28, in step with the digits in TsInstName.
            context.TheoremFormatRevisionNames.Add(cat519);

            var cat520 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CATIA V5",
                FamilyInternalName = "CATIAV5",
                DisplayName = "CATIA V5R20",
                TsInstName = "CATIA520",
                InternalName = "R20",
                Date = new DateTime(2010, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(cat520);


            var cat521 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CATIA V5",
                FamilyInternalName = "CATIAV5",
                DisplayName = "CATIA V5R21",
                TsInstName = "CATIA521",
                InternalName = "R21",
                Date = new DateTime(2011, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(cat521);


            var cat522 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CATIA V5",
                FamilyInternalName = "CATIAV5",
                DisplayName = "CATIA V5-6R2012",
                TsInstName = "CATIA522",
                InternalName = "R22",
                Date = new DateTime(2012, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(cat522);


            var cat523 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CATIA V5",
                FamilyInternalName = "CATIAV5",
                DisplayName = "CATIA V5-6R2013",
                TsInstName = "CATIA523",
                InternalName = "R23",
                Date = new DateTime(2013, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(cat523);


            var cat524 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CATIA V5",
                FamilyInternalName = "CATIAV5",
                DisplayName = "CATIA V5-6R2014",
                TsInstName = "CATIA524",
                InternalName = "R24",
                Date = new DateTime(2014, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(cat524);

            var cat525 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CATIA V5",
                FamilyInternalName = "CATIAV5",
                DisplayName = "CATIA V5-6R2015",
                TsInstName = "CATIA525",
                InternalName = "R25",
                Date = new DateTime(2015, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(cat525);

            var cat526 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CATIA V5",
                FamilyInternalName = "CATIAV5",
                DisplayName = "CATIA V5-6R2016",
                TsInstName = "CATIA526",
                InternalName = "R26",
                Date = new DateTime(2016, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(cat526);

            var cat527 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CATIA V5",
                FamilyInternalName = "CATIAV5",
                DisplayName = "CATIA V5-6R2017",
                TsInstName = "CATIA527",
                InternalName = "R27",
                Date = new DateTime(2017, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(cat527);

            var cat528 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CATIA V5",
                FamilyInternalName = "CATIAV5",
                DisplayName = "CATIA V5-6R2018",
                TsInstName = "CATIA528",
                InternalName = "R28",
                Date = new DateTime(2018, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(cat528);


            //***********************NX Revision Names**********************
            var nx75 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "NX",
                FamilyInternalName = "NX",
                DisplayName = "NX 7.5",
                TsInstName = "UnigraphicsNX75",
                InternalName = "7.5",
                Date = new DateTime(2008, 1, 1)
            };
            // In this family InternalName is the dotted version, such as 7.5. TsInstName drops the
            // dot (UnigraphicsNX75) and, for whole versions, drops the .0 as well
            // (UnigraphicsNX8), which is the same shortening GenerateNxEnvVars applies to its key.
            context.TheoremFormatRevisionNames.Add(nx75);

            var nx80 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "NX",
                FamilyInternalName = "NX",
                DisplayName = "NX 8.0",
                TsInstName = "UnigraphicsNX8",
                InternalName = "8.0",
                Date = new DateTime(2009, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(nx80);

            var nx85 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "NX",
                FamilyInternalName = "NX",
                DisplayName = "NX 8.5",
                TsInstName = "UnigraphicsNX85",
                InternalName = "8.5",
                Date = new DateTime(2010, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(nx85);


            var nx90 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "NX",
                FamilyInternalName = "NX",
                DisplayName = "NX 9.0",
                TsInstName = "UnigraphicsNX9",
                InternalName = "9.0",
                Date = new DateTime(2011, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(nx90);


            var nx100 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "NX",
                FamilyInternalName = "NX",
                DisplayName = "NX 10.0",
                TsInstName = "UnigraphicsNX10",
                InternalName = "10.0",
                Date = new DateTime(2012, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(nx100);


            var nx110 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "NX",
                FamilyInternalName = "NX",
                DisplayName = "NX 11.0",
                TsInstName = "UnigraphicsNX11",
                InternalName = "11.0",
                Date = new DateTime(2013, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(nx110);


            var nx120 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "NX",
                FamilyInternalName = "NX",
                DisplayName = "NX 12.0",
                TsInstName = "UnigraphicsNX12",
                InternalName = "12.0",
                Date = new DateTime(2014, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(nx120);

            //***********************Creo Revision Names**********************
            var pro = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Creo",
                FamilyInternalName = "Creo",
                DisplayName = "ProEngineer",
                TsInstName = "ProEngineer",
                InternalName = "0",
                Date = new DateTime(2001, 1, 1)
            };
            // The base row has InternalName 0. The other rows of this family use the tokens WF4,
            // WF5 and CR1 to CR5; the ones that have application records are the same tokens
            // passed to GenerateCreoEnvVars.
            context.TheoremFormatRevisionNames.Add(pro);

            var proWF4 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Creo",
                FamilyInternalName = "Creo",
                DisplayName = "Pro/E Wildfire 4.0",
                TsInstName = "ProEngineerWF4",
                InternalName = "WF4",
                Date = new DateTime(2006, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(proWF4);

            var proWF5 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Creo",
                FamilyInternalName = "Creo",
                DisplayName = "Pro/E Wildfire 5.0",
                TsInstName = "ProEngineerWF5",
                InternalName = "WF5",
                Date = new DateTime(2007, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(proWF5);


            var proCR1 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Creo",
                FamilyInternalName = "Creo",
                DisplayName = "Creo 1.0",
                TsInstName = "ProEngineerCR1",
                InternalName = "CR1",
                Date = new DateTime(2010, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(proCR1);

            var proCR2 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Creo",
                FamilyInternalName = "Creo",
                DisplayName = "Creo 2.0",
                TsInstName = "ProEngineerCR2",
                InternalName = "CR2",
                Date = new DateTime(2011, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(proCR2);

            var proCR3 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Creo",
                FamilyInternalName = "Creo",
                DisplayName = "Creo 3.0",
                TsInstName = "ProEngineerCR3",
                InternalName = "CR3",
                Date = new DateTime(2012, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(proCR3);

            var proCR4 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Creo",
                FamilyInternalName = "Creo",
                DisplayName = "Creo 4.0",
                TsInstName = "ProEngineerCR4",
                InternalName = "CR4",
                Date = new DateTime(2013, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(proCR4);

            var proCR5 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Creo",
                FamilyInternalName = "Creo",
                DisplayName = "Creo 5.0",
                TsInstName = "ProEngineerCR5",
                InternalName = "CR5",
                Date = new DateTime(2014, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(proCR5);

            //****************************JT****************************
            var jt = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "JT",
                FamilyInternalName = "JT",
                DisplayName = "JT",
                TsInstName = "JT",
                InternalName = "JT",
                Date = new DateTime(2012, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(jt);

            //*****************************Creo View JT************************
            // CreoView
            var creoViewJt = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "CreoView",
                FamilyInternalName = "CreoView",
                DisplayName = "CreoView",
                TsInstName = "ProductView",
                InternalName = "ProductView",
                Date = new DateTime(2012, 1, 1)
            };
            // TsInstName here is ProductView while both family names are CreoView, so the two
            // kinds of name cannot be swapped: TheoremConversion rows use ProductView and
            // TpmProcessRequiredConversion rows use CreoView.
            context.TheoremFormatRevisionNames.Add(creoViewJt);

            //*********************VIEWER!!!!***************
            var viewer = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Viewer",
                FamilyInternalName = "Viewer",
                DisplayName = "Viewer",
                TsInstName = "Viewer",
                InternalName = "Viewer",
                Date = new DateTime(1999, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(viewer);

            //**********************STEP*************************
            var step = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "STEP",
                FamilyInternalName = "STEP",
                DisplayName = "STEP",
                TsInstName = "STEP",
                InternalName = "STEP",
                Date = new DateTime(2012, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(step);

            //*************************Inv 2015-2017**********************

            var inv15 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Inventor",
                FamilyInternalName = "Inventor",
                DisplayName = "Inventor 2015",
                TsInstName = "Inventor2015",
                InternalName = "2015",
                Date = new DateTime(2015, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(inv15);

            var inv16 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Inventor",
                FamilyInternalName = "Inventor",
                DisplayName = "Inventor 2016",
                TsInstName = "Inventor2016",
                InternalName = "2016",
                Date = new DateTime(2016, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(inv16);

            var inv17 = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "Inventor",
                FamilyInternalName = "Inventor",
                DisplayName = "Inventor 2017",
                TsInstName = "Inventor2017",
                InternalName = "2017",
                Date = new DateTime(2017, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(inv17);

            //*******************SDB************************
            var sdb = new TheoremFormatRevisionName
            {
                Id = Guid.NewGuid().ToString(),
                FamilyDisplayName = "SurfDB",
                FamilyInternalName = "SurfDB",
                DisplayName = "SurfDB",
                TsInstName = "SurfDB",
                InternalName = "SurfDB",
                Date = new DateTime(2000, 1, 1)
            };
            context.TheoremFormatRevisionNames.Add(sdb);

            // All thirty-three rows are written by this single save, so one invalid row stops the
            // whole batch.
            context.SaveChanges();
        }

        /// <summary>
        /// Turns each key of the collection into one CadApplicationEnvironmentVariable row for the
        /// given application id and saves them together. An empty collection adds nothing but still
        /// calls SaveChanges, which also writes anything else pending on the context.
        /// </summary>
        public void AddCadEnvironVarsToDb(ApplicationDbContext context, String cadAppId, NameValueCollection nvc)
        {
            // Enumerating a NameValueCollection yields each key once. If a key were added twice,
            // the indexer would return its values joined with commas; the generators in this class
            // add distinct keys.
            foreach (string key in nvc)
            {
                CadApplicationEnvironmentVariable envVar = new CadApplicationEnvironmentVariable
                {
                    CadApplicationId = cadAppId,
                    Name = key,
                    Value = nvc[key]
                };
                context.CadApplicationEnvVars.Add(envVar);
            }
            context.SaveChanges();
        }
        /// <summary>
        /// Builds three variables from one revision number: an installation directory, a shared
        /// environment directory and an environment name, each keyed by that number. With rev 21
        /// the keys end in R2164_INST, R21_DIRENV and R21_ENV, the installation value ends in B21,
        /// and the environment name contains both V5R21 and B21.
        /// </summary>
        public NameValueCollection GenerateCatiaEnvVars(int rev)
        {
            var envVars = new NameValueCollection();

            String keyInst = string.Format("CATIAV5R{0}64_INST", rev);
            String valInst = string.Format("C:\\Program Files\\Dassault Systemes\\B{0}", rev);
            envVars.Add(keyInst, valInst);

            String keyEnvDir = string.Format("CATIAV5R{0}_DIRENV", rev);
            // The environment directory value is the same for every revision; only its key
            // changes.
            String valEnvDir = "C:\\ProgramData\\DassaultSystemes\\CATEnv";
            envVars.Add(keyEnvDir, valEnvDir);

            String keyEnv = string.Format("CATIAV5R{0}_ENV", rev);
            String valEnv = string.Format("CATIA_P3.V5R{0}.B{0}", rev);
            envVars.Add(keyEnv, valEnv);

            return envVars;
        }

        /// <summary>
        /// Builds one variable naming the installation directory of a version given as a float,
        /// such as 7.5. The key holds the version without a dot, so the version is first reduced to
        /// digits.
        /// </summary>
        public NameValueCollection GenerateNxEnvVars(float rev)
        {
            var envVars = new NameValueCollection();

            // Whole versions are printed with no decimals, and fractional ones are multiplied by
            // ten first, so 8.0f gives 8 and 8.5f gives 85. The x.5 values used by the callers are
            // exact as floats, so rev * 10 is a whole number for them.
            string revNum = (Math.Ceiling(rev) == rev) ? string.Format("{0:0.}", rev) : string.Format("{0:0.}", (rev * 10));
            String key = string.Format("UGII_BASE_DIR_NX{0}", revNum);
            // The directory keeps one decimal place, so 8.0f gives NX 8.0 and 8.5f gives NX 8.5.
            // No format provider is passed, so the decimal separator comes from the current
            // culture.
            String val = string.Format("C:\\Program Files\\Siemens\\NX {0:0.0}", rev);
            envVars.Add(key, val);

            return envVars;
        }

        /// <summary>
        /// Builds two variables: an installation variable whose key carries the rev token and whose
        /// value is instDir unchanged, and a start directory named after the token under a fixed
        /// root. With rev CR3 the keys are PROE_INST_CR3 and PROE_START_DIR, and the start
        /// directory ends in CR3.
        /// </summary>
        public NameValueCollection GenerateCreoEnvVars(String rev, String instDir)
        {
            var envVars = new NameValueCollection();

            String key = string.Format("PROE_INST_{0}", rev);
            envVars.Add(key, instDir);

            String keyVal = string.Format("C:\\CreoStartDir\\{0}", rev);
            // PROE_START_DIR has the same key for every revision and only its value differs, so
            // rows from several applications share this variable name.
            envVars.Add("PROE_START_DIR", keyVal);

            return envVars;
        }





        /// <summary>
        /// Ensures a TheoremConversion row exists for every ordered pair of distinct formats in the
        /// list whose names do not begin with the same three characters. Each pair is looked up by
        /// Input and Output, and only absent pairs are added, named Input_Output. New rows are only
        /// added to the context; they are written by a later SaveChanges on the same context,
        /// because this method does not save.
        /// </summary>
        public void AddAllConceivableTheoremConversions(ApplicationDbContext context)
        {
            // Twenty-five format names: seven for each of the first two families, five for the
            // third, then six single entries. Of the 600 ordered pairs of distinct entries, 114
            // share a three-letter prefix and are skipped, leaving 486 to look up. ProductView
            // begins with Pro like the five ProEngineer entries, so no conversions between it and
            // them are created.
            string[] applicableformats = new string[] {
            "CATIA521","CATIA522","CATIA523","CATIA524","CATIA525","CATIA526",
            "CATIA527","UnigraphicsNX75","UnigraphicsNX8","UnigraphicsNX85",
            "UnigraphicsNX9","UnigraphicsNX10","UnigraphicsNX11","UnigraphicsNX12",
            "ProEngineerWF5","ProEngineerCR1","ProEngineerCR2","ProEngineerCR3",
             "ProEngineerCR4","STEP", "SolidWorks2015","Inventor","ProductView",
              "JT","Viewer"
            };

            // Both loops run over the whole list, so each pair is visited once in each direction,
            // and A to B and B to A become separate rows.
            for (int inputIndex = 0; inputIndex < applicableformats.Length; inputIndex++)
            {
                var input = applicableformats[inputIndex];
                for (int outputIndex = 0; outputIndex < applicableformats.Length; outputIndex++)
                {
                    var output = applicableformats[outputIndex];
                    if (inputIndex != outputIndex) //this isn't the very same format. no real reason to do a conversion for very same formats
                    {
                        // The length test comes first so that Substring(0, 3) is never called on
                        // JT, whose two characters would make Substring throw. JT therefore passes
                        // this test with every other entry, which gives 24 pairs in each
                        // direction.
                        if (input.Length < 3 || output.Length < 3 || (input.Substring(0, 3) != output.Substring(0, 3)))//we don't do conversions with same input and output names: catia is always converted to "viewer" not to "catia539"
                        {
                            // This query goes to the database, so it does not see rows added
                            // earlier in this loop that are not yet saved. Within one call that
                            // causes no duplicates, because each pair is visited only once. If
                            // several stored rows share a pair, FirstOrDefault takes one and
                            // nothing is added; for example, CATIA526 to JT is found once
                            // SeedTheoremCds has saved its rows.
                            var conversion = context.TheoremConversions.Where(a => a.Input == input && a.Output == output).FirstOrDefault();
                            {
                                if (conversion == null)
                                {
                                    // Example: input CATIA521 and output Viewer have different
                                    // prefixes, so when no row is stored for them a new one named
                                    // CATIA521_Viewer is added with a fresh GUID id.
                                    conversion = new TheoremConversion
                                    {
                                        Id = Guid.NewGuid().ToString(),
                                        Name = string.Format("{0}_{1}", input, output),
                                        Input = input,
                                        Output = output
                                    };
                                    context.TheoremConversions.Add(conversion);
                                }
                            }

                        }
                    }
                }
            }
        }
    }
}
