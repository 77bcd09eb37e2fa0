/*
 * Builds the server side of the upload workflow and the browser form that feeds it. The first
 * group of methods links an uploaded file's guid to a destination folder after a ReadWrite
 * permission check, creates per-user root folders and subfolders through FolderHelper, and copies
 * an upload's directory into a per-guid data directory. The rest generates HTML and jQuery script
 * strings for the upload form: output-format checkboxes with per-format settings, dropdowns filled
 * from text choice files, and a Bootstrap accordion for process, configuration, outputs,
 * properties, scheduling and email options. The markup generators and the script generators share
 * element ids and input names by convention. The markup must therefore be in the DOM before the
 * matching script runs, and renaming an id on one side needs the same change on the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;

using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using Microsoft.Owin.Security;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;
using DraroTra.Migrations;
using DraroTra.Models;
using JaldaNia.Logic;

using System.Configuration;
using Newtonsoft.Json;
using System.Text;
using System.Web.Http.Hosting;
using System.Diagnostics;

namespace DraroTra.Logic
{
    /// <summary>
    /// Holds no state. Methods that take an ApplicationDbContext work inside the caller's context,
    /// and EnsureUserFolderExists is the only one of them that calls SaveChanges directly.
    /// DoesFolderExistForUser, the two Add...ToAppropriateFolder methods and the accordion builders
    /// open and dispose their own context instead.
    /// </summary>
    public static class UserUploadHelper
    {
        // Adds an existing file to a specific folder in the db context
        public static bool AddFileToFolder(ApplicationDbContext context, string folderId, string fileGuid)
        {
            // Returns false at once when either id is null or empty. Otherwise the file is linked
            // only if a folder with exactly that Id is found, and the link itself is handed to
            // FolderHelper.SetAsFolderContent with a one-element folder array. Checking permission
            // is left to the caller; AddFileAsContentToAppropriateFolder runs CanAddToFolder
            // before calling this, through a short-circuiting &&.
            bool success = true;

            // Don't check permissions because saving to a subfolder will be checked earlier
            if (string.IsNullOrEmpty(folderId) || string.IsNullOrEmpty(fileGuid))
            {
                success = false;
                return success;
            }

            // An unknown folder id leaves success false and writes nothing, so a mistyped id fails
            // quietly instead of throwing.
            Folder folderToPutFileIn = context.Folders.FirstOrDefault(a => a.Id == folderId);
            if (folderToPutFileIn != null)
            {
                // Reassigning from the found entity keeps the same value, because the lookup
                // matched on Id equality.
                folderId = folderToPutFileIn.Id;
                FolderHelper.SetAsFolderContent(context, fileGuid, new string[] { folderId });

                success = true;
            }
            else
            {
                success = false;
            }
            return success;
        }

        // Add a file to a users root (!!) folder
        public static bool AddFileToUsersFolder(ApplicationDbContext context, string userId, string fileGuid)
        {
            // The lookup matches any folder whose Owner equals userId and takes the first one
            // returned. False comes back when the user owns no folder at all, and no permission
            // check is made here.
            bool success = false;
            string folderId = "";

            Folder rootfolderOfUser = context.Folders.FirstOrDefault(a => a.Owner == userId);
            if (rootfolderOfUser != null)
            {
                folderId = rootfolderOfUser.Id;
                FolderHelper.SetAsFolderContent(context, fileGuid, new string[] { folderId });

                success = true;
            }

            return success;
        }
        public static bool AddFileToCommonFolder(ApplicationDbContext context, string fileGuid)
        {
            // Finds the shared folder by its Name being exactly "Common", not by id, so renaming
            // that folder makes this return false. The permission-checked path in
            // AddFileAsContentToAppropriateFolder uses FolderHelper.GetCommonFolderId instead.
            bool success = false;
            string folderId = "";

            Folder commonFolder = context.Folders.FirstOrDefault(a => a.Name == "Common");
            if (commonFolder != null)
            {
                folderId = commonFolder.Id;
                FolderHelper.SetAsFolderContent(context, fileGuid, new string[] { folderId });

                success = true;
            }
            return success;
        }

        // Copy a specified file directly to the VrDirectory with no conversion service involved
        public static void CopyFileDirectlyToVrDataDirectory(string outputFileGuid, string uploadedFilePath, string vrDataDir)
        {
            string sourceDirName = Path.GetDirectoryName(uploadedFilePath);

            // Create the VrData directory (if not already present).
            string destDirName = Path.Combine(vrDataDir, outputFileGuid);
            // Directory.CreateDirectory does nothing when the directory already exists, so a
            // second call for the same guid reuses the folder.
            Directory.CreateDirectory(destDirName);

            // Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(sourceDirName, "*", SearchOption.AllDirectories))
            {
                // Every subdirectory is created first, including empty ones, so each File.Copy
                // below finds its target folder already present.
                Directory.CreateDirectory(dirPath.Replace(sourceDirName, destDirName));
            }

            // Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(sourceDirName, "*.*", SearchOption.AllDirectories))
            {
                // The true argument overwrites a same-named file. A repeated copy for the same
                // guid therefore replaces earlier files one by one but leaves in place any
                // destination file that has no counterpart in the source.
                File.Copy(newPath, newPath.Replace(sourceDirName, destDirName), true);
            }
        }

        // Determine if folder exists for the given user
        // If exists then register the folder's id with some output parameter
        public static bool DoesFolderExistForUser(string userId, out string folderId)
        {
            // Opens and disposes its own context, so the returned id is a plain string not tied to
            // any tracked entity. The match is any folder owned by userId, and folderId stays null
            // whenever false is returned.
            bool success = false;
            folderId = null;
            
            using (ApplicationDbContext _context = new ApplicationDbContext())
            {
                Folder usersFolder = _context.Folders.FirstOrDefault(a => a.Owner == userId);
                if(usersFolder != null)
                {
                    success = true;
                    folderId = usersFolder.Id;
                }
            }
            
            return success;
        }

        // Ensures the user has a root folder, creating one if needed
        public static bool EnsureUserFolderExists(ApplicationDbContext context, string userId)
        {
            bool success = false;
            // Returns false only when no ApplicationUser has that id; both the newly-created and
            // already-present cases return true. The existence test looks for any folder owned by
            // the user, not specifically a root folder.
            ApplicationUser user = context.Users.Where(a => a.Id == userId).FirstOrDefault();

            if (user != null)
            {
                // If there is no folders owned by the user create a users root folder (same name as username)
                if (context.Folders.Any(f => f.Owner == userId) == false)
                {
                    // The new root folder gets a fresh guid string as Id and the UserName as Name.
                    // SaveChanges runs at once so that a later database query in the same context
                    // can see the new row, such as the GetUserFolderId call that follows in the
                    // Add...ToAppropriateFolder methods.
                    Folder temp = new Folder()
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = user.UserName, // in case users change their name we want the root folder to remain constant
                        Description = "User's personal content",
                        Owner = userId,
                    };

                    context.Folders.Add(temp);
                    context.SaveChanges();

                    success = true;
                }
                else // An existing user folder is  found
                {
                    success = true;
                }
            }

            return success;
        }

        // This checks for appropriate permissions and adds a subfolder to the correct folder based on the params supplied
        public static bool AddSubfolderToAppropriateFolder(string signedInUserId, string targetFolderType, string suppliedId, string subFolderId,
            string name, string desc, out string newSubfolderId)
        {
            // newSubfolderId is set only when the permission check passes and CreateSubfolder
            // returns, so the bool result just reports whether a subfolder id came back. An
            // unrecognised targetFolderType falls to default and yields false.
            newSubfolderId = null;

            // We need to determine on which folder we're going to perform the query to add the subfolder to
            // This 'target' folder is the one we'll check permissions against before adding a subfolder
            string targetFolderId = null;

            using (ApplicationDbContext _context = new ApplicationDbContext())
            {
                // Each case picks a target root folder to check permission against: the signed-in
                // user's root for "Self", the root of the user whose id is suppliedId for "User",
                // suppliedId itself as a folder id for "Project", and the common folder for
                // "Common". Permission is tested on that root in every case, while the new
                // subfolder is created under subFolderId when one is given, else under the root.
                switch (targetFolderType)
                {
                    case "Self":
                        // Create users folder if they don't already have one for some reason
                        EnsureUserFolderExists(_context, signedInUserId);
                        targetFolderId = FolderHelper.GetUserFolderId(_context, signedInUserId);
                        if (FolderHelper.GetFolderUserPermission(_context, targetFolderId, signedInUserId) >= FolderHelper.FolderPermissionLevel.ReadWrite)
                        {
                            newSubfolderId = FolderHelper.CreateSubfolder(_context, subFolderId != null ? subFolderId : targetFolderId, name, desc);
                        }
                        break;
                    // The root folder is ensured for the supplied user, but ReadWrite is still
                    // tested for the signed-in user. One user can therefore add into another
                    // user's folder only when FolderHelper grants that level.
                    case "User":
                        // Create users folder if they don't already have one for some reason
                        EnsureUserFolderExists(_context, suppliedId);
                        targetFolderId = FolderHelper.GetUserFolderId(_context, suppliedId);
                        if (FolderHelper.GetFolderUserPermission(_context, targetFolderId, signedInUserId) >= FolderHelper.FolderPermissionLevel.ReadWrite)
                        {
                            newSubfolderId = FolderHelper.CreateSubfolder(_context, subFolderId != null ? subFolderId : targetFolderId, name, desc);
                        }
                        break;
                    // No folder is created for projects; suppliedId is taken as an existing folder
                    // id as it stands.
                    case "Project":
                        targetFolderId = suppliedId;
                        if (FolderHelper.GetFolderUserPermission(_context, targetFolderId, signedInUserId) >= FolderHelper.FolderPermissionLevel.ReadWrite)
                        {
                            newSubfolderId = FolderHelper.CreateSubfolder(_context, subFolderId != null ? subFolderId : targetFolderId, name, desc);
                        }
                        break;
                    case "Common":
                        targetFolderId = FolderHelper.GetCommonFolderId(_context);
                        if (FolderHelper.GetFolderUserPermission(_context, targetFolderId, signedInUserId) >= FolderHelper.FolderPermissionLevel.ReadWrite)
                        {
                            newSubfolderId = FolderHelper.CreateSubfolder(_context, subFolderId != null ? subFolderId : targetFolderId, name, desc);
                        }
                        break;
                    default:
                        break;
                }
            }

            return newSubfolderId != null;
        }

        // This checks for appropriate permissions and adds the file to the correct folder based on the params supplied
        public static bool AddFileAsContentToAppropriateFolder(string signedInUserId, string suppliedId, string fileGuid, string targetFolderType,
            string subFolderId, ref string savedInFolderName, ref string savedInFolderId)
        {
            // Every case assigns success and default sets it false, so the initial true is never
            // returned unchanged. The two ref outputs are written only on success with a non-null
            // destination, so otherwise callers keep whatever values they passed in.
            bool success = true;

            using (ApplicationDbContext _context = new ApplicationDbContext())
            {
                // Destination folder into which we'll save the new file.
                string folderId = null;

                // For each type the effective destination is subFolderId when given, else the root
                // chosen for that type, and permission is tested on that effective destination.
                // For example, "Self" with subFolderId "s1" checks the signed-in user's ReadWrite
                // on "s1" and links the file to "s1".
                switch (targetFolderType)
                {
                    case "Self":
                        // Create users folder if they don't already have one for some reason
                        EnsureUserFolderExists(_context, signedInUserId);
                        folderId = FolderHelper.GetUserFolderId(_context, signedInUserId);
                        // The && short-circuits, so AddFileToFolder, which does no checking of its
                        // own, runs only after CanAddToFolder passes. A null destination fails
                        // inside CanAddToFolder without querying.
                        success = CanAddToFolder(_context, subFolderId != null ? subFolderId : folderId, signedInUserId)
                            && AddFileToFolder(_context, subFolderId != null ? subFolderId : folderId, fileGuid);
                        break;
                    case "User":
                        // Create users folder if they don't already have one for some reason
                        EnsureUserFolderExists(_context, suppliedId);
                        folderId = FolderHelper.GetUserFolderId(_context, suppliedId);
                        success = CanAddToFolder(_context, subFolderId != null ? subFolderId : folderId, signedInUserId)
                            && AddFileToFolder(_context, subFolderId != null ? subFolderId : folderId, fileGuid);
                        break;
                    case "Project":
                        folderId = suppliedId;
                        success = CanAddToFolder(_context, subFolderId != null ? subFolderId : folderId, signedInUserId)
                            && AddFileToFolder(_context, subFolderId != null ? subFolderId : folderId, fileGuid);
                        // For project folders the file's project property is then set from its
                        // folder, and only after the link succeeded, so a refused add leaves the
                        // property untouched.
                        if (success)
                            FolderHelper.SetModelProjectPropertyBasedOnFolder(_context, fileGuid);
                        break;
                    case "Common":
                        folderId = FolderHelper.GetCommonFolderId(_context);
                        success = CanAddToFolder(_context, subFolderId != null ? subFolderId : folderId, signedInUserId)
                            && AddFileToFolder(_context, subFolderId != null ? subFolderId : folderId, fileGuid);
                        break;
                    default:
                        success = false;
                        break;
                }

                // Get the name of the folder being inserted into
                if (success)
                {
                    // The destination is recomputed with the same subFolderId-else-folderId rule
                    // used in the switch, so savedInFolderId names the folder the file was linked
                    // to. GetFolderName runs while the context is still open.
                    if ((subFolderId != null ? subFolderId : folderId) != null)
                    {
                        savedInFolderName = FolderHelper.GetFolderName(_context, subFolderId != null ? subFolderId : folderId);
                        savedInFolderId = subFolderId != null ? subFolderId : folderId;
                    }
                }
            }
            return success;
        }

        // Whether the user may add content to the given folder
        private static bool CanAddToFolder(ApplicationDbContext context, string folderId, string userId)
        {
            // A null folder id fails before any query. Otherwise ReadWrite or any level above it
            // in FolderPermissionLevel's numeric order allows the add.
            return folderId != null
                && FolderHelper.GetFolderUserPermission(context, folderId, userId) >= FolderHelper.FolderPermissionLevel.ReadWrite;
        }

        // For setting up the mark-up for the additional output checkboxes
        public static string GenerateAdditionalOutputCheckboxMarkup(string htmlInputName, bool allDisabled = false)
        {
            // Builds one checkbox per output format and, for formats with settings, a div holding
            // a table of setting rows. Each dataModel element is an object[] of { status value,
            // display name, settings list or null }. Each settings row is { setting name, display
            // name, help text, input type, choices or default, dropdown default }. These positions
            // are read by index and cast below, so a new entry must keep this order and these
            // element types or the casts throw InvalidCastException.
            var sb = new StringBuilder();

            // This structure defines the available outputs and help messge for each one
            var dataModel = new List<object[]>();
            
            // { "Status", "Fullname", "Help string" }
            dataModel.Add(new object[] { "FBX_DEFAULT", "FBX", null });

            // FBX_QUADS gets an empty settings list, and the Count > 0 test below then writes no
            // settings div for it, the same outcome as null.
            var dataModelFbx_Quads = new List<object[]>();
            
            // { "Status", "Fullname", "Help string", "Input Type", <options> }
            dataModel.Add(new object[] { "FBX_QUADS", "FBX (with quads)", dataModelFbx_Quads });
            
            dataModel.Add(new object[] { "VRED", "VRED", null });
            dataModel.Add(new object[] { "VRED_AO", "VRED (with pre-baked ambient occlusion lighting)", null });
            dataModel.Add(new object[] { "VRED_Passthrough", "VRED Pass-through (Requires VRED Input File)", null });
            dataModel.Add(new object[] { "MAYA", "MAYA", null });
            dataModel.Add(new object[] { "ALIAS", "ALIAS", null });


            // Dropdown rows hold a string[][] of { value, label } pairs at index 4 and the default
            // value at index 5. The default is compared with each pair's value, not its label.
            var dataModelJt = new List<object[]>();

            
            // { "Status", "Fullname", "Help string", "Input Type", <options> }
            dataModelJt.Add(new object[] { "StructureOutputType", "Structure Output Type", "JT is the default type. PLMXML can be the assembly (of JT parts) or reference a JT part/assembly. STEM BOM has the assembly as STEP AP242 BO Model XML with parts as JT files.", "Dropdown", new string[][] {
                new string[] { "JT", "JT" },
                new string[] { "PLMXML", "PLMXML" },
                new string[] { "PLMXMLJT", "PLMXML + JT" },
                new string[] { "STEPBOM", "STEP BOM" }
            }, "JT" });
            
            // { "Status", "Fullname", "Help string", "Input Type", <options> }
            dataModelJt.Add(new object[] { "StructureOption", "JT Structure Option", "Monolithic results in one JT file. Per part has one JT assembly file plus a folder with the JT parts. Full shatter creates the JT assembly, sub assemblies and parts as separate JT files.", "Dropdown", new string[][] {
                new string[] { "MONOLITHIC", "Monolithic" },
                new string[] { "PER_PART", "Per part" },
                new string[] { "FULL_SHATTER", "Full shatter" }
            }, "Monolithic" });

            dataModel.Add(new object[] { "JT", "JT", dataModelJt });
            dataModel.Add(new object[] { "CreoView", "CreoView", null });
            dataModel.Add(new object[] { "3DPDF", "3DPDF", null });
            dataModel.Add(new object[] { "STEP", "STEP", null });


            // Checkbox rows hold a bool default at index 4 and have no index 5.
            var dataModelGLTF = new List<object[]>();

            // { "Status", "Fullname", "Help string", "Input Type", <default> }
            dataModelGLTF.Add(new object[] { "ExportAsGlb", "Export as .glb", "The binary form of glTF is smaller in size and may be easier for some applications to parse compared to the regular JSON form.", "Checkbox", false });

            dataModel.Add(new object[] { "GLTF", "GLTF", dataModelGLTF });


            var dataModelUnityAssetBundle = new List<object[]>();

            // { "Status", "Fullname", "Help string", "Input Type", <options> }
            dataModelUnityAssetBundle.Add(new object[] { "UnityPlatform", "Unity Platform", "Choose the option that corresponds to the build platform of your Unity application.", "Dropdown", new string[][] {
                new string[] { "Standalone", "Desktop" },
                new string[] { "WebGL", "Web" },
                new string[] { "iOS", "iOS" },
                new string[] { "Android", "Android" },
                new string[] { "WSAPlayer", "UWP" }
            }, "Standalone" });

            dataModel.Add(new object[] { "UnityAssetBundle", "Unity Asset Bundle", dataModelUnityAssetBundle });


            var dataModelARR = new List<object[]>();

            // { "Status", "Fullname", "Help string", "Input Type", <options> }
            dataModelARR.Add(new object[] { "SceneGraphMode", "Scene Graph Mode", "Use 'dynamic' mode if you need full control of the scene. The 'static' mode is more efficient for large scenes if we're not moving all the parts around. The 'none' mode collapses the scene into a single object in which we can't move or inspect the parts but it's more efficent for rendering.", "Dropdown", new string[][] {
                new string[] { "dynamic", "Dynamic" },
                new string[] { "static", "Static" },
                new string[] { "none", "None" }
            }, "dynamic" });

            // { "Status", "Fullname", "Help string", "Input Type", <default> }
            dataModelARR.Add(new object[] { "SourceDataPassthrough", "Source Data Pass-through", "Upload the original file received to Azure rather than an FBX or GLTF file made after the data was optimized, repaired or otherwise modifed by our file processing. The source data must be FBX, GLTF, GLB or E57 for this to work.", "Checkbox", false });
            
            dataModel.Add(new object[] { "ARR", "Azure Remote Renderer", dataModelARR });


            var dataModelSVG = new List<object[]>();


            // { "Status", "Fullname", "Help string", "Input Type", <options> }
            dataModelSVG.Add(new object[] { "ViewAxis", "View axis", "Choose the direction from which to view and draw the image.", "Dropdown", new string[][] {
                new string[] { "X", "X" },
                new string[] { "Y", "Y" },
                new string[] { "Z", "Z" }
            }, "Z" });


            dataModel.Add(new object[] { "SVG", "SVG", dataModelSVG });

            dataModel.Add(new object[] { "OBJ", "OBJ", null });

            dataModel.Add(new object[] { "OBJ_QUADS", "OBJ (with quads)", null });
            
            dataModel.Add(new object[] { "STL", "STL", null });
            
            dataModel.Add(new object[] { "USD", "USD", null });


            // Do the markup
            foreach (var m in dataModel)
            {
                // Unpack the datamodel and break for readability
                string status     = (string)m[0];
                // m[0] is both the value posted with the form and the key looked up in
                // Global.AvailableOutputs. The Length guard lets an entry omit the settings slot;
                // every entry here has three elements, so options comes from m[2], which is null
                // for formats without settings.
                string fullname   = (string)m[1];
                List<object[]> options    = null;
                if (m.Length > 2)
                    options = (List<object[]>)m[2];

                // Determine if the output checkbox should be enabled or not
                bool enabled = true;
                // Enabled only when allDisabled is false and Global.AvailableOutputs lists this
                // status; a null list disables every checkbox. For example, with AvailableOutputs
                // holding "FBX_DEFAULT" and "JT", only those two checkboxes and the JT setting
                // inputs are enabled. AppendFormat writes a null argument as nothing, so enabled
                // items get no attribute.
                if (allDisabled)
                    enabled = false;
                else if (Global.AvailableOutputs != null)
                    enabled = Global.AvailableOutputs.Contains(status);
                else
                    enabled = false;
                
                // Checkbox/Label for main output options
                sb.AppendFormat(@"<label><input type='checkbox' name='{0}' value='{1}' {3}> {2}</label>",
                    htmlInputName, status, fullname, enabled ? null : "disabled");

                // Any additional output settings
                if (options != null && options.Count > 0)
                {
                    // The settings div id joins htmlInputName, "Settings:" and the status;
                    // "AdditionalOutput" and "JT" give "AdditionalOutputSettings:JT".
                    // GenerateAdditionalOutputCheckboxMarkupScript finds these divs by exactly
                    // this pattern to show, hide and disable them.
                    string idName = String.Format("{0}Settings:{1}", htmlInputName, status);
                    
                    sb.AppendFormat("<div class='AdditionalOutputSettings' id='{0}'>", idName);
                    sb.AppendFormat(@"<table>");
                    foreach(var op in options)
                    {
                        string opStatus      = (string)op[0];
                        string opFullname    = (string)op[1];
                        string opHelp        = (string)op[2];
                        string opInput       = (string)op[3];

                        // Setting inputs are named "<htmlInputName>Settings:<status>:<setting>",
                        // for example "AdditionalOutputSettings:JT:StructureOutputType". That is
                        // the name the JT script handler selects on and the field name the server
                        // receives.
                        string opHtmlInputName = String.Format("{0}Settings:{1}:{2}", htmlInputName, status, opStatus);

                        // The help text is HTML-escaped by hand for use inside a single-quoted
                        // data-content attribute. The & is replaced first, so the entities
                        // produced by the later replacements are not escaped a second time.
                        string opHelpSpan = @"<a style='margin:5px;' tabindex='0' role='button' data-trigger='focus' data-toggle='popover' data-placement='right' title='"
                            + opFullname + @"' data-content='" + opHelp.Replace("&", "&amp;").Replace("'", "&apos;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;")
                            + "'><i class='glyphicon glyphicon-question-sign'></i></a>";

                        sb.AppendFormat(@"<tr name='{0}'>", opHtmlInputName);
                        // Only checkbox rows get a for attribute. It points at the "input_<name>"
                        // id written in the checkbox branch, so clicking the label toggles the
                        // box.
                        if(opInput != "Checkbox")
                            sb.AppendFormat(@"<td><label style='margin:0px;'>{0}</label></td>", opFullname);
                        else
                            sb.AppendFormat(@"<td><label for='input_{1}' style='margin:0px;'>{0}</label></td>", opFullname, opHtmlInputName);

                        if (opInput == "Dropdown")
                        {
                            // An option is preselected when its value equals opDefault under the
                            // exact, case-sensitive == comparison.
                            var opChoices = (string[][])op[4];
                            var opDefault = (string)op[5];

                            // The select is disabled together with its output checkbox, and
                            // disabled controls are not submitted with the form.
                            sb.AppendFormat(@"<td><select name='{0}' {1}>", opHtmlInputName, enabled ? null : "disabled");
                            foreach(var opChoice in opChoices)
                            {
                                string ochStatus        = opChoice[0];
                                string ochFullname      = opChoice[1];
                                bool   ochSelected      = ochStatus == opDefault;
                                sb.AppendFormat(@"<option value='{0}' {2}>{1}</label>", ochStatus, ochFullname, ochSelected ? "selected" : null);
                            }
                            sb.Append(@"</select></td>");
                        }
                        else if (opInput == "Checkbox")
                        {
                            // The checkbox value is the bool true, which AppendFormat writes as
                            // "True". The box starts ticked when the row's default is true.
                            var opDefault   = (bool)op[4];

                            sb.AppendFormat(@"<td><input id='input_{0}' type='checkbox' name='{0}' value='{1}'{2}{3}></td>", opHtmlInputName, true, opDefault ? " checked" : null, enabled ? null : " disabled");
                        }
                        else if(opInput == "Text")
                        {
                            // No entry built above uses the Text or Number input types; these
                            // branches are read only when such rows are added.
                            var opDefault   = (string)op[4];

                            // We don't put a label here because the opFullname is alreayd being used by the preceding <td>
                            sb.AppendFormat(@"<td><input type='text' name='{0}' value='{1}'{2}></td>", opHtmlInputName, opDefault, enabled ? null : " disabled");
                        }
                        else if (opInput == "Number")
                        {
                            var opDefault = op[7];
                            StringBuilder opAttrsSb = new StringBuilder();
                            if (op[3] != null)
                                opAttrsSb.AppendFormat(" min='{0}'", op[4]);
                            if (op[4] != null)
                                opAttrsSb.AppendFormat(" max='{0}'", op[5]);
                            if (op[5] != null)
                                opAttrsSb.AppendFormat(" step='{0}'", op[6]);
                            string opAttrs = opAttrsSb.ToString().Trim();

                            sb.AppendFormat(@"<td><input type='number' name='{0}' value='{1}'{2}{3}></td>", opHtmlInputName, opDefault, opAttrs, enabled ? null : " disabled");
                        }

                        // Insert the help span
                        sb.AppendFormat(@"<td>{0}</td>", opHelpSpan);
                        
                        sb.AppendFormat(@"</tr>");
                    }
                    sb.AppendFormat(@"</table>");
                    sb.Append("</div>");
                }

                // Each output block ends with a line break whether or not it had settings.
                sb.Append("<br />");
            }

            return sb.ToString();
        }

        // For setting up the script for the additional output checkboxes
        public static string GenerateAdditionalOutputCheckboxMarkupScript(string searchWithinSelector)
        {
            // Returns jQuery script text, not markup. searchWithinSelector is spliced into the
            // selectors as a scope prefix, and a null prefix concatenates as an empty string, so
            // the selectors then cover the whole page. The names "AdditionalOutput" and
            // "AdditionalOutputSettings:" are fixed in the script, so it matches only markup
            // generated with htmlInputName "AdditionalOutput".
            var sb = new StringBuilder();

            // Inside this verbatim string each doubled quote produces one double quote in the
            // JavaScript. On load, settings divs of unticked outputs are disabled and hidden by
            // exact id; on change, the id^= prefix match toggles them. Popovers are started
            // page-wide whatever the scope. The JT handler runs only on change. Choosing PLMXML
            // hides and disables the StructureOption row. Choosing PLMXMLJT shows the row but
            // hides MONOLITHIC, sets the value to PER_PART and fires change.
            sb.Append(@"
            // Hide (and disable) the output specific settings on page load unless the output it checked already
            var outputCheckboxes = $('" + searchWithinSelector + @" input[name=""AdditionalOutput""]');
            outputCheckboxes.each(function(index) {
                var outputName = $(this).val();
                var checked = $(this).prop('checked');
                if (!checked) {
                    var outputSettingDivs = $('" + searchWithinSelector + @" div[id=""AdditionalOutputSettings:' + outputName + '""]');
                    outputSettingDivs.each(function(index) {
                        $(this).find('input, select').each(function(i) {
                            $(this).prop('disabled', true);
                        });
                        $(this).hide();
                    });
                }
            });
            // On checkbox change: hide or show the output options, disable/enable the input/selects too
            $('" + searchWithinSelector + @" input[name=""AdditionalOutput""]').change(function() {
                var outputIsChecked = this.checked;
                var outputName = this.value;
                var outputSettingDivs = $('" + searchWithinSelector + @" div[id^=""AdditionalOutputSettings:' + outputName + '""]');
                outputSettingDivs.each(function(index) {
                    if (outputIsChecked) {
                        // Un-disable the output settings when the output is checked
                        $(this).find('input, select').each(function(i) {
                            $(this).prop('disabled', false);
                        });
                        $(this).show();
                    } else {
                        $(this).find('input, select').each(function(i) {
                            $(this).prop('disabled', true);
                        });
                        $(this).hide();
                    }
                });
            });
            // Enable popovers to display our descriptions
            $('[data-toggle=""popover""]').popover();

            // For JT output have 'StructureOption' be disabled and hidden if 'StructureOutputType' is not equal 'JT' or 'PLMXMLJT'.
            // if 'PLMXMLJT' hide, disable and de-select 'MONOLITHIC' since our Converter doesn't make a PLMXML file for that case.
            $('" + searchWithinSelector + @" select[name=""AdditionalOutputSettings:JT:StructureOutputType""]').change(function() {
                var structureOutputType = $(this).val();
                var showStructOptions = structureOutputType === ""JT"" || structureOutputType === ""PLMXMLJT"";
                var showMonolithic = structureOutputType === ""JT"";
                $('" + searchWithinSelector + @" tr[name=""AdditionalOutputSettings:JT:StructureOption""]').each(function(index) {
                    if (showStructOptions) {
                        $(this).find('select').each(function(i) {
                            $(this).prop('disabled', false);
                        });
                        $(this).show();
                    } else {
                        $(this).find('select').each(function(i) {
                            $(this).prop('disabled', true);
                        });
                        $(this).hide();
                    }
                    var mo = $(this).find('select option[value=""MONOLITHIC""]');
                    if (showMonolithic) {
                        mo.prop('disabled', false);
                        mo.show();
                    } else {
                        mo.prop('disabled', true);
                        mo.hide();
                        $(this).find('select').val(""PER_PART"").change();
                    }
                });
            });

            ");

            return sb.ToString();
        }

        // For setting up the mark-up for the output path dropdown
        public static string MakeHtmlChoiceMarkup(string[] choices, string selected)
        {
            // The first option has an empty value, so submitting without a choice posts an empty
            // string. Each choice is HTML-encoded for display, and its value is that encoded text
            // with spaces removed; "Shared Models" displays as is and posts "SharedModels". A
            // choice is marked selected when String.Compare against selected returns 0. A null
            // selected marks nothing, and a null choices array yields only the first option.
            var sb = new StringBuilder();

            // Write a '-Not Specified' row
            sb.AppendFormat(@"<option value='{1}'>{0}</option>", "--- Not Specified ---", "");

            // Go through and output the choices
            if (choices != null)
                foreach (var choice in choices)
                {
                    string encChoice = System.Web.HttpUtility.HtmlEncode(choice);
                    bool isSelected = selected != null && String.Compare(choice, selected) == 0;
                    sb.AppendFormat(@"<option value='{1}'{2}>{0}</option>", encChoice, encChoice.Replace(" ", ""), isSelected ? " selected" : null);
                }

            return sb.ToString();
        }

        // Reads the per line entries from the text properties files used to populate
        // a combo select for editing the file properties
        public static string[] ReadChoicesFile(string type)
        {
            string[] choices = new string[0];
            // The folder is DataDir\Properties\Upload taken from appSettings, and the file is
            // "<type>.txt". A missing DataDir setting makes Path.Combine throw
            // ArgumentNullException.
            string choicesDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Properties", "Upload");
            string choicesFilePath = Path.Combine(choicesDir, type + ".txt");

            // Read the text file lines of choices
            if (File.Exists(choicesFilePath))
            {
                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing. Lines are trimmed and blank or whitespace-only lines dropped, so "
                // A  ", "", "B" gives { "A", "B" }; duplicates are kept.
                using (var choiceFile = new FileStream(choicesFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(choiceFile))
                {
                    List<string> lines = new List<string>();
                    string line = reader.ReadLine();
                    while (line != null)
                    {
                        lines.Add(line);
                        line = reader.ReadLine();
                    }

                    choices = lines.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToArray();
                }
            }
            else
            {
                // When the file is missing, the directory and an empty file are created and an
                // empty array is returned. The dropdown then shows only the Not Specified option
                // until the file is filled. The stream from File.Create is disposed at once so the
                // new file is not left open.
                if (!Directory.Exists(choicesDir))
                {
                    // Make the directory and create a corresponding empty choices file so users know where to add their choice
                    Directory.CreateDirectory(choicesDir);
                }
                // Make an empty choices file anyway
                File.Create(choicesFilePath).Dispose();
            }

            return choices;
        }

        // Build the file upload related fields as a 'client paging' accordion
        public static string CreateFileProcessingAccordionMarkup(bool isLibraryUploader, bool includeUploadSettingFiles, bool includeScheduling)
        {
            // Load any predefined options such as allowable output locations from a text file
            string[] outputPathChoices      = UserUploadHelper.ReadChoicesFile("OutputPaths");
            // The choice files are read on every call, so edits to them appear on the next page
            // build.
            string[] libComponentChoices    = UserUploadHelper.ReadChoicesFile("LibraryComponent");
            string[] binContentChoices      = UserUploadHelper.ReadChoicesFile("BinContent");

            // Setup choices markups
            string outputPathChoicesMarkup = UserUploadHelper.MakeHtmlChoiceMarkup(outputPathChoices, null);
            // Passing null as selected leaves every choice unselected, so the Not Specified option
            // is the one shown first.
            string libComponentChoicesMarkup = UserUploadHelper.MakeHtmlChoiceMarkup(libComponentChoices, null);
            string binContentChoicesMarkup = UserUploadHelper.MakeHtmlChoiceMarkup(binContentChoices, null);

            // Load the markup for the proc string setup for the arguments listed in TpmProcessStringHelper code
            string customOptStringHtmlMarkup = TpmOptionsStringHelper.GenerateDefaultProcHtmlAccordionHtmlMarkup("custOptAccordion", "CustomOptionsString");

            // Make the markup for the additional output settings checkboxes
            string additionalOutputMarkup = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkup("AdditionalOutput", false);

            // Get a Id for any process whose name begins with 'Default'
            string procIdDefault = null;
            // Picks the id of the first process whose Name starts with "Default", else the first
            // id the unordered query returns, else null. A null id interpolates as an empty
            // string, leaving the Configs URL below with an empty id segment. The script builder
            // repeats this same lookup.
            using (ApplicationDbContext dataContext = new ApplicationDbContext())
            {
                procIdDefault = dataContext.TpmProcesses.Where(a => a.Name.StartsWith("Default")).Select(a => a.Id).FirstOrDefault();
                if (procIdDefault == null)
                {
                    var tempArr = dataContext.TpmProcesses.Select(a => a.Id).ToArray();
                    if (tempArr.Length >= 1)
                        procIdDefault = tempArr[0];
                }
            }

            // Build the file upload related fields as an 'client paging' accordion
            // with table lists from which users select the associated processes for the
            // file(s) being uploaded the server at the same time
            var fileProcOptsHtmlStringBuilder = new System.Text.StringBuilder();
            // In this interpolated verbatim string, doubled braces produce the literal braces of
            // data-ajax-options. The hidden Process and Config inputs start as "Default" and are
            // rewritten by the script when table rows are selected. The two tables load through
            // bootstrap-table data attributes from the TpmProcesses route and the default
            // process's Configs route.
            fileProcOptsHtmlStringBuilder.Append($@"
    <div>
        <input type='hidden' id='Process' name='Process' value='Default' />
        <input type='hidden' id='Config' name='Config' value='Default' />
    </div>
    <div class='panel-group' id='accordion' role='tablist' aria-multiselectable='true'>
        <div class='panel panel-default'>
            <div class='panel-heading' role='tab' id='headingOne'>
                <h4 class='panel-title'>
                    <a class='accordion-toggle' data-toggle='collapse' data-parent='#accordion' href='#collapseOne' aria-controls='collapseOne'>
                    Process
                    </a>
                </h4>
            </div>
            <div id='collapseOne' class='panel-collapse collapse' role='tabpanel' aria-labelledby='headingOne'>
                <div class='panel-body'>
                    <p>Determines how the uploaded files should be processed.</p>
                    <table id='table-TpmProcess'
                        data-toggle='table'
                        data-sort-name='DateTime'
                        data-sort-order='desc'
                        data-url='/FileConversion/TpmProcesses'
                        data-method='get'
                        data-query-params-type=''
                        data-query-params=''
                        data-ajax-options='{{accept: 'application/json'}}'
                        data-response-handler='HandleJsonResponse'
                        data-side-pagination='client'
                        data-click-to-select='true'
                        data-id-field='Id'
                        data-single-select='true'>
                        <thead>
                            <tr>
                                <th data-field='state' data-checkbox='true'></th>
                                <th data-field='Name' data-title='Name' data-sortable='true' data-filter-control='select'></th>
                                <th data-field='Description' data-title='Description' data-sortable='true' data-filter-control='select'></th>
                            </tr>
                        </thead>
                    </table>
                </div>
            </div>
        </div>
        <div class='panel panel-default'>
            <div class='panel-heading' role='tab' id='headingTwo'>
                <h4 class='panel-title'>
                    <a class='accordion-toggle' data-toggle='collapse' data-parent='#accordion' href='#collapseTwo' aria-controls='collapseTwo'>
                    Configuration
                    </a>
                </h4>
            </div>
            <div id='collapseTwo' class='panel-collapse collapse' role='tabpanel' aria-labelledby='headingTwo'>
                <div class='panel-body'>
                    <p>Select a predetermined set of options for the process or specify them manually.</p>
                    <table id='table-TpmConfigs'
                        data-toggle='table'
                        data-sort-name='DateTime'
                        data-sort-order='desc'
                        data-url='/FileConversion/TpmProcess/{procIdDefault}/Configs'
                        data-method='get'
                        data-query-params-type=''
                        data-query-params=''
                        data-ajax-options='{{accept: 'application/json'}}'
                        data-response-handler='HandleJsonResponse'
                        data-side-pagination='client'
                        data-click-to-select='true'
                        data-id-field='Id'
                        data-single-select='true'>
                        <thead>
                            <tr>
                                <th data-field='state' data-checkbox='true'></th>
                                <th data-field='Name' data-title='Name' data-sortable='true' data-filter-control='select'> Name </th>
                                <th data-field='Description' data-title='Description' data-sortable='true' data-filter-control='select'> Description </th>
                                <th data-field='OptionsString' data-title='Options String' data-sortable='true' data-filter-control='select'> Description </th>
                            </tr>
                        </thead>
                    </table>
                    <div id='custOptDiv'>
                        <label>
                            <input id='CustomOptionsCheckbox' name='UseCustomOptions' type='checkbox' />
                            Use a custom options string
                        </label>
                        <div class='alert alert-info' id='CustomOptionsAlert'>
                            <strong>Info! </strong><span>Tick 'Use a custom options string' to enable configuration panels.</span>
                        </div>");
                        // The options-wizard markup sits inside custOptDiv, between the info alert
                        // and the textarea. The textarea posts under the name Options and starts
                        // disabled with a preset options string.
                        fileProcOptsHtmlStringBuilder.Append(customOptStringHtmlMarkup);
                        fileProcOptsHtmlStringBuilder.Append(@"<textarea id='CustomOptionsString' name='Options' rows='3' style='width: 100%; max-width: none;' disabled>tol 0.7 dec 5 optTriangleThreshold 500000</textarea>
                    </div>
                </div>
            </div>
        </div>");

        // Panels are appended in a fixed order: Process, Configuration, optional Upload Setting
        // Files, Visualization Pipeline Outputs, Properties, optional Scheduling, then Email
        // Notifications. The last panel also closes the accordion div opened in the first block,
        // and each optional panel is skipped entirely when its flag is false.
        if (includeUploadSettingFiles)
        {
            // The command file and slice file inputs start disabled, each behind its own checkbox
            // and with a hidden clear button.
            fileProcOptsHtmlStringBuilder.Append(@"
        <div class='panel panel-default'>
            <div class='panel-heading' role='tab' id='headingThree'>
                <h4 class='panel-title'>
                    <a class='accordion-toggle' data-toggle='collapse' data-parent='#accordion' href='#collapseThree' aria-controls='collapseThree'>
                    Upload Setting Files
                    </a>
                </h4>
            </div>
            <div id='collapseThree' class='panel-collapse collapse' role='tabpanel' aria-labelledby='headingThree'>
                <div class='panel-body'>
                    <p>Upload additional settings files alongside each file.</p>
                    <div class='form-group'>
                      <label>Command File</label>
                      <p>A command file is a collection of optimization commands targeted to nodes by name. This is to allow very specific optimisation to be performed or use features not yet exposed in the UI. The command file can be provided in the field below or contained within the TDP upload when named 'command_file.txt' or 'CommandFile.txt'.</p>
                      <div class='checkbox'>
                        <label>
                          <input type='checkbox' id='optSetCommandFile'> Upload command file
                        </label>
                      </div>
                      <div class='form-inline'>
                        <div class='form-group'>
                          <input type='file' id='optCommandFile' name='CommandFile' disabled='disabled'>
                        </div>
                        <button type='button' id='optClearCommandFile' style='display:none;'><i class='glyphicon glyphicon-trash'></i></button>
                      </div>
                    </div>
                    <div class='form-group'>
                      <label>Slice File</label>
                      <p>A slice file is a collection of named bounding boxes in CSV file format. Uploaded data is sliced into multiple outputs based on the geometry that is contained within each bounding box. The final model contains the geometry that is not contained in any of the slice file bounding boxes. The bounding boxes defined in the slice file should not intersect. The slice file can be provided in the field below or contained within the TDP upload when named 'SliceFile.csv'. An example file can be downloaded <a href='<%=urlPrefix%>/ARWebServer/Downloads/Example Slice File.csv' target='_blank''>here</a>.</p>
                      <div class='checkbox'>
                        <label>
                          <input type='checkbox' id='optSetSliceFile'> Upload slice file
                        </label>
                      </div>
                      <div class='form-inline'>
                        <div class='form-group'>
                          <input type='file' id='optSliceFile' name='SliceFile' accept='.csv' disabled='disabled'>
                        </div>
                        <button type='button' id='optClearSliceFile' style='display:none;'><i class='glyphicon glyphicon-trash'></i></button>
                      </div>
                    </div>
                </div>
            </div>
        </div>");
        }

        // Output checkboxes post under the name AdditionalOutput. The outputPath select posts
        // values taken from the OutputPaths choices file.
        fileProcOptsHtmlStringBuilder.Append($@"
        <div class='panel panel-default'>
            <div class='panel-heading' role='tab' id='headingFour'>
                <h4 class='panel-title'>
                    <a class='accordion-toggle' data-toggle='collapse' data-parent='#accordion' href='#collapseFour' aria-controls='collapseFour'>
                    Visualization Pipeline Outputs
                    </a>
                </h4>
            </div>
            <div id='collapseFour' class='panel-collapse collapse' role='tabpanel' aria-labelledby='headingFour'>
                <div class='panel-body'>
                    <label>Generate additional output files during file processing.</label>
                    <p>The server can generate additional output files provided that licenses and the prerequisite vendor software exists.</p>");
                    // The checkbox markup was built with allDisabled false, so enabled states
                    // reflect Global.AvailableOutputs at the moment the page was built.
                    fileProcOptsHtmlStringBuilder.Append(additionalOutputMarkup);
                    fileProcOptsHtmlStringBuilder.Append($@"
                    <br />
                    <label>(Optional) Set output directory path.</label>
                    <p>Set the location for the resultant output files on the server.If not specified the output files are placed alongside the associated model file.If specified be aware that identicaly named models will produce identicaly named output files which will overwrite existing files in the specifed directory.</p>
                    <label for='outputPath'>Output directory path</label>
                    <select name='outputPath' class='form-control'>");
                    fileProcOptsHtmlStringBuilder.Append(outputPathChoicesMarkup);
                    fileProcOptsHtmlStringBuilder.Append($@"</select>
                </div>
            </div>
        </div>
        <div class='panel panel-default'>
            <div class='panel-heading' role='tab' id='headingFive'>
                <h4 class='panel-title'>
                    <a class='accordion-toggle' data-toggle='collapse' data-parent='#accordion' href='#collapseFive' aria-controls='collapseFive'>
                    Properties
                    </a>
                </h4>
            </div>
            <div id='collapseFive' class='panel-collapse collapse' role='tabpanel' aria-labelledby='headingFive'>
                <div class='panel-body'>
                    <p>Optionally specify the following properties for the resultant model.</p>");
                    // The library component select is written only for library uploaders, so
                    // LIB_COMPONENT is absent from other forms while BIN_CONTENTS always appears.
                    if (isLibraryUploader)
                    {
                        fileProcOptsHtmlStringBuilder.Append(@"
                    <div class='form-group'>
                        <label for='LIB_COMPONENT'>Library Component</label>
                        <select name='LIB_COMPONENT' class='form-control'>");
                        fileProcOptsHtmlStringBuilder.Append(libComponentChoicesMarkup);
                        fileProcOptsHtmlStringBuilder.Append(@"</select>
                    </div>");
                    }
                    fileProcOptsHtmlStringBuilder.Append($@"
                    <div class='form-group'>
                        <label for='BIN_CONTENTS'>Bin Contents</label>
                        <select name='BIN_CONTENTS' class='form-control'>");
                        fileProcOptsHtmlStringBuilder.Append(binContentChoicesMarkup);
                        fileProcOptsHtmlStringBuilder.Append(@"</select>
                    </div>
                </div>
            </div>
        </div>");

    // The date and time inputs start disabled, and the script enables them while
    // TpmStartDelayCheckbox is ticked. The checkbox posts TpmStartDelay=true only when ticked.
    if (includeScheduling )
    {
        fileProcOptsHtmlStringBuilder.Append(@"
        <div class='panel panel-default'>
            <div class='panel-heading' role='tab' id='headingSeven'>
                <h4 class='panel-title'>
                    <a class='accordion-toggle' data-toggle='collapse' data-parent='#accordion' href='#collapseSeven' aria-controls='collapseSeven'>
                    Scheduling
                    </a>
                </h4>
            </div>
            <div id='collapseSeven' class='panel-collapse collapse' role='tabpanel' aria-labelledby='headingSeven'>
                <div class='panel-body'>
                    <p>Set a start time for processing of the uploaded files.If the datetime specified is earlier than the current datetime then the processing will run as normal.</p>
                    <label>
                        <input id='TpmStartDelayCheckbox' name='TpmStartDelay' type='checkbox' value='true' />
                        Set processing start time
                    </label>
                    <div>
                        <label>Date:</label>
                        <input id='TpmStartDatePicker' name='TpmStartDate' class='form-control' disabled/>
                        <label>Time:</label>
                        <input id='TpmStartTimePicker' name='TpmStartTime' class='form-control' disabled/>
                    </div>
                </div>
            </div>
        </div>");
        }
        // The EmailNotification radio group starts on None and posts one of None, OnFailure,
        // OnSuccess or OnComplete.
        fileProcOptsHtmlStringBuilder.Append(@"
        <div class='panel panel-default'>
            <div class='panel-heading' role='tab' id='headingSix'>
                <h4 class='panel-title'>
                    <a class='accordion-toggle' data-toggle='collapse' data-parent='#accordion' href='#collapseSix' aria-controls='collapseSix'>
                    Email Notifications
                    </a>
                </h4>
            </div>
            <div id='collapseSix' class='panel-collapse collapse' role='tabpanel' aria-labelledby='headingSix'>
                <div class='panel-body'>
                    <p>Opt to receive email notification when the file processing completes.</p>
                    <div class='radio'>
                        <label><input type='radio' name='EmailNotification' value='None' checked=''>None</label>
                    </div>
                    <div class='radio'>
                        <label><input type='radio' name='EmailNotification' value='OnFailure'>On failure only</label>
                    </div>
                    <div class='radio'>
                        <label><input type='radio' name='EmailNotification' value='OnSuccess'>On success only</label>
                    </div>
                    <div class='radio'>
                        <label><input type='radio' name='EmailNotification' value='OnComplete'>On completion(success or failure)</label>
                    </div>
                </div>
            </div>
        </div>
    </div>");

            return fileProcOptsHtmlStringBuilder.ToString();
        }
        // Build the additonal script as a function to be called after the markup has been added to the DOM
        public static string CreateFileProcessingAccordionMarkupScript(string urlPrefix)
        {
            // Get a Id for any process whose name begins with 'Default'
            string procIdDefault = null;
            // Uses the same default-process lookup as the markup builder. Here the id is spliced
            // into the script so that the Process table checks that row after loading.
            using (ApplicationDbContext dataContext = new ApplicationDbContext())
            {
                procIdDefault = dataContext.TpmProcesses.Where(a => a.Name.StartsWith("Default")).Select(a => a.Id).FirstOrDefault();
                if (procIdDefault == null)
                {
                    var tempArr = dataContext.TpmProcesses.Select(a => a.Id).ToArray();
                    if (tempArr.Length >= 1)
                        procIdDefault = tempArr[0];
                }
            }

            // Load the script markup for the proc string setup for the arguments listed in TpmProcessStringHelper code
            string customOptStringHtmlMarkup = TpmOptionsStringHelper.GenerateDefaultProcHtmlAccordionHtmlScriptMarkup("CustomOptionsString");

            // Make the script markup for the additional output settings checkboxes
            string additionalOutputMarkupScript = UserUploadHelper.GenerateAdditionalOutputCheckboxMarkupScript(null);


            // The script is assembled from fixed handlers plus two injected parts: the
            // options-wizard script inside SetupAllOptionStringInputs, and the output-settings
            // script inside SetupAllOutputFormatInputs. The latter is built with a null scope, so
            // its selectors are page-wide. Both Setup functions are called before their
            // declarations in the text, which works because JavaScript hoists function
            // declarations within one script.
            var sb = new System.Text.StringBuilder();

            // A check change on the Process table unticks the custom-options box. With exactly one
            // row selected, it copies that row's Name into the hidden Process input and reloads
            // Configs from urlPrefix plus the process id path; with none selected, Process is
            // cleared. On load, row 0 is checked and checkBy then selects the row whose Id equals
            // procIdDefault. The Configs table does the same for the row named Default, and a
            // reload reselects it.
            sb.Append(@"/* If the selected process changes update the input value accordingly */
