/*
 * Builds the account management page for the signed-in user. Page_Load reads identity settings
 * from the OWIN user manager and loads the profile row, filling HTML-encoded public fields that
 * the markup reads. It picks an avatar image and falls back to a stock one when none is found. It
 * then builds three HTML fragments as strings: a 2D avatar picker from the image files on disk, a
 * colour dropdown, and 3D avatar radio groups preselected from the stored Avatar3D settings. It
 * also fills the role table, and on first load it sets the password links and maps the m query
 * value to a success message. The click handlers change phone or two-factor settings and redirect
 * back, so the next Page_Load shows the new state.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using DraroTra.Models;
using System.Configuration;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DraroTra.Logic;
using DraroTra.EFModels;
using System.Collections.Specialized;
using DraroTra.EFModels.Teamcenter;
using DraroTra.EFContext.Application;

namespace DraroTra.Account
{
    /// <summary>
    /// Public fields are filled in Page_Load and read by the page markup. Values taken from the
    /// profile are HTML-encoded before they are stored, and the fields ending in Html hold
    /// ready-built markup fragments.
    /// </summary>
    public class Manage : System.Web.UI.Page
    {
        public string urlPrefix;
        public string ContactName;
        public string CompanyName;
        public string Department;
        public string Avatar;
        public string AvatarChoicesHtml;
        public string Avatar3D;
        public string Avatar3DColour;
        public string Avatar3DHtml;
        public string Avatar3DColourChoicesHtml;

        /// <summary>
        /// Set only when the Teamcenter API is available; otherwise showTcInfo stays false and
        /// tcAccess and tcUserId keep their default values.
        /// </summary>
        public bool showTcInfo;
        public bool tcAccess;
        public string tcUserId;

        /// <summary>
        /// Filled from the SegregateUsersByCompany app setting. A missing or unparsable value
        /// leaves it false, because TryParse writes false when it fails.
        /// </summary>
        public bool SegregateUsersByCompany;

        public string Country;

        protected PlaceHolder successMessage;
        protected System.Web.UI.WebControls.Image avatarimage;
        protected Table roleTable;
        protected HyperLink ChangePassword;
        protected HyperLink CreatePassword;

        protected string SuccessMessage
        {
            get;
            private set;
        }

        private bool HasPassword(ApplicationUserManager manager)
        {
            return manager.HasPassword(User.Identity.GetUserId());
        }

        public bool HasPhoneNumber { get; private set; }

        public bool TwoFactorEnabled { get; private set; }

        public bool TwoFactorBrowserRemembered { get; private set; }

        public int LoginsCount { get; set; }

        protected void Page_Load()
        {
            // Trimming the trailing slash keeps the joins below from doubling it; for example, a
            // result of "../" becomes "..", so a preview URL reads "../Images/avatars/n3_150.png".
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            HasPhoneNumber = String.IsNullOrEmpty(manager.GetPhoneNumber(User.Identity.GetUserId()));
            Boolean.TryParse(ConfigurationManager.AppSettings["SegregateUsersByCompany"], out SegregateUsersByCompany);

            TwoFactorEnabled = manager.GetTwoFactorEnabled(User.Identity.GetUserId());

            LoginsCount = manager.GetLogins(User.Identity.GetUserId()).Count;

            var authenticationManager = HttpContext.Current.GetOwinContext().Authentication;

            string avatarsFolderPath = HttpContext.Current.Server.MapPath("~/Images/avatars");

            bool teamcenterAvailable = Global.TeamcenterApiAvailable;

            // These are cleared so that a user with no profile row leaves them null. Country,
            // Avatar3D and Avatar3DColour are not set on that path.
            ContactName = null;
            CompanyName = null;
            Department = null;

            string userId = User.Identity.GetUserId();

            using (ApplicationDbContext conn = new ApplicationDbContext())
            {
                // FirstOrDefault gives null when no profile row exists. That takes the else
                // branch, which shows the generic default avatar and leaves Avatar null.
                var userprofile = conn.UserProfiles.Where(p => p.Id == userId).FirstOrDefault();
                if (userprofile != null)
                {
                    ContactName = Server.HtmlEncode(userprofile.ContactName ?? "");
                    CompanyName = Server.HtmlEncode(userprofile.CompanyName ?? "");
                    Department = Server.HtmlEncode(userprofile.Department ?? "");
                    // Shows the country name looked up from the stored ISO code, or "None" when
                    // the code is null or empty.
                    Country = Server.HtmlEncode(!String.IsNullOrEmpty(userprofile.CountryCode)
                        ? CountrySelectionHelper.GetInstance().GetCountryNameFromISOCode(userprofile.CountryCode)
                        : "None");

                    Avatar3D = Server.HtmlEncode(userprofile.Avatar3D ?? "");
                    Avatar3DColour = Server.HtmlEncode(userprofile.Avatar3DColour ?? "");

                    bool foundProfileImage = false;

                    if (userprofile.Avatar != null)
                    {
                        // The stored avatar is a base name, and the 150-pixel image adds a
                        // _150.png suffix. For example, Avatar "n3" gives "n3_150.png", and that
                        // image is used only if the file exists in the avatars folder.
                        var avatarImageFilename = $"{userprofile.Avatar}_{150}.png";
                        var fullAvatarPath = Path.Combine(avatarsFolderPath, avatarImageFilename);
                        if (File.Exists(fullAvatarPath))
                        {
                            avatarimage.ImageUrl = $"~/Images/avatars/{avatarImageFilename}";
                            foundProfileImage = true;

                            // Avatar keeps the full file name rather than the base name, because
                            // the picker below compares it with each file name to mark the
                            // selected button.
                            Avatar = Server.HtmlEncode(avatarImageFilename);
                        }
                    }

                    // A profile whose avatar is null, or whose image file is missing, falls back
                    // to n1_150.png.
                    if (!foundProfileImage)
                    {
                        avatarimage.ImageUrl = $"~/Images/avatars/{"n1_150.png"}";
                        Avatar = "n1_150.png";
                    }
                }
                else
                {
                        avatarimage.ImageUrl = "~/Images/defaultavatar150.png";
                }
            }

            if (teamcenterAvailable)
            {
                showTcInfo = true;
                using (ApplicationDbContext conn = new ApplicationDbContext())
                {
                    // Access is granted unless the user has a blocklist row. tcUserId is null when
                    // no mapping row exists.
                    tcAccess = !conn.TeamcenterUserBlocklist.Where(a => a.UserId == userId).Any();
                    tcUserId = conn.TeamcenterUserIds.Where(a => a.UserId == userId).Select(a => a.TcUserId).FirstOrDefault();
                }
            }


            // Avatar picker
            var sb = new StringBuilder();
            sb.Append("<div style='padding-left:15px; display:table; margin-bottom:0px;'><div class='picker' data-field='Avatar'>");

            // Each *_150.png file in the avatars folder becomes one button. The regex strips the
            // size suffix to get the button name, so "n3_150.png" gives the name "n3" and an image
            // URL of urlPrefix + "/Images/avatars/n3_150.png".
            var allProfileImagePaths = Directory.GetFiles(avatarsFolderPath, "*_150.png");
            foreach (var fullProfileImagePath in allProfileImagePaths)
            {
                var file = Path.GetFileName(fullProfileImagePath);
                var m = Regex.Match(file, @"(.*)_\d+\.png");
                if (m.Success)
                {
                    var name = m.Groups[1].Value;
                    var previewImageUrl = $"{urlPrefix}/Images/avatars/{file}";

                    // Only the file equal to Avatar gets the picker-selected and bg-primary
                    // classes. When Avatar is null because there is no profile row, no button is
                    // marked.
                    if (Avatar == file)
                    {
                        sb.AppendFormat(
                            @"<button name='{0}' type='button' class='btn btn-default picker-item picker-selected bg-primary' style='width:75px;'><img src='{1}' style='width:75px;'/></button>",
                            name, previewImageUrl);
                    }
                    else
                    {
                        sb.AppendFormat(
                            @"<button name='{0}' type='button' class='btn btn-default picker-item' style='width:75px;'><img src='{1}' style='width:75px;'/></button>",
                            name, previewImageUrl);
                    }
                }
            }
            sb.Append("</div></div>");

            AvatarChoicesHtml = sb.ToString();

            // 3D avatar colour picker
            string[] choices = {"Dark Pastel Blue #779ecb", "Dark Pastel Green #03c03c", "Dark Pastel Purple #966fd6", "Dark Pastel Red #c23b22", "Light Pastel Purple #b19cd9", "Pastel Blue #aec6cf", "Pastel Brown #836953", "Pastel Grey #cfcfc4", "Pastel Green #77dd77", "Pastel Magenta #f49ac2", "Pastel Orange #ffb347", "Pastel Pink #ffd1dc", "Pastel Purple #b39eb5", "Pastel Red #ff6961", "Pastel Violet #cb99c9", "Pastel Yellow #fdfd96"};

            var sb2 = new StringBuilder();

            foreach (var choice in choices)
            {
                // Each entry is a display name, a space and a six-digit hex colour. The regex
                // splits "Pastel Red #ff6961" into the name "Pastel Red" and the code "#ff6961",
                // and entries not in that form are skipped.
                var regex = new Regex(@"^(.*) (#[a-fA-F0-9]{6})$");
                var m = regex.Match(choice);
                if (m.Success)
                {
                    var name = m.Groups[1].Value;
                    var code = m.Groups[2].Value;

                    // The hex code serves both as the option value and as its background colour,
                    // so each option is shown in its own colour.
                    sb2.AppendFormat(@"<option value='{0}' style='background:{0};'>{1}</option>",
                        code, name);
                }
            }

            // Single quotes are swapped for double quotes across the whole fragment, turning
            // value='#ff6961' into value="#ff6961".
            Avatar3DColourChoicesHtml = sb2.ToString().Replace('\'', '"');

            // 3D avatar picker
            var nv = new NameValueCollection();
            // Avatar3D holds comma-separated name=value pairs. For example,
            // "Gender=Female,Eyewear=HMD" yields Gender→Female and Eyewear→HMD. It is null when
            // there is no profile row, so parsing is skipped and nv stays empty.
            if (Avatar3D != null)
            {
                var parts = Avatar3D.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // The regex is anchored only at the end, so a part such as "a=b=c" matches "b=c".
                // Parts with no = fail to match and are skipped.
                var regex2 = new Regex(@"([^=]+)=([^=]+)$");
                foreach (var part in parts)
                {
                    var m = regex2.Match(part);
                    if (m.Success)
                    {
                        var name = m.Groups[1].Value;
                        var value = m.Groups[2].Value;

                        // A name that appears more than once keeps its last value; for example,
                        // "Gender=Male,Gender=Female" leaves Female.
                        if (!nv.AllKeys.Contains(name))
                        {
                            nv.Add(name, value);
                        }
                        else
                        {
                            nv[name] = value;
                        }
                    }
                }
            }

            var sb3 = new StringBuilder();
            sb3.Append(@"<div id='3davatardiv' class='container-fluid'><div class='row'>");
            {
                var choices2 = new[] { "Neutral", "Male", "Female" };

                sb3.Append(@"<div class='col-md-4'><label>Gender</label>");

                // The checked radio starts at index 0 (Neutral). A stored gender not in the list
                // gives an IndexOf result of -1, which is reset to 0, so exactly one radio is
                // checked.
                var initialoption = 0;
                if (nv.AllKeys.Contains("Gender"))
                {
                    initialoption = Array.IndexOf(choices2, nv["Gender"]);
                    if (initialoption == -1)
                    {
                        initialoption = 0;
                    }
                }

                for (var i = 0; i < choices2.Length; i++)
                {
                    // The radios share the name Avatar3D_Gender, so the browser groups them and
                    // submits one value.
                    sb3.AppendFormat(@"<div class='radio'><label><input type='radio' name='Avatar3D_Gender' value='{0}' {1}>{2}</label></div>",
                        choices2[i], i == initialoption ? "checked" : "", choices2[i]);
                }
                sb3.Append(@"</div>");
            }
            {
                // choices3 supplies the visible labels and choices4 the submitted values, matched
                // by index. The stored Headwear is looked up in choices4, and an unknown value
                // falls back to index 0 (None).
                var choices3 = new[] { "None", "Cap" };
                var choices4 = new[] { "None", "Cap" };

                var initialoption = 0;
                if (nv.AllKeys.Contains("Headwear"))
                {
                    initialoption = Array.IndexOf(choices4, nv["Headwear"]);
                    if (initialoption == -1)
                    {
                        initialoption = 0;
                    }
                }

                sb3.Append(@"<div class='col-md-4'><label>Headwear</label>");
                for (var i = 0; i < choices3.Length; i++)
                {
                    sb3.AppendFormat(@"<div class='radio'><label><input type='radio' name='Avatar3D_Headwear' value='{0}' {1}>{2}</label></div>",
                        choices4[i], i == initialoption ? "checked" : "", choices3[i]);
                }
                sb3.Append(@"</div>");
            }
            {
                // Same label and value pairing as Headwear; for example, a stored Eyewear of "HMD"
                // gives index 2, which checks the third radio.
                var choices5 = new[] { "None", "Glasses", "HMD" };
                var choices6 = new[] { "None", "Glasses", "HMD" };

                var initialoption = 0;
                if (nv.AllKeys.Contains("Eyewear"))
                {
                    initialoption = Array.IndexOf(choices6, nv["Eyewear"]);
                    if (initialoption == -1)
                    {
                        initialoption = 0;
                    }
                }

                sb3.Append(@"<div class='col-md-4'><label>Eyewear</label>");
                for (var i = 0; i < choices5.Length; i++)
                {
                    sb3.AppendFormat(@"<div class='radio'><label><input type='radio' name='Avatar3D_Eyewear' value='{0}' {1}>{2}</label></div>",
                        choices6[i], i == initialoption ? "checked" : "", choices5[i]);
                }
                sb3.Append(@"</div>");
            }

            Avatar3DHtml = sb3.ToString();

            // Descriptions come from the table of all roles. Each of the user's roles is matched
            // by Name ignoring case, and a role with no matching row gets an empty description
            // cell.
            var allRolesTable = UserProfileHelper.GetDataTableOfAllUserRoles();

            var roleNamesArray = manager.GetRoles(userId).ToArray();

            foreach (var roleName in roleNamesArray)
            {
                var r = allRolesTable.Rows.Cast<DataRow>().Where(a => string.Compare(a["Name"] as string, roleName, true) == 0)
                    .Select(a => a["Description"] as string).FirstOrDefault();

                var tr = new TableRow();
                tr.Cells.Add(new TableCell()
                {
                    Text = roleName
                });
                tr.Cells.Add(new TableCell()
                {
                    Text = (r ?? "")
                });

                roleTable.Rows.Add(tr);
            }

            // A user with no roles gets a single "(none)" row that describes the default access.
            if (roleNamesArray.Length == 0)
            {
                var tr = new TableRow();
                tr.Cells.Add(new TableCell()
                {
                    Text = "(none)"
                });
                tr.Cells.Add(new TableCell()
                {
                    Text = @"Can view models in the 'common' and their own folder"
                });

                roleTable.Rows.Add(tr);
            }

            // Skipped on postbacks, so the password links and the success message are set only
            // when the page is first requested.
            if (!IsPostBack)
            {
                // Determine the sections to render
                if (HasPassword(manager))
                {
                    // With a password, the change link is shown; without one, the create link is
                    // shown and the change link hidden.
                    ChangePassword.Visible = true;
                }
                else
                {
                    CreatePassword.Visible = true;
                    ChangePassword.Visible = false;
                }

                // Render success message
                var message = Request.QueryString["m"];
                // The m value comes from redirects such as the one in RemovePhone_Click; for
                // example, m=RemovePhoneNumberSuccess shows "Phone number was removed". An
                // unrecognised value maps to an empty message, and the placeholder stays hidden.
                if (message != null)
                {
                    // Strip the query string from action
                    Form.Action = ResolveUrl("~/Account/Manage");

                    SuccessMessage =
                        message == "ChangePwdSuccess" ? "Your password has been changed."
                        : message == "SetPwdSuccess" ? "Your password has been set."
                        : message == "RemoveLoginSuccess" ? "The account was removed."
                        : message == "AddPhoneNumberSuccess" ? "Phone number has been added"
                        : message == "RemovePhoneNumberSuccess" ? "Phone number was removed"
                        : String.Empty;
                    successMessage.Visible = !String.IsNullOrEmpty(SuccessMessage);
                }
            }
        }

        // Remove phonenumber from user
        protected void RemovePhone_Click(object sender, EventArgs e)
        {
            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            var signInManager = Context.GetOwinContext().Get<ApplicationSignInManager>();
            // Setting the number to null clears it. If the update fails, the handler returns
            // without redirecting, so the current postback just renders.
            var result = manager.SetPhoneNumber(User.Identity.GetUserId(), null);
            if (!result.Succeeded)
            {
                return;
            }
            var user = manager.FindById(User.Identity.GetUserId());
            if (user != null)
            {
                // Signing in again reissues the sign-in cookie for the changed account before the
                // redirect shows the success message. If the user is not found, no redirect
                // happens.
                signInManager.SignIn(user, isPersistent: false, rememberBrowser: false);
                Response.Redirect("~/Account/Manage?m=RemovePhoneNumberSuccess");
            }
        }

        // DisableTwoFactorAuthentication
        protected void TwoFactorDisable_Click(object sender, EventArgs e)
        {
            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            // The redirect reloads the page, so Page_Load reads the updated two-factor state into
            // TwoFactorEnabled.
            manager.SetTwoFactorEnabled(User.Identity.GetUserId(), false);

            Response.Redirect("~/Account/Manage");
        }

        //EnableTwoFactorAuthentication 
        protected void TwoFactorEnable_Click(object sender, EventArgs e)
        {
            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            // Mirrors TwoFactorDisable_Click, passing true instead of false.
            manager.SetTwoFactorEnabled(User.Identity.GetUserId(), true);

            Response.Redirect("~/Account/Manage");
        }

        /// <summary>
        /// Adds each identity error to the page through ModelStateCompat, one call per error.
        /// </summary>
        private void AddErrors(IdentityResult result)
        {
            foreach (var error in result.Errors)
            {
                ModelStateCompat.AddModelError(this, error);
            }
        }
    }
}
