/*
 * Runs administrator maintenance actions from one admin page, all routed through a single command
 * handler. Each button sends a command name and argument, and the pair selects a repair task in
 * FileConversionHelper or FolderHelper, a default-experience setting stored through
 * TesSettingsHelper, or the external file-processing mode of this server. Tasks that need the
 * database open their own ApplicationDbContext and dispose it when the task ends. Any exception
 * from a task is logged with its command pair and copied into the error label. Every post to the
 * handler then ends in a redirect back to the same URL.
 */
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Users;
using DraroTra.Logic;
using Microsoft.AspNet.Identity;
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.ARWebServer.Manage
{
    /// <summary>
    /// Web Forms code-behind whose protected control fields are bound by the page framework to the
    /// server controls with matching IDs in the markup, so renaming a field without renaming the
    /// control ID breaks that binding.
    /// </summary>
    public class Miscellaneous : System.Web.UI.Page
    {
        #region Fields
        protected global::System.Web.UI.WebControls.LinkButton LinkButton4;

        public string urlPrefix;
        public string logoRefreshStr;
        protected global::System.Web.UI.WebControls.LinkButton CheckForModels;
        protected global::System.Web.UI.WebControls.LinkButton LinkButton5;
        protected global::System.Web.UI.WebControls.LinkButton LinkButton2;
        protected global::System.Web.UI.WebControls.LinkButton TidyUploadChunks;
        protected global::System.Web.UI.WebControls.LinkButton DedupeFolderContent;
        protected global::System.Web.UI.WebControls.LinkButton MoveModelToPropertyProject;
        protected global::System.Web.UI.WebControls.LinkButton MakeDbEntriesForAddOutput;
        protected global::System.Web.UI.WebControls.LinkButton UpdateDbFileData;
        protected global::System.Web.UI.WebControls.LinkButton DedupeFileConv;
        protected global::System.Web.UI.WebControls.LinkButton LinkButton1;
        protected global::System.Web.UI.WebControls.DropDownList DefaultFactoryLayoutExp;
        protected global::System.Web.UI.WebControls.LinkButton ApplyDefaultFactoryLayoutOpts;
        protected global::System.Web.UI.WebControls.DropDownList DefaultDesignReviewExp;
        protected global::System.Web.UI.WebControls.LinkButton ApplyDefaultDesignReviewOpts;
        protected global::System.Web.UI.WebControls.DropDownList DefaultLayoutExpForGuides;
        protected global::System.Web.UI.WebControls.LinkButton ApplyDefaultLayoutOptsForGuides;
        protected global::System.Web.UI.WebControls.FileUpload setlogoinput;
        protected global::System.Web.UI.WebControls.FileUpload seticeminput;
        protected global::System.Web.UI.WebControls.RadioButton espModeRadios1;
        protected global::System.Web.UI.WebControls.RadioButton espModeRadios2;
        protected global::System.Web.UI.WebControls.RadioButton espModeRadios3;
        protected global::System.Web.UI.WebControls.LinkButton UpdateExtServMode;
        protected global::System.Web.UI.WebControls.Label DbUpdateErrorLabel;
        #endregion

        #region Methods
        /// <summary>
        /// Shared click handler for every maintenance button: CommandName picks the area and
        /// CommandArgument picks the action inside it, both lower-cased first so markup casing does
        /// not matter, e.g. "Model"/"Update" matches the "model"/"update" branch. A null or empty
        /// argument skips all work and only redirects, so even the buttons whose branch never reads
        /// the argument must supply a non-empty one to do anything. An unknown name or argument
        /// also falls through to the redirect.
        /// </summary>
        protected void DatabaseUpdate_Command(object sender, CommandEventArgs e)
        {
            string button = e.CommandName.ToLower();
            // A null CommandArgument becomes an empty string, so the later checks never call
            // methods on null.
            string cmd = (e.CommandArgument != null) ? e.CommandArgument.ToString().ToLower() : "";
            if (!string.IsNullOrEmpty(cmd))
            {
                // One try covers every branch, so a failure in any task is caught below instead of
                // escaping the page, and the redirect at the end still runs.
                try
                {
                    if (button == "model")
                    {
                        // Runs four scans in a fixed order: models found in storage but missing
                        // from the database are handled first, then orphaned models are moved,
                        // then experiences and external scenes get the same missing-from-database
                        // check.
                        if (cmd == "update")
                        {
                            FileConversionHelper.CheckForModelsNotInDb();
                            // Orphaned models are assigned to the folder of whichever signed-in
                            // user pressed the button, taken from the Identity user id.
                            FileConversionHelper.MoveAllOrphanedModelsToUsersFolder(User.Identity.GetUserId());
                            FileConversionHelper.CheckForExperiencesNotInDb();
                            FileConversionHelper.CheckForExternalScenesNotInDb();
                        }
                        else if (cmd == "deletenodb")
                        {
                            FileConversionHelper.DeleteModelsNotInDb();
                        }
                        else if (cmd == "deletenodata")
                        {
                            FileConversionHelper.DeleteModelsWithNoData();
                        }
                    }
                    else if (button == "uploadchunk")
                    {
                        if (cmd == "tidy")
                        {
                            // The data directory comes from the DataDir app setting; if that key
                            // is absent the indexer returns null and null is passed on unchanged.
                            FileConversionHelper.TidyupPartialUploads(System.Configuration.ConfigurationManager.AppSettings["DataDir"]);
                        }
                    }
                    else if (button == "foldercontent")
                    {
                        if (cmd == "onefolderonly")
                        {
                            // Both folder repairs share this one context, and it is disposed when
                            // the using block ends, even if a repair throws.
                            using (ApplicationDbContext Context = new ApplicationDbContext())
                            {
                                FolderHelper.EnsureContentIsNotInMultipleFolders(Context);
                                FolderHelper.RemoveBadFolderContent(Context);
                            }
                        }
                    }
                    else if (button == "project")
                    {
                        if (cmd == "movefromproperties")
                        {
                            using (ApplicationDbContext Context = new ApplicationDbContext())
                            {
                                // Uses its own short-lived context, in the same way as the folder
                                // repair above.
                                FolderHelper.CreateProjectsFromProjectPropertyOnModels(Context);
                            }
                        }
                    }
                    else if (button == "addoutput")
                    {
                        if (cmd == "makedbentries")
                        {
                            FileConversionHelper.CheckForAdditionalOutputFilesNotInDb();
                        }
                    }
                    else if (button == "updatefileinfo")
                    {
                        if (cmd == "sizedate")
                        {
                            FileConversionHelper.UpdateFileSizeAndDateEntries();
                        }
                        else if (cmd == "removenonexist")
                        {
                        }
                    }
                    else if (button == "dedupefileconvhist")
                    {
                        if (cmd == "merge")
                        {
                            FileConversionHelper.DedupeRecords();
                        }
                    }
                    else if (button == "regeneratethumbnails")
                    {
                        if (cmd == "bin")
                        {
                            FileConversionHelper.ReRunBinThumbnailGenerator(User.Identity.GetUserId());
                        }
                    }
                    else if (button == "fixmodelids")
                    {
                        // Unlike the other branches, this one never reads the argument, so any
                        // non-empty CommandArgument triggers it.
                        FileConversionHelper.FixNonGuidModelIds();
                    }
                    else if (button == "defaultfactorylayout")
                    {
                        // Reads the experience id chosen in the drop-down from the posted form;
                        // this branch ignores the command argument.
                        string defaultFactoryLayoutExpId = this.DefaultFactoryLayoutExp.SelectedValue;

                        using (ApplicationDbContext Context = new ApplicationDbContext())
                        {
                            // Joins the chosen experience to every model linked to it in
                            // ModelExperiences, one row per model id. The result is null if the id
                            // matches no experience or if the experience has no linked models. If
                            // experience E is linked to models M1 and M2, two rows remain after
                            // Distinct; no ordering is applied, so the query does not fix which
                            // row FirstOrDefault returns.
                            var defaultExperience = Context.ExperienceFiles.Where(a => a.Id == defaultFactoryLayoutExpId).SelectMany(ef => Context.ModelExperiences.Where(a => a.ExperienceId == ef.Id).Select(a => a.ModelId), (ef, me) => new { ef.Id, ef.Name, me }).Distinct().FirstOrDefault();

                            if (defaultExperience != null)
                            {
                                // The model id, experience id and experience name are written as a
                                // set of three settings so they describe the same experience; the
                                // usage log entry then records them with success true and level 1.
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutModelId", defaultExperience.me);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutExperienceId", defaultExperience.Id);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutExperienceName", defaultExperience.Name);
                                string s = string.Format("Model={0} Experience={1}(id={2})", defaultExperience.me, defaultExperience.Name, defaultExperience.Id);
                                UsageLogHelper.AddUsageLogEntry("TesSettings", "DefaultFactoryLayout", true, 1, User.Identity.GetUserId(), s);
                            }
                            else
                            {
                                // When there is no match, all three settings are set to null
                                // instead of being left as they were, and the action is still
                                // logged as a success with a message that names the id it was
                                // given.
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutModelId", null);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutExperienceId", null);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutExperienceName", null);
                                string s = string.Format("Couldn't find experince with supplied Id {0}, cleared default Factory Layout setting", defaultFactoryLayoutExpId);
                                UsageLogHelper.AddUsageLogEntry("TesSettings", "DefaultFactoryLayout", true, 1, User.Identity.GetUserId(), s);
                            }
                        }
                    }
                    else if (button == "defaultdesignreview")
                    {
                        // Same lookup and settings pattern as the factory layout branch, but keyed
                        // to the DefaultDesignReview setting names and read from its own
                        // drop-down.
                        string defaulDesignReviewExpId = this.DefaultDesignReviewExp.SelectedValue;

                        using (ApplicationDbContext Context = new ApplicationDbContext())
                        {
                            // Returns null when there is no such experience or it has no linked
                            // models, which selects the clearing path below.
                            var defaultExperience = Context.ExperienceFiles.Where(a => a.Id == defaulDesignReviewExpId).SelectMany(ef => Context.ModelExperiences.Where(a => a.ExperienceId == ef.Id).Select(a => a.ModelId), (ef, me) => new { ef.Id, ef.Name, me }).Distinct().FirstOrDefault();

                            if (defaultExperience != null)
                            {
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultDesignReviewModelId", defaultExperience.me);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultDesignReviewExperienceId", defaultExperience.Id);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultDesignReviewExperienceName", defaultExperience.Name);
                                string s = string.Format("Model={0} Experience={1}(id={2})", defaultExperience.me, defaultExperience.Name, defaultExperience.Id);
                                UsageLogHelper.AddUsageLogEntry("TesSettings", "DefaultDesignReview", true, 1, User.Identity.GetUserId(), s);
                            }
                            else
                            {
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultDesignReviewModelId", null);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultDesignReviewExperienceId", null);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultDesignReviewExperienceName", null);
                                string s = string.Format("Couldn't find experince with supplied Id {0}, cleared default Design Review setting", defaulDesignReviewExpId);
                                UsageLogHelper.AddUsageLogEntry("TesSettings", "DefaultDesignReview", true, 1, User.Identity.GetUserId(), s);
                            }
                        }
                    }
                    else if (button == "defaultlayoutforguides")
                    {
                        // Third copy of the same pattern, writing the DefaultLayoutForGuides
                        // settings from the guides drop-down.
                        string defaultLayoutExpId = this.DefaultLayoutExpForGuides.SelectedValue;

                        using (ApplicationDbContext Context = new ApplicationDbContext())
                        {
                            // As above, it yields one arbitrary model row per experience, or null
                            // when nothing is linked.
                            var defaultExperience = Context.ExperienceFiles.Where(a => a.Id == defaultLayoutExpId).SelectMany(ef => Context.ModelExperiences.Where(a => a.ExperienceId == ef.Id).Select(a => a.ModelId), (ef, me) => new { ef.Id, ef.Name, me }).Distinct().FirstOrDefault();

                            if (defaultExperience != null)
                            {
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutForGuidesModelId", defaultExperience.me);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutForGuidesExperienceId", defaultExperience.Id);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutForGuidesExperienceName", defaultExperience.Name);
                                string s = string.Format("Model={0} Experience={1}(id={2})", defaultExperience.me, defaultExperience.Name, defaultExperience.Id);
                                UsageLogHelper.AddUsageLogEntry("TesSettings", "DefaultLayoutForGuides", true, 1, User.Identity.GetUserId(), s);
                            }
                            else
                            {
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutForGuidesModelId", null);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutForGuidesExperienceId", null);
                                TesSettingsHelper.UpdateValueByName(Context, "DefaultLayoutForGuidesExperienceName", null);
                                string s = string.Format("Couldn't find experince with supplied Id {0}, cleared default layout setting", defaultLayoutExpId);
                                UsageLogHelper.AddUsageLogEntry("TesSettings", "DefaultLayoutForGuides", true, 1, User.Identity.GetUserId(), s);
                            }
                        }
                    }
                    else if (button == "setextservermode")
                    {
                        // Starts as "Off", so if no radio button is checked the server is set to
                        // Off; otherwise the first checked button in the order 1, 2, 3 decides the
                        // mode.
                        string mode = "Off";

                        if (this.espModeRadios1.Checked)
                        {
                            mode = "Off";
                        }
                        else if (this.espModeRadios2.Checked)
                        {
                            mode = "FrontEnd";
                        }
                        else if (this.espModeRadios3.Checked)
                        {
                            mode = "BackEnd";
                        }

                        // Passes the chosen mode string to the shared static helper on Global, so
                        // the change affects this server process rather than only this request.
                        Global.ExternalFileProcessingHelper.UpdateThisServerType(mode);
                    }
                }
                catch (Exception ex)
                {
                    // Converts the exception to text so the same string can go to both the usage
                    // log and the page label.
                    string exceptionStr = ExceptionUtility.WriteExceptionToString(ex, true);
                    // Logged at level 4 under the lower-cased command pair, e.g. "model update",
                    // so the entry shows which action failed.
                    UsageLogHelper.AddUsageLogEntry("MiscellaneousFix", button + " " + cmd, true, 4, User.Identity.GetUserId(), exceptionStr);
                    DbUpdateErrorLabel.Text = exceptionStr;
                }
            }

            // Redirects to the URL that was just posted, so refreshing the browser does not post
            // the command again; it sits outside the try and runs after success, after a caught
            // failure and after an empty argument alike.
            Response.Redirect(Request.RawUrl);
        }
        #endregion
    }
}
