using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;
using DraroTra.Models;

namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        /// <summary>
        /// Subfolders allow you to select a particular area in the folder tree.
        /// Selected parts now all have the same parent folder, ProjectFolders.
        /// (I first tried this with a parent folder of All Parts, but this
        /// is different from All Parts, Now the "Browse By Category" service has
        /// its own way of accessing the same parts with
        /// BrowseCategoryHelper.GetContentIdsForSelectedCategories or
        /// BrowseCategoryHelper.GetContentIdsForSelectedCategoriesAndMainClasses.)
        /// Return value: 
        /// null: the folder could not be created.
        /// The folder id of the subfolder.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="parentFolderId"></param>
        /// <param name="folderName"></param>      
        /// <param name="folderDesc"></param>        
        /// <returns></returns>
        public static String CreateSubfolder(ApplicationDbContext context, String parentFolderId, String folderName, String folderDesc)
        {
            String subfolderId = null;

            // The name "Common" is refused, matched exactly and with case, so no subfolder can
            // take that name.
            if (String.Compare(folderName, "Common") == 0)
            {
                return null;
            }

            if(String.IsNullOrWhiteSpace(folderName))
            {
                return null;
            }

            // Find out whether the folder already exists:
            IQueryable<String> contentIds;

            // The existing-folder check looks only at direct contents of the parent, so the same
            // name may still appear under other parents.
            contentIds = from a in context.FolderContents
                         where (a.FolderId == parentFolderId)
                         select a.ContentId;

            String fid = (from fcid in contentIds
                          from a in context.Folders
                          where (a.Id == fcid) && (a.Name == folderName)
                          select a.Id).FirstOrDefault();

            // A folder already present under this parent with the same name is returned as is; its
            // description is not updated.
            if (fid != null)
            {
                return fid;
            }

            // Create the folder in the database
            Folder folder = new Folder { Id = Guid.NewGuid().ToString(), Name = folderName, Description = folderDesc, Owner = null };

            context.Folders.Add(folder);
            // The folder is saved before it is linked, so the new id exists when
            // SetAsFolderContent adds it to the parent.
            context.SaveChanges();

            subfolderId = folder.Id;

            // Make it a part of the parent folder
            FolderHelper.SetAsFolderContent(context, folder.Id, true, new String[] { parentFolderId });

            return subfolderId;
        }


        /// <summary>
        /// Add a permission for a folder by a particular user.
        /// 2903:  changed user to userId.
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static Boolean SetFolderUserPermission(String folderId, String userId, FolderHelper.FolderPermissionLevel permissionLevel)
        {
            using (ApplicationDbContext context = new ApplicationDbContext())
            {

                // Setting None means removing every row for this user and folder; no row is stored
                // with the level None.
                if (permissionLevel == FolderPermissionLevel.None)
                {
                    List<FolderUserPermission> existingPermissions;

                    // and perhaps remove an existing permission

                    existingPermissions =  context.FolderUserPermissions.Where(a => (a.UserId == userId && a.FolderId == folderId)).ToList();

                    context.FolderUserPermissions.RemoveRange(existingPermissions);
                    context.SaveChanges();
                    return true;

                }

                // Levels are stored as their enum names, so comparisons against stored rows use
                // the name string, not the number.
                String enumString = Enum.GetName(typeof(FolderPermissionLevel), permissionLevel);
                List<FolderUserPermission> existingPermissionsForFolderByUser;
                List<FolderUserPermission> existingOtherPermissionsForFolderByUser;

                // Find out whether permission for the folder and user already exists:
                existingPermissionsForFolderByUser = context.FolderUserPermissions.Where(a => (a.UserId == userId && a.FolderId == folderId && a.PermissionLevel == enumString)).ToList();

              
                // or perhaps a permission other than the required one exists:
                existingOtherPermissionsForFolderByUser = context.FolderUserPermissions.Where(a => (a.UserId == userId && a.FolderId == folderId && a.PermissionLevel != enumString)).ToList();
                // Keep the first matching row and queue any further copies for deletion, so at
                // most one row per user and folder survives.
                if(existingPermissionsForFolderByUser.Count>0)
                {
                    // More than one permission exists, so add the other permissions to the 
                    // permissions to be deleted:
                    existingOtherPermissionsForFolderByUser.AddRange(existingPermissionsForFolderByUser.Skip(1));
                }

                // Rows with a different level are removed before the new row is added, so a user
                // never ends up holding two levels on the same folder.
                if (existingOtherPermissionsForFolderByUser.Count>0)
                {
                    context.FolderUserPermissions.RemoveRange(existingOtherPermissionsForFolderByUser);
                    context.SaveChanges();
                }


                // A new row is created only when no row already holds the requested level; an
                // existing matching row is kept and only its duplicates were removed above.
                if(existingPermissionsForFolderByUser.Count == 0)
                {
                    // No required permission exists, so create a new permission.
                    // (2512: All is now invariant. Added in version 2.24.5)
                    if(String.Compare(userId, "All", true) == 0 && userId != "All")
                    {
                        userId = "All";
                    }

                   FolderUserPermission folderUserPermission = new FolderUserPermission { FolderId = folderId, UserId = userId, PermissionLevel = enumString };

                    context.FolderUserPermissions.Add(folderUserPermission);
                    context.SaveChanges();

                }
               
            }

            return true;
        }

        /// <summary>
        /// Get the highest permissions, when the user has been assigned a
        /// permission for the folder owner, a permission for the country of the user,
        /// and the default user.
        /// If the user is in the Admin role, give ReadWriteManage permission for a project
        /// folder and ReadWrite permission otherwise.
        /// Unless role limits are ignored, users not in the SubAdmin, Admin or CadFileUploader
        /// roles get at most ReadEditproperties (ContentPropertyEditor role) or Read permission.
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="userId"></param>
        /// <param name="ignoreRoleLimits">If true, ignore permission levels restricted by user roles.
        /// This must only by used on the server and never returned to a browser.</param>
        /// <returns></returns>
        public static FolderHelper.FolderPermissionLevel GetFolderUserPermission(ApplicationDbContext context, String folderId, String userId, bool ignoreRoleLimits = false)
        {
            FolderPermissionLevel folderPermissionLevel = FolderPermissionLevel.None;
            FolderPermissionLevel folderPermissionSet;
            String[] enumStrings = null;
            Folder owningFolder = GetFolderAntecedents(context, folderId).FirstOrDefault();
            // Grants are read from the top antecedent when there is one, otherwise from the folder
            // itself; an item folder inherits the grants of its owning folder.
            String folderIdForPermissionCheck = owningFolder == null ? folderId : owningFolder.Id;
            bool folderIsCommon = false;


            // The common folder check uses the owning folder, so every folder below the common
            // folder is treated as common too.
            if(IsCommonFolder(context, folderIdForPermissionCheck))
            {
                // 2510. Ensure the common folder has read only permissions.
                folderIsCommon = true;
                bool globallyDisableCommonFolder = false;
                // A missing or unparsable setting leaves the common folder enabled; only the exact
                // value "true" (any case) shuts it off for every user, including Admin.
                if (Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["DisableUseOfCommonFolder"], out globallyDisableCommonFolder) == true && globallyDisableCommonFolder)
                {
                    return FolderPermissionLevel.None;
                }
               
            }

            // Admin is decided before the folder is even looked up, so an Admin gets ReadWrite or
            // ReadWriteManage for any folder id, including one that does not exist.
            if (IsUserInRole(context, userId, "Admin"))
            {
                // 2512
                if(IsProjectFolder(context, folderIdForPermissionCheck))
                {
                    return FolderPermissionLevel.ReadWriteManage;
                }

                return FolderPermissionLevel.ReadWrite;
            }

            Folder actualFolder = context.Folders.Where(a => a.Id == folderId).FirstOrDefault();


            if (actualFolder == null)
            {
                return FolderPermissionLevel.None;
            }

            // From here on userId is not null, so the userId != null tests in the grant query
            // below always hold.
            if (userId == null)  // Anonymous users should never have ReadWrite or Manage permission.
            {
                if (folderIsCommon)
                {
                    return FolderPermissionLevel.Read;
                }
                else
                {
                    return FolderPermissionLevel.None;
                }
            }


            // Ownership is taken from the owning folder when there is one, so the owner of a
            // project also owns its item folders; the result depends on role only, never on stored
            // grants.
            if ((owningFolder == null && actualFolder.Owner == userId) ||
                (owningFolder != null && owningFolder.Owner == userId))
            {
                // User is owner of the folder.
                // (2512: the project folder permission was already checked.)
                if (IsUserInRole(context, userId, "CadFileUploader"))
                {
                    return FolderPermissionLevel.ReadWrite;
                }

                if (IsUserInRole(context, userId, "ContentPropertyEditor"))
                {
                    // 2512 Do not allow content property editors to create or edit relationships, or delete content.
                    return FolderPermissionLevel.ReadEditproperties;
                }

                return FolderPermissionLevel.Read;

            }

            // Users who are not owners get exactly Read on the common folder, whatever grants are
            // stored for it.
            if (folderIsCommon)
            {
                // No point in following on from here!
                return FolderPermissionLevel.Read;
            }
           
            String userCountryCode = context.UserProfiles.Where(a => a.Id == userId).Select(a => a.CountryCode).FirstOrDefault();

            // A user with no profile or no country code gives a null countryPermissionId, and the
            // country grant is then skipped in the query.
            String countryPermissionId = CountrySelectionHelper.GetInstance().GetCountryFolderUserIdFromISOCode(userCountryCode);

            // 2903: use the folderIdForPermissionCheck instead of the folderId, because the
            // permissions are all set up for the owningFolder and not the item folder.



            enumStrings = context.FolderUserPermissions
                .Where(a => ( (a.UserId == userId || (userId != null && a.UserId == "All") ||  (userId != null && countryPermissionId != null && a.UserId == countryPermissionId) )  

                
                
                && a.FolderId == folderIdForPermissionCheck))
                .Select(a => a.PermissionLevel).Distinct().ToArray();

            // One distinct level: a null level leaves None, and a name that does not parse also
            // falls back to None.
            if(enumStrings.Length == 1)
            {
                // The 'toArray' is important because the select linq
                // query is removed when an enumeration of the linq
                // query is started.
                // See http://stackoverflow.com/questions/22191026/linq-select-followed-by-foreach-loop

                if(enumStrings[0] != null &&  !Enum.TryParse<FolderPermissionLevel>(enumStrings[0], out folderPermissionLevel))
                {
                    folderPermissionLevel = FolderPermissionLevel.None;
                }

            }
            else if (enumStrings.Length>1)
            {
                // Now, the user might have multiple permissions for the folder.
                // The permissions might be for the specific user, the user's country,
                // or perhaps the user is a guest and has been assigned All
                // permission.
               

                // Take the highest permission.
                folderPermissionSet = FolderPermissionLevel.None;


                // Several distinct levels come from the user's own, "All" and country grants; the
                // highest enum value wins. For example Read and ReadWrite give ReadWrite.
                foreach (String enumStr in enumStrings)
                {
                    FolderPermissionLevel fpl = FolderPermissionLevel.None;

                    if (enumStr != null && !Enum.TryParse<FolderPermissionLevel>(enumStr, out fpl))
                    {
                        fpl = FolderPermissionLevel.None;
                    }

                  

                    // This relies on FolderPermissionLevel being declared in rising order of
                    // access.
                    if (fpl > folderPermissionSet)
                    {
                        folderPermissionSet = fpl;
                    }


                }
                folderPermissionLevel = folderPermissionSet;
            }

            // Levels below ReadEditproperties pass through unchanged; only higher levels are
            // capped by role.
            if (!ignoreRoleLimits && folderPermissionLevel >= FolderPermissionLevel.ReadEditproperties)
            {
                // Check what roles the user is in:
                bool subAdminRole = IsUserInRole(context, userId, "SubAdmin");
                bool adminRole = IsUserInRole(context, userId, "Admin");
                bool cadFileUploaderRole = IsUserInRole(context, userId, "CadFileUploader");
                bool contentPropertyEditorRole = IsUserInRole(context, userId, "ContentPropertyEditor");


               // 3112.3 
                if (subAdminRole || adminRole || cadFileUploaderRole)
                {
                    // SubAdmin, Admin and CadFileUploader keep the full level found from the
                    // grants.
                    return folderPermissionLevel;
                }

                // Ensure the permissions fall within the roles:
                if (contentPropertyEditorRole)
                {
                    // A ContentPropertyEditor is capped at ReadEditproperties; since the level is
                    // already at least that, this is never an increase.
                    return FolderPermissionLevel.ReadEditproperties;
                }
                
                // Every other role is reduced to Read; this test always holds because the level
                // here is at least ReadEditproperties.
                if (folderPermissionLevel > FolderPermissionLevel.Read)
                {
                    return FolderPermissionLevel.Read;
                }

                return FolderPermissionLevel.None;

            }

            return folderPermissionLevel;
        }

        /// <summary>
        /// 2509: Find the user id corresponding to the email saved in the
        /// permissions created by Import User Groups and Permissions (offline installation)
        /// and replace the email placed by Import User Groups and Permissions
        /// with the actual user ID.
        /// </summary>
        public static void ReplaceFolderPermissionEmailWithIds(ApplicationDbContext context, string email)
        {
            if (email != null)
            {
                // The method does not check that the email has the correct format.

               
                string log;
                string userId;
                int[] folderUserPermissionIds;
                // Placeholders are stored as "Email_" plus the address, compared upper case on
                // both sides so the prefix and address match without regard to case.
                string adjustedEmail = (("Email_" + email).ToUpper());

                // 2903: Do not use a cached user id, because we must use the actual user id as
                // it is in the current database.
                userId = (from a in context.Users where (String.Compare(email, a.Email) == 0) select a.Id).FirstOrDefault();

                // If no user has this e-mail yet, the placeholder grants stay as they are and can
                // be replaced on a later call.
                if (userId != null)
                {

                    // Only the ids are read first; each row is then loaded again by id before it
                    // is changed.
                    folderUserPermissionIds = (from a in context.FolderUserPermissions where (adjustedEmail == a.UserId.ToUpper()) select a.Id).ToArray();
                    for (int i = 0; i < folderUserPermissionIds.Length; i++)
                    {
                        int folderUserPermissionId = folderUserPermissionIds[i];
                        FolderUserPermission folderUserPermission = (from a in context.FolderUserPermissions where (a.Id == folderUserPermissionId) select a).FirstOrDefault();
                        folderUserPermission.UserId = userId;
                        // Each grant is saved and logged on its own, so grants replaced before a
                        // failure stay replaced.
                        context.SaveChanges();

                      
                        log = string.Format("Replaced user '{0}' with {1} for {2} permission on {3}", email, userId, folderUserPermission.PermissionLevel, folderUserPermission.FolderId); 
                        UsageLogHelper.AddUsageLogEntry("Project Folder permission", "Update", false, 1, null, log);
                        
                    }

                }
            }

        }

        /// <summary>
        /// 2509: Find the user id corresponding to the email saved in the
        /// permissions created during offline installation
        /// and replace the email placed during offline installation
        /// with the actual user ID.
        /// This must be done for the Select Database page to support Import User Details
        /// and Permissions prior to importing content data.
        /// </summary>
        public static void ReplaceFolderPermissionEmailWithIds(ApplicationDbContext context)
        {
            // First, find the list of emails listed on permissions ( and need replacement):
            List<String> permissionEmails = context.FolderUserPermissions.Where(a=>a.UserId.Contains("@")).Select(a => a.UserId).Distinct().ToList();
            List<String> emailsToBeReplaced = new List<string>();

            // Check the status of the email saved against the permission:
            foreach (String pEmail in permissionEmails)
            {
                if(pEmail.StartsWith("Email_", StringComparison.InvariantCultureIgnoreCase))
                {
                    // 6 is the length of "Email_", so the rest is the bare address passed to the
                    // single-e-mail overload.
                    emailsToBeReplaced.Add(pEmail.Substring(6));
                    
                }
            }
            // Now, try to replace emails with user ids, assuming that the users were defined:
            foreach(String emailToBeReplaced in emailsToBeReplaced)
            {
                FolderHelper.ReplaceFolderPermissionEmailWithIds(context, emailToBeReplaced);
            }
        }

      
        /// <summary>
        /// The suppliedId can be the user id, the user email, or "Email_" + email for a
        /// user that did not exist when a project was shared.
        /// Get the user's userId and the user's email address.
        /// </summary>
        /// <param name="suppliedId"></param>
        /// <param name="userId"></param>
        /// <param name="userEmail"></param>
        public static void FindUserIdAndEmailForFolderPermissionId(String suppliedId, ApplicationUserManager manager, ref String userId, ref String userEmail)
        {
            // userId and userEmail are left as passed in when the user is not found or suppliedId
            // is "All" in any case; for a placeholder whose user does not exist yet, only
            // userEmail is set.
            if (suppliedId.StartsWith("Email_", StringComparison.InvariantCultureIgnoreCase))
            {
                userEmail = suppliedId.Substring(6);
                ApplicationUser user = manager.FindByEmail(userEmail);
                if (user != null)
                {
                    userId = user.Id;
                   
                    return;
                }

            }
            else if (String.Compare(suppliedId, "All", true) != 0)
            {
                ApplicationUser user = manager.FindById(suppliedId);
                if (user != null)
                {
                    userId = user.Id;
                    // For a real user id the user name is returned as the e-mail.
                    userEmail = user.UserName;
                    
                    return;
                }

            }
        }
    
        
        /// <summary>
        /// Return the id of the folder for the supplied item id.
        /// Return null if the item id was not found.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public static String GetItemFolderId(ApplicationDbContext context, String itemId)
        {

            String folderId = (from a in context.FolderContents where (a.ContentId == itemId) select a.FolderId).FirstOrDefault();
            
            return folderId;
        }


        /// <summary>
        /// Return the name of the folder holding the supplied item.
        /// Return null if the item id was not found.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public static String GetItemFolderName(ApplicationDbContext context, String itemId)
        {
            // An item held in several folders gives the name of whichever folder the query returns
            // first.
            var fids = from a in context.FolderContents where (a.ContentId == itemId) select a.FolderId;
            String folderName = (from fc in fids
                                from a in context.Folders
                                where a.Id == fc
                                select a.Name).FirstOrDefault();

            return folderName;
        }

       

        /// <summary>
        /// Get the folder name from the id.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public static String GetFolderName(ApplicationDbContext context, String folderId)
        {
            String name = (from a in context.Folders where (a.Id == folderId) select a.Name).FirstOrDefault();

            return name;

        }

        
    }

}