$table = $('#table-TpmProcess');
$table.on('check.bs.table uncheck.bs.table check-all.bs.table uncheck-all.bs.table', function () {
    var rowSelCount = $(this).bootstrapTable('getSelections').length;
        $('#CustomOptionsCheckbox').prop('checked', false);
        $('#CustomOptionsCheckbox').trigger('change');
    if (rowSelCount == 1) {
        var procName = $(this).bootstrapTable('getSelections')[0]['Name'];
        var procId = $(this).bootstrapTable('getSelections')[0]['Id'];
            $('#Process').val(procName);
            $('#table-TpmConfigs').bootstrapTable('refresh', {url: '" + urlPrefix + @"/FileConversion/TpmProcess/' + procId + '/Configs'});
    }
    else {
        $('#Process').val('');
    }
});
$table.on('load-success.bs.table refresh.bs.table', function() {
    var data = $(this).bootstrapTable('getData');
    if (data.length > 0) {
        $(this).bootstrapTable('check', 0);
        $(this).bootstrapTable('checkBy', { field: 'Id', values:['" + procIdDefault + @"']});
    }
});

$('#table-TpmConfigs').on('check.bs.table uncheck.bs.table check-all.bs.table uncheck-all.bs.table', function () {
    var rowSelCount = $(this).bootstrapTable('getSelections').length;
    if (rowSelCount == 1) {
        $('#CustomOptionsCheckbox').prop('checked', false);
        $('#CustomOptionsCheckbox').trigger('change');
        var configName = $(this).bootstrapTable('getSelections')[0]['Name'];
        var configId = $(this).bootstrapTable('getSelections')[0]['Id'];
        $('#Config').val(configName);
    }
    else {
        $('#Config').val('');
    }
});

