/*
 * Builds DataTables for three listings: template instances with their template name and comments,
 * experience files linked to a model, and output files found on disk for a model. Each method
 * opens its own ApplicationDbContext and disposes it before returning. The template-instance
 * listing filters, counts, sorts and pages a query, then fills each row's comments through
 * GetTemplateInstanceCommentDataTable. The file listing reads directories under the DataDir app
 * setting, but only when DoesUserHaveAccessToModel allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;

using System.Configuration;
using System.IO;

using DraroTra.EFModels.Application;
using DraroTra.EFModels.Entities;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.Models;
using DraroTra.EFContext.Application;

using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.Identity.EntityFramework;

namespace DraroTra.Logic
{
    public partial class VRData
    {

        /// <summary>
        /// An offset or limit of -1 turns that paging step off. allModelCount receives the number
        /// of matching rows before paging, so a caller can show a total while getting one page.
        /// With hasFileOnly set, paging moves to the end of the method, after rows without comments
        /// are dropped.
        /// </summary>
        public System.Data.DataTable GetTemplateInstanceListDataTable(int offset, int limit, string sortField, string sortOrder, string search, Dictionary<string, object> filter, string requiredDataType, bool hasFileOnly, string requiredSessionName, string requiredTemplateName, ref int allModelCount)
        {

            System.Data.DataTable ret = new System.Data.DataTable("ArrayOfTemplateInstance");
            ret.Columns.Add("Id", typeof(string));
            ret.Columns.Add("Name", typeof(string));
            ret.Columns.Add("Description", typeof(string));
            ret.Columns.Add("Type", typeof(string));
            ret.Columns.Add("ModifiedDate", typeof(System.DateTime));
            ret.Columns.Add("TemplateName", typeof(string));
            ret.Columns.Add("TemplateId", typeof(string));
            ret.Columns.Add("SessionName", typeof(string));
            // Each row holds a nested DataTable in this column, filled in the second pass below.
            ret.Columns.Add("ArrayOfComments", typeof(System.Data.DataTable));


            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                var filtered = context.TemplateInstances;
                var allRecords = filtered.AsQueryable();


                // DefaultIfEmpty turns this into a left outer join, so an instance whose
                // TemplateId matches no template file still appears, with t null.
                var stemp1Record = allRecords.SelectMany(m => context.TemplateFiles.Where(a => a.Id == m.TemplateId).Select(a => a.Name).DefaultIfEmpty(), (m, t) => new { m, t });


                    if (!string.IsNullOrWhiteSpace(requiredDataType))
                {

                    // Matches the whole Type value ignoring case, not a substring, unlike the
                    // search and filter clauses below.
                    stemp1Record = stemp1Record.Where(a => string.Compare(a.m.Type, requiredDataType, true) == 0 );

                }


                if (!string.IsNullOrWhiteSpace(requiredSessionName))
                {
                    stemp1Record = stemp1Record.Where(a => string.Compare(a.m.SessionName, requiredSessionName, true) == 0 );
                }

                if (!string.IsNullOrWhiteSpace(requiredTemplateName))
                {
                    // Instances without a template have t null and are dropped once a template
                    // name is required.
                    stemp1Record = stemp1Record.Where(a => string.Compare(a.t, requiredTemplateName, true) == 0);
                }


                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The search term is lowered once, then matched as a substring of either Name
                    // or Type.
                    search = search.ToLower();
                    stemp1Record = stemp1Record.Where(a => a.m.Name.ToLower().Contains(search) || a.m.Type.ToLower().Contains(search));
                }

                if (filter != null)
                {
                    if (filter.ContainsKey("Name"))
                    {
                        // Dictionary values are turned into text with ToString and matched as
                        // lowercase substrings; each present key adds an AND condition to the
                        // filters above.
                        var name = filter["Name"].ToString();
                        stemp1Record = stemp1Record.Where(a => a.m.Name.ToLower().Contains(name.ToLower()));
                    }
                    if (filter.ContainsKey("Type"))
                    {
                        var name = filter["Type"].ToString();
                        stemp1Record = stemp1Record.Where(a => a.m.Type.ToLower().Contains(name.ToLower()));
                    }

                }



                // Counted after all filters but before paging, so the total covers every page.
                allModelCount = stemp1Record.Count();


                // sortOrder must not be null. Any value starting with "desc" sorts descending and
                // anything else ascending. An unknown sortField falls back to ModifiedDate.
                // Descending Name and TemplateName sorts compare lowercased values.
                if (sortOrder.StartsWith("desc"))
                {
                    switch (sortField)
                    {
                        case "Id": stemp1Record = stemp1Record.OrderByDescending(a => a.m.Id); break;
                        case "Name": stemp1Record = stemp1Record.OrderByDescending(a => a.m.Name.ToLower()); break;
                        case "ModifiedDate": stemp1Record = stemp1Record.OrderByDescending(a => a.m.ModifiedDate); break;
                        case "Type": stemp1Record = stemp1Record.OrderByDescending(a => a.m.Type); break;
                        case "TemplateName": stemp1Record = stemp1Record.OrderByDescending(a => a.t.ToLower()); break;
                        case "SessionName": stemp1Record = stemp1Record.OrderByDescending(a => a.m.SessionName); break;
                        default: stemp1Record = stemp1Record.OrderByDescending(a => a.m.ModifiedDate); break;
                    }
                }
                else
                {
                    switch (sortField)
                    {
                        case "Id": stemp1Record = stemp1Record.OrderBy(a => a.m.Id); break;
                        case "Name": stemp1Record = stemp1Record.OrderBy(a => a.m.Name); break;
                        case "ModifiedDate": stemp1Record = stemp1Record.OrderBy(a => a.m.ModifiedDate); break;
                        case "Type": stemp1Record = stemp1Record.OrderBy(a => a.m.Type); break;
                        case "TemplateName": stemp1Record = stemp1Record.OrderBy(a => a.t); break;
                        case "SessionName": stemp1Record = stemp1Record.OrderBy(a => a.m.SessionName); break;
                        default: stemp1Record = stemp1Record.OrderBy(a => a.m.ModifiedDate); break;
                    }
                }

                // With hasFileOnly set, every matching row is loaded so that paging can run after
                // the comment filter below.
                if (offset != -1 && !hasFileOnly)
                {
                    stemp1Record = stemp1Record.Skip(offset);
                }

                if (limit != -1 && !hasFileOnly)
                {
                    stemp1Record = stemp1Record.Take(limit);
                }

                var outputDir = System.Configuration.ConfigurationManager.AppSettings["DataDir"];

                foreach (var m in stemp1Record)
                {
                    // Rows.Add() with no arguments creates a row whose columns start as DBNull, so
                    // null fields skipped below stay DBNull.
                    var row = ret.Rows.Add();
                    row["Id"] = m.m.Id;


                    if (m.m.Name != null)
                        row["Name"] = m.m.Name;

                    if (m.m.Description != null)
                        row["Description"] = m.m.Description;

                    if (m.m.Type != null)
                        row["Type"] = m.m.Type;

                    row["ModifiedDate"] = m.m.ModifiedDate;

                    row["TemplateId"] = m.m.TemplateId;
                    if (m.t != null)
                        row["TemplateName"] = m.t;

                    if (m.m.SessionName != null)
                        row["SessionName"] = m.m.SessionName;

                    // Marks the row unchanged so the returned table carries no pending edits.
                    row.AcceptChanges();



                }

            }


            // Comments are loaded per row after the context above is disposed, one call per
            // instance loaded.
            for (int i = 0; i < ret.Rows.Count; i++)
            {
                var row = ret.Rows[i];
                var id = row["Id"] as string;


                row["ArrayOfComments"] = GetTemplateInstanceCommentDataTable(id);
                row.AcceptChanges();


            }

            // Runs after comments are attached because the filter keeps only rows whose comment
            // table has at least one row; the count and paging are then applied to the kept rows.
            if( hasFileOnly == true)
            {
                // Walks backwards so RemoveAt never shifts a row that is still to be visited.
                for (int i = ret.Rows.Count - 1; i >= 0; i--)
                {
                    var dt = (DataTable)ret.Rows[i]["ArrayOfComments"];

                    if (dt.Rows.Count == 0)
                    {
                        ret.Rows.RemoveAt(i);
                    }

                }

                // The total now counts only instances that have comments, overwriting the count
                // taken in the query.
                allModelCount = ret.Rows.Count;
                // A negative offset counts as 0. For example, with 25 kept rows, offset 10 and
                // limit 5, indexes 0–9 and 15–24 are removed and rows 10–14 remain. A limit of -1
                // keeps everything from start onward.
                int start = Math.Max(offset, 0);
                for (int i = ret.Rows.Count - 1; i >= 0; i--)
                {
                    if (i < start || (limit != -1 && i - start >= limit))
                    {
                        ret.Rows.RemoveAt(i);
                    }
                }
            }
            return ret;

        }



        /// <summary>
        /// Joins ModelExperiences to ExperienceFiles, so only experiences linked to modelId are
        /// listed. An unknown modelId gives an empty table that still has its columns.
        /// </summary>
        public System.Data.DataTable GetExperienceFilesForModelDataTable(string modelId)
        {

            System.Data.DataTable ret = new System.Data.DataTable("Experience");
            ret.Columns.Add("Id", typeof(string));
            ret.Columns.Add("Name", typeof(string));
            ret.Columns.Add("Type", typeof(string));
            ret.Columns.Add("FileSize", typeof(string));
            ret.Columns.Add("ModifiedDate", typeof(System.DateTime));
            ret.Columns.Add("File", typeof(string));

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                var allRecords = from me in context.ModelExperiences
                                 where me.ModelId == modelId
                                 from e in context.ExperienceFiles
                                 where e.Id == me.ExperienceId
                                 select e;
                // Ordering by a boolean descending puts true first. FactoryLayout files come
                // first, then ProductionLayout, then DesignReview, then all other types, and the
                // newest come first within each group.
                var ordered = allRecords.OrderByDescending(a => a.Type == "FactoryLayout").ThenByDescending(a => a.Type == "ProductionLayout").ThenByDescending(a => a.Type == "DesignReview").ThenByDescending(a => a.ModifiedDate);
                foreach (var e in ordered)
                {
                    var row = ret.Rows.Add();
                    row["Id"] = e.Id;
                    row["Name"] = e.Name;
                    row["Type"] = e.Type;
                    row["FileSize"] = e.FileSize.ToString();
                    row["ModifiedDate"] = e.ModifiedDate;
                    // The File value is built from Name plus ".exp", not read from storage.
                    row["File"] = e.Name + ".exp";



                }


                return ret;
            }




        }


        /// <summary>
        /// Returns a table with only its columns when the user lacks access or the model directory
        /// does not exist. Rows come from two folders: DataDir/VRData/{modelId} and
        /// DataDir/OutputData/A{modelId}.
        /// </summary>
        public System.Data.DataTable GetModelFbxDataTable(string modelId, string userId)
        {
            System.Data.DataTable dt = new System.Data.DataTable("Outputs");
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Type", typeof(string));
            dt.Columns.Add("Size", typeof(string));


            using (ApplicationDbContext context = new ApplicationDbContext())
            {

                if (DoesUserHaveAccessToModel(context, userId, modelId))
                {


                    string outputDir = System.Configuration.ConfigurationManager.AppSettings["DataDir"];
                    string modelBaseDir = Path.Combine(Path.Combine(outputDir, "VRData"), modelId);
                    string fbxOutputDir = Path.Combine(outputDir, "OutputData");


                    if (Directory.Exists(modelBaseDir) == true)
                    {
                        string baseFileName = null;

                        // The name of the first .bin file that GetFiles returns, with its
                        // extension, becomes the Name of every row. Without a .bin file, each
                        // row's Name falls back to its own file name without extension.
                        var firstBin = Directory.GetFiles(modelBaseDir, "*.bin").FirstOrDefault();
                        if (firstBin != null)
                        {
                            baseFileName = Path.GetFileName(firstBin);
                        }

                        var existingFiles = Directory.GetFiles(modelBaseDir).ToArray();

                        foreach (string f in existingFiles)
                        {
                            var fname = Path.GetFileNameWithoutExtension(f);
                            var extension = Path.GetExtension(f).ToLower();

                            // The condition is negated: listed files are those NOT in this set,
                            // that is, anything other than .bellelin, .gco, .bin, .png, .xml, and .fbx
                            // files named VRED, VRED_AO, ALIAS or MAYA. The fbx names compare with
                            // case.
                            if ( !(String.Equals(extension, ".bellelin", StringComparison.OrdinalIgnoreCase)
                                || String.Equals(extension,".gco", StringComparison.OrdinalIgnoreCase)
                                || String.Equals(extension,".bin", StringComparison.OrdinalIgnoreCase)
                                || String.Equals(extension,".png", StringComparison.OrdinalIgnoreCase)
                                || String.Equals(extension,".xml", StringComparison.OrdinalIgnoreCase)
                                || (String.Equals(extension,".fbx", StringComparison.OrdinalIgnoreCase) && ( String.Equals(fname,"VRED", StringComparison.Ordinal) || String.Equals(fname,"VRED_AO", StringComparison.Ordinal) || String.Equals(fname,"ALIAS", StringComparison.Ordinal) || String.Equals(fname,"MAYA", StringComparison.Ordinal)))
                                ))
                            {

                                var file = new FileInfo(f);
                                if (file != null && file.Exists == true)
                                {
                                    var row = dt.Rows.Add();
                                    // Type holds the bare file name, so VRED.vpb and VRED.fbx
                                    // would both show as VRED.
                                    row["Name"] = baseFileName ?? Path.GetFileNameWithoutExtension(f); 
                                    row["Type"] = Path.GetFileNameWithoutExtension(f);
                                    // Size is a string column, so the byte length is stored as its
                                    // text form.
                                    row["Size"] = file.Length;

                                }
                            }

                        }

                        if (fbxOutputDir != null && Directory.Exists(fbxOutputDir) == true)
                        {
                            // Output files for a model live in a folder named with an "A" prefix
                            // before the model id.
                            string fileDir = Path.Combine(fbxOutputDir, "A" + modelId);

                            if (Directory.Exists(fileDir) == true)
                            {


                                // Lists .fbx files except VRED and VRED_AO, plus .vpb files only
                                // when named VRED or VRED_AO. For example, MAYA.fbx and VRED.vpb
                                // are listed while VRED.fbx is not. Extensions here compare with
                                // case, unlike the first folder's check.
                                foreach (string f in Directory.GetFiles(fileDir).Where(a => (Path.GetExtension(a) == ".fbx" && Path.GetFileNameWithoutExtension(a) != "VRED" && Path.GetFileNameWithoutExtension(a) != "VRED_AO") || (Path.GetExtension(a) == ".vpb" && (Path.GetFileNameWithoutExtension(a) == "VRED" || Path.GetFileNameWithoutExtension(a) == "VRED_AO"))).ToArray())
                                {

                                    var file = new FileInfo(f);
                                    if (file != null && file.Exists == true)
                                    {
                                        var row = dt.Rows.Add();
                                        row["Name"] = baseFileName ?? Path.GetFileNameWithoutExtension(f); ;
                                        row["Type"] = Path.GetFileNameWithoutExtension(f);
                                        row["Size"] = file.Length;

                                    }



                                }

                            }

                        }

                    }


                }

            }


            // Rows from the model folder come before rows from the output folder, each in GetFiles
            // order.
            return dt;
        }
    }
}
