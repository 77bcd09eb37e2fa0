/*
 * Creates user-related rows and builds a table of role descriptions; each method either opens its
 * own ApplicationDbContext or works on the one it is given. SetupNewUser runs in a fixed order: it
 * creates a personal folder, then finds or creates a customer by email, then adds the profile, and
 * finally passes the email to FolderHelper. Each of these steps is saved before the next one
 * starts. EnsureUserProfileForUser adds a profile only when none exists for the id.
 * GetDataTableOfAllUserRoles copies each role into a three-column DataTable, and it fills in a
 * description only for role names it recognises.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.Licensing;
using DraroTra.Models;

namespace DraroTra.Logic
{
    public static class UserProfileHelper
    {
        public static void EnsureUserProfileForUser(ApplicationDbContext context, string userId)
        {
            // The email lookup runs even when a profile already exists. If no user has this id,
            // FirstOrDefault returns null and the new profile gets a null email.
            var userEmail = context.Users.Where(a => a.Id == userId).Select(a => a.Email).FirstOrDefault();
            // This existence check lets repeated calls for the same id add nothing after the
            // first.
            if (!context.UserProfiles.Any(p => p.Id == userId))
            {
                var newProfile = new EFModels.UserProfile
                {
                    Id = userId,
                    EmailAddress = userEmail,
                };

                context.UserProfiles.Add(newProfile);
                // SaveChanges runs on the caller's context, so any other changes the caller has
                // pending on that context are committed here as well.
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Sets up a new user in the database.
        /// </summary>
        /// <param name="user">The user to be added.</param>
        /// <param name="contactName">The name of the user.</param>
        /// <param name="companyName">The user's company.</param>
        public static void SetupNewUser(ApplicationUser user, string contactName, string companyName)
        {
            using (var ctxt = new ApplicationDbContext())
            {
                // Each call gets a fresh GUID, so calling SetupNewUser twice for the same user
                // creates two folders, both named after the user name and owned by the user id.
                var folder = new DraroTra.EFModels.FolderStructure.Folder
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = user.UserName,
                    Description = "User's personal content",
                    Owner = user.Id,
                };
                ctxt.Folders.Add(folder);
                ctxt.SaveChanges();

                // Use existing customer if found for "current" license server
                Customer customerOnThisLicenceServer = null;
                var customersWithSameEmail = ctxt.Customers.Where(a => String.Compare(a.EmailAddress, user.Email, true) == 0).ToList();
                if (customersWithSameEmail.Count > 1)
                {
                    // When there are duplicates, every row after the first in the returned list is
                    // deleted. For example, three matches leave one row. No OrderBy is applied, so
                    // which row survives depends on the order the query returns.
                    ctxt.Customers.RemoveRange(customersWithSameEmail.Skip(1));
                    ctxt.SaveChanges();
                    customerOnThisLicenceServer = customersWithSameEmail.First();
                }
                else if (customersWithSameEmail.Count == 1)
                {
                    customerOnThisLicenceServer = customersWithSameEmail.First();
                }
                else if (customersWithSameEmail.Count == 0)
                {
                    // Create a new customer row on this licence server
                    customerOnThisLicenceServer = LicensingHelper.CreateNewCustomer(contactName, companyName, user.Email);
                    // This branch runs only when no customer matched. It saves the new row at
                    // once, before the profile is created.
                    ctxt.Customers.Add(customerOnThisLicenceServer);
                    ctxt.SaveChanges();
                }

                var newUserProfile = new EFModels.UserProfile
                {
                    Id = user.Id,
                    CompanyName = companyName,
                    ContactName = contactName,
                    EmailAddress = user.Email,
                };
                // The profile is keyed by the identity user id, the same key that
                // EnsureUserProfileForUser checks, so a later call to that method for this user
                // adds nothing.
                ctxt.UserProfiles.Add(newUserProfile);
                ctxt.SaveChanges();

                // This call comes last, after the folder, customer and profile have been saved,
                // and it receives the same context together with the user's email.
                FolderHelper.ReplaceFolderPermissionEmailWithIds(ctxt, user.Email);
            }
        }

        /// <summary>
        /// Gets the details of all user roles in the database.
        /// </summary>
        public static DataTable GetDataTableOfAllUserRoles()
        {
            DataTable dt = new DataTable();
            // The column names here must match the string indexers used on each row below, or the
            // assignments will fail.
            dt.Columns.Add("Id", typeof(String));
            dt.Columns.Add("Name", typeof(String));
            dt.Columns.Add("Description", typeof(String));

            using (var ctxt = new ApplicationDbContext())
            {
                // Every role produces exactly one row, including roles whose names match none of
                // the cases below.
                foreach (var role in ctxt.Roles)
                {
                    DataRow dr = dt.Rows.Add();
                    dr["Id"] = role.Id;
                    dr["Name"] = role.Name;
                    // The name comparisons are exact and case-sensitive. A role that matches none
                    // of the names keeps the column's default DBNull as its Description.
                    if (role.Name == "Admin")
                        dr["Description"] = "Can perform any action except manage licences.";
                    else if (role.Name == "LicenceCutter")
                        dr["Description"] = "Can manage licences.";
                    else if (role.Name == "CadFileUploader")
                        dr["Description"] = "Can upload files to their own folder and to projects in which they have \"ReadWrite\" permission.";
                    else if (role.Name == "MetadataUploader")
                        dr["Description"] = "Can upload and edit metadata for uploaded files.";
                    else if (role.Name == "ContentPropertyEditor")
                        dr["Description"] = "Can edit properties on uploaded files";
                    else if (role.Name == "SubAdmin")
                        dr["Description"] = "Can upload files and manage other user's models.";
                    else if (role.Name == "ProgramManager")
                        dr["Description"] = "Can create projects and manage experiences.";
                    else if (role.Name == "ExternalProcessing")
                        dr["Description"] = "Can send results from external processing to this server.";
                    else if (role.Name == "LibraryUploader")
                        dr["Description"] = "Can change 'Lib_Component' propery on models.";
                    else if (role.Name == "RemoteExpert")
                        dr["Description"] = "Can view list of current 'RemoteExpert' sessions in order to join them.";
                    else if (role.Name == "LocalProcessing")
                        dr["Description"] = "If this server is setup to send uploaded files to another server for processing this permision allows the processing to happen on this server instead.";

                    else if (role.Name == "AutoAllocatingLicenseRecipient")
                        dr["Description"] = "If this user requests a license feature then the required feature is automatically granted to their license if the server has any spare.";

                    else if (role.Name == "TagAdmin")
                        dr["Description"] = "Can create, update and delete tag definitions.";
                    else if (role.Name == "TagUser")
                        dr["Description"] = "Can add and remove tags that are attached to resources.";
                    else if (role.Name == "TeamcenterAdmin")
                        dr["Description"] = "Can create, edit and remove Teamcenter servers defined with with TVP. Note that this feature isn't generaly available yet.";
                }
            }

            return dt;
        }
    }
}