$('#table-TpmConfigs').on('load-success.bs.table refresh.bs.table', function() {
    var data = $(this).bootstrapTable('getData');
    if (data.length > 0) {
        $(this).bootstrapTable('check', 0);
        $(this).bootstrapTable('checkBy', { field: 'Name', values:['Default']});
    }
});

$('#CustomOptionsCheckbox').change(function() {
    if (this.checked) {
        $('#table-TpmConfigs').bootstrapTable('uncheckAll');
    }
});

$('#TpmStartDelayCheckbox').change(function() {
    $('#TpmStartDatePicker').prop('disabled', !this.checked);
    $('#TpmStartTimePicker').prop('disabled', !this.checked);
});

//activate datepicker
var today = new Date();
$('input#TpmStartDatePicker').datepicker({
    format: {
        toDisplay: function(date, format, language) {
            return DateFormatter(date, 0, 0);
        },
        toValue: function(date, format, language) {
            var d = new Date(date);
            return d.toISOString();
        }
    },
    autoclose: true,
    orientation: 'auto',
    todayBtn: 'linked',
    maxViewMode: 'year',
    startDate: today
});
$('input#TpmStartDatePicker').datepicker('update', today);

//activate clock picker
var tonight = '23:00'
$('input#TpmStartTimePicker').clockpicker({
    default: tonight,
    placement: 'top',
    align: 'left',
    autoclose: true,
    donetext: 'Done'
});
$('input#TpmStartTimePicker').val(tonight);
 
        
// Setup optionstring wizard
SetupAllOptionStringInputs();

