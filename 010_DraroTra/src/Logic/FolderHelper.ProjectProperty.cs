/*
 * Keeps a model's ":Project" renderer recommendation in step with the root folder that holds the
 * model. It also works the other way, building root folders from existing ":Project" values and
 * filing each model into its folder. The first two methods use a context passed in by the caller.
 * DeleteFolderVisibilityPermissions opens, saves and disposes its own context.
 */
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.UI;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Execution;
using DraroTra.EFModels.Entities;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FileInfo;
using DraroTra.Logic.DataImport;
using DraroTra.Logic.ModelExecution;
using DraroTra.Models;
using static DraroTra.Logic.FolderHelper;
using System.ComponentModel.DataAnnotations.Schema;
using DraroTra.Logic.Version3;
using System.Web.UI.WebControls;
using System.Security.Cryptography;
using DraroTra.EFModels.FolderStructure;
using Microsoft.Owin;
using DraroTra.Logic.FileStore;

namespace DraroTra.Logic
{
    public static partial class FolderHelper
    {
        /// <summary>
        /// Values are declared from no access up to full management, so their underlying numbers
        /// run 0 to 4.
        /// </summary>
        public enum FolderPermissionLevel { None, Read, ReadEditproperties, ReadWrite, ReadWriteManage }
        public static void SetModelProjectPropertyBasedOnFolder(ApplicationDbContext context, string modelId)
        {
            // Get folder
            var folderContentWithFolder =
                from fc in context.FolderContents
                from f in context.Folders
                where fc.ContentId == modelId && f.Id == fc.FolderId
                select f;

            // If the model sits in several folders, only the first match is used. Null means the
            // model is in no folder.
            var folder = folderContentWithFolder.FirstOrDefault();

            if (folder != null)
            {
                // Only unowned (root) folders other than "Common" count as projects. For example,
                // a model in root folder "Bridge" gets :Project = Bridge, while a model in
                // "Common" or in an owned folder falls through and loses the property.
                if (folder.Owner == null && folder.Name != "Common")
                {
                    var props = new List<KeyValuePair<string, string>>();
                    props.Add(new KeyValuePair<string, string>(":Project", folder.Name));
                    int added, updated, ignored;
                    RendererRecommendationHelper.UpdateModelRendererRecommendations(context, modelId, props, false, out added, out updated, out ignored);
                    // Returning here skips the removal below, which runs in every other case,
                    // including when there is no folder.
                    return;
                }
            }

            // indicate the property doesn't have a value
            RendererRecommendationHelper.RemoveModelRendererRecomendation(context, modelId, ":Project");
        }

        // Add new owner folders for all the projects in the Projects FileProperty
        public static void CreateProjectsFromProjectPropertyOnModels(ApplicationDbContext context)
        {
            // NameValueCollection groups values under each model id. If a model has values "A" and
            // "B", its indexer returns "A,B", and that joined string becomes the folder name.
            var propertiesByModel = new NameValueCollection();
            var modelsWithRRsForProjects =
                from rr in context.RendererRecommendations
                where rr.Name == ":Project"
                from mp in context.ModelRendererRecommendations
                where mp.RendererRecommendationId == rr.Id
                from m in context.ModelFiles
                where m.Id == mp.ModelId
                select new { ModelId = m.Id, Value = rr.Value };
            foreach (var model in modelsWithRRsForProjects)
            {
                propertiesByModel.Add(model.ModelId, model.Value);
            }
            foreach (var modelId in propertiesByModel.AllKeys)
            {
                var projectProp = propertiesByModel[modelId];
                // Create folder for Project in root if not already existing
                var folderId = context.Folders.Where(a => a.Name == projectProp && a.Owner == null).Select(a => a.Id).FirstOrDefault();
                // FirstOrDefault on a string Id gives null when no root folder has that name, so a
                // new project folder is created.
                if (folderId == null)
                {
                    folderId = CreateFolderForProject(projectProp, null);
                }
                // create the folder mapping
                FolderHelper.SetAsFolderContent(context, modelId, new string[] { folderId });
            }
        }

        public static void DeleteFolderVisibilityPermissions(string folderId)
        {
            using (var context = new ApplicationDbContext())
            {
                var existingPermissions = context.FolderVisibilityPermissions.Where(a => a.FolderId == folderId).ToArray();
                // With nothing to remove, SaveChanges is skipped.
                if (existingPermissions.Length == 0) return;
                context.FolderVisibilityPermissions.RemoveRange(existingPermissions);
                context.SaveChanges();
            }
        }
    }
}