// Setup outputs
SetupAllOutputFormatInputs();

function SetupSwitchedTextboxUpdater(textElem, checkboxElem, inputElem, argName)
{
    $(checkboxElem).change(function() {
        OnChangeUpdateText($(textElem), argName, true, $(inputElem).val(), $(this).is(':checked'));
    });
    $(inputElem).change(function() {
        OnChangeUpdateText($(textElem), argName, true, $(this).val(), $(checkboxElem).is(':checked'));
    });
}
function SetupRadioSwitchedHiddenTextboxUpdater(textElem, radioElem, inputDisplayElem, inputElem, argName)
{
    var radioGroup = $(radioElem).prop('name');
    $(':radio[name=' + radioGroup + ']').change(function() {
        if ($(radioElem).is(':checked')) {
            inputDisplayElem.show();
            OnChangeUpdateText($(textElem), argName, true, $(inputElem).val(), true);
        } else {
            inputDisplayElem.hide();
            OnChangeUpdateText($(textElem), argName, true, $(inputElem).val(), false);
        }
    });
    $(inputElem).change(function() {
        OnChangeUpdateText($(textElem), argName, true, $(this).val(), $(radioElem).is(':checked'));
    });
}
function OnChangeUpdateText(textElem, argName, argHasValue, value, active)
{
    var currentText = $(textElem).val();
    var newText = null;
    // Parse current text as a command line string
    var parseAsArgsRegex = new RegExp('""[^""]+""|[^\\s""]+', ""gm"");
    var matches = currentText.match(parseAsArgsRegex);
    var currentArgs = []
    if (matches !== null)
        for (let i = 0; i < matches.length; i++)
            currentArgs.push(matches[i]);
    if (active) {
        // Add name and value or just update value
        var ii = currentArgs.indexOf(argName);
        if (ii != -1) {
            if (argHasValue) {
                if (ii + 1 < currentArgs.length)
                    currentArgs[ii + 1] = value;
                else
                    currentArgs.splice(ii + 1, 0, value);
            }
            newText = currentArgs.join(' ');
        }
        else
            newText = currentText + (currentText !== '' ? ' ' : '') + argName + (argHasValue ? (' ' + value.toString()) : '');
        if (newText !== null)
            textElem.val(newText);
    } else {
        // Remove name and value
        var ii = currentArgs.indexOf(argName);
        if (ii != -1) {
            if (argHasValue) {
                if (ii + 1 < currentArgs.length)
                    currentArgs.splice(ii, 2);
                else
                    currentArgs.splice(ii, 1);
            }
            else
                currentArgs.splice(ii, 1);
            newText = currentArgs.join(' ');
        }
        if (newText !== null)
            textElem.val(newText);
    }
};

function SetupAllOptionStringInputs()
{");
            // The injected wizard code becomes the body of SetupAllOptionStringInputs and can use
            // OnChangeUpdateText declared above. That helper splits the text into tokens, keeping
            // quoted strings whole. For "tol 0.7 dec 5", argName "dec" and value 3, active gives
            // "tol 0.7 dec 3" and inactive gives "tol 0.7". An absent argument, when active, is
            // appended to the end.
            sb.Append(customOptStringHtmlMarkup);
            sb.Append(@"
}

function SetupAllOutputFormatInputs() {
");
            // The output-settings script runs inside SetupAllOutputFormatInputs. Its handlers
            // attach when that function is called near the top of the script, after the markup is
            // already in the DOM.
            sb.Append(additionalOutputMarkupScript);
            // While CustomOptionsCheckbox is unticked, show.bs.collapse is cancelled so the wizard
            // panels cannot open, and unticking also collapses any open panel and shows the info
            // alert. Ticking it also unchecks every config row through the earlier handler, which
            // clears the hidden Config value.
            sb.Append(@"
}

// When accordion panel is clicked prevent it from opening if 'customoptions checkbox' is off
$('#custOptAccordion .panel-collapse').on('show.bs.collapse', function(e){
    if ($('#CustomOptionsCheckbox:checked').length === 0) {
        e.preventDefault();
    }
});

// state of 'customoptions checkbox' to disable/enable the accordion
$('#CustomOptionsCheckbox').change(function(e) {
    if (this.checked) {
        $('#CustomOptionsAlert').hide();
        // allow accordions to function
        $('#custOptAccordion .panel-title').attr('data-toggle', '');
    } else {
        $('#CustomOptionsAlert').show();
        // close accordion, prevent them from opening, grey out the text
        $('#custOptAccordion .panel-collapse').collapse('hide');
        $('#custOptAccordion .panel-title').attr('data-toggle', 'collapse');
    }
}); ");

            return sb.ToString();
        }
    }
}
