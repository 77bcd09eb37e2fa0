/*
 * Keeps name–value renderer recommendations in step between indexed form fields, the database and
 * DataTables built for display. Form fields are parsed into key–value pairs. The update methods
 * write those pairs to the RendererRecommendations table through a link table for each owner kind
 * (model, experience, external scene, multi-user session, guide), skipping any pair that equals a
 * stored default. When removeExisting is set, each update then deletes the owner's recommendations
 * that the call did not match. The DataTable methods read an owner's recommendations ordered by
 * name and can fill in defaults for names the owner lacks, while QR code target properties get the
 * same upsert on their own table.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.EFModels.QrCodes;

namespace DraroTra.Logic
{
    /// <summary>
    /// Holds no state; every method works only through the ApplicationDbContext passed in. The
    /// update methods call SaveChanges on it themselves, so any other changes a caller has pending
    /// on the same context are saved along with theirs.
    /// </summary>
    public static class RendererRecommendationHelper
    {
        /// <summary>
        /// Turns the indexed fields RendererRecommendation_Name_{i} and
        /// RendererRecommendation_Value_{i} into pairs in index order. For example, Name_0=Quality,
        /// Value_0=High, Name_2=Shadows and Value_2=Off give [(Quality, High), (Shadows, Off)].
        /// Repeated names are not merged, so each becomes its own pair.
        /// </summary>
        public static List<KeyValuePair<string, string>> ParseRendererRecommendationsFromFormDataNvc(NameValueCollection nvc)
        {
            List<KeyValuePair<string, string>> returnData = new List<KeyValuePair<string, string>>();
            // Indices are taken from the name fields present in the form and probed in ascending
            // order, so gaps and indices above the field count are allowed.
            foreach (int i in WebApiHelper.GetIndicesFromNvc(nvc, "RendererRecommendation_Name_"))
            { 
                string propNameKey = string.Format("RendererRecommendation_Name_{0}", i);
                string propValueKey = string.Format("RendererRecommendation_Value_{0}", i);
                // Only the first value of each field is used when a key carries several values.
                string propName = WebApiHelper.GetValuesFromNvc(nvc, propNameKey).FirstOrDefault();
                string propValue = WebApiHelper.GetValuesFromNvc(nvc, propValueKey).FirstOrDefault();

                // A pair whose name is null, empty or whitespace is dropped even when its value is
                // set; the value itself is not checked.
                if (!string.IsNullOrWhiteSpace(propName))
                {
                    KeyValuePair<string, string> kvp = new KeyValuePair<string, string>(propName, propValue);
                    returnData.Add(kvp);
                }
            }
            return returnData;
        }

        /// <summary>
        /// Deletes one recommendation of the model with the given name, removing both the link row
        /// and the recommendation row, and saves. The result is true whether or not a row matched.
        /// </summary>
        public static bool RemoveModelRendererRecomendation(ApplicationDbContext context, string modelId, string propName)
        {
            bool returnValue = true;
            // Joins the model's link rows to recommendations by id and filters on the name. Only
            // the first match is removed, so if the model holds two rows with that name, one of
            // them stays.
            var query = from mr in context.ModelRendererRecommendations
                        where mr.ModelId == modelId
                        from r in context.RendererRecommendations where mr.RendererRecommendationId == r.Id && r.Name == propName
                        select new { mr, r };
            var model_renderer = query.FirstOrDefault();
            if (model_renderer != null)
            {
                // The link and its recommendation are removed in the same SaveChanges; the update
                // methods create a fresh recommendation for each link they add.
                context.ModelRendererRecommendations.Remove(model_renderer.mr);
                context.RendererRecommendations.Remove(model_renderer.r);
                context.SaveChanges();
            }
            return returnValue;
        }

        /// <summary>
        /// Upserts the model's recommendations from kvps and reports how many were added, edited
        /// and deleted. Example: the model holds A=0 and C=5, kvps is [(A,1),(B,2)], no default
        /// matches and removeExisting is true. A is updated (edited 1), B is created (added 1) and
        /// C is removed (deleted 1). A null kvps with removeExisting true deletes every
        /// recommendation of the model.
        /// </summary>
        public static void UpdateModelRendererRecommendations(ApplicationDbContext context, string modelId, List<KeyValuePair<string, string>> kvps, bool removeExisting, out int added, out int edited, out int deleted)
        {
            added = 0;
            edited = 0;
            deleted = 0;

            // Ids of the recommendations this call created or updated; the removal pass keeps only
            // these.
            List<string> foundRecommenderIds = new List<string>();
            if (kvps != null)
            {
                foreach (KeyValuePair<string, string> kvp in kvps)
                {
                    // A pair equal in both name and value to a stored default is not stored for
                    // the model. With removeExisting set, a model row of that name is then missing
                    // from the kept ids and is deleted, so the model falls back to the default.
                    // Without removeExisting, the older model value stays.
                    if (context.DefaultRendererRecommendations.Where(r => r.Name == kvp.Key && r.Value == kvp.Value).Any())
                    {
                        continue;
                    }

                    // Looks up the model's existing recommendation by name alone, so a match gets
                    // its value overwritten.
                    var query = from mr in context.ModelRendererRecommendations
                                where mr.ModelId == modelId
                                from r in context.RendererRecommendations where r.Id == mr.RendererRecommendationId && r.Name == kvp.Key
                                select r;
                    var renderer = query.FirstOrDefault();
                    if (renderer != null)
                    {
                        renderer.Value = kvp.Value;
                        // Counted as edited even when the new value equals the old one.
                        edited += 1;
                    }
                    else
                    {
                        // The id is a new GUID string set here on the client, so the link row
                        // below can refer to it before anything is saved.
                        renderer = new RendererRecommendation
                        {
                            Id = Guid.NewGuid().ToString(),
                            Name = kvp.Key,
                            Value = kvp.Value,
                        };
                        context.RendererRecommendations.Add(renderer);

                        ModelRendererRecommendation modelRequiresRecommendation = new ModelRendererRecommendation
                        {
                            ModelId = modelId,
                            RendererRecommendationId = renderer.Id,
                        };
                        context.ModelRendererRecommendations.Add(modelRequiresRecommendation);
                        added += 1;
                    }
                    // Saving after each pair makes a row added for an earlier pair visible to the
                    // next database lookup. A repeated key in kvps therefore edits the row just
                    // created instead of adding a second one, and the last value wins.
                    context.SaveChanges();
                    foundRecommenderIds.Add(renderer.Id);
                }
            }

            // Runs only after all pairs are saved, so the kept ids are complete. Rows not among
            // them are removed together with their links, and the single SaveChanges below commits
            // all the deletions at once.
            if (removeExisting)
            {
                var query = from mr in context.ModelRendererRecommendations
                            where mr.ModelId == modelId
                            from r in context.RendererRecommendations where mr.RendererRecommendationId == r.Id
                            select new { mr, r };
                foreach (var model_renderer in query)
                {
                    if (!foundRecommenderIds.Contains(model_renderer.r.Id))
                    {
                        context.ModelRendererRecommendations.Remove(model_renderer.mr);
                        context.RendererRecommendations.Remove(model_renderer.r);
                        deleted += 1;
                    }
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Same rules as the model update, applied to an experience's link table, without counts.
        /// </summary>
        public static void UpdateExperienceRendererRecommendations(ApplicationDbContext context, string experienceId, List<KeyValuePair<string, string>> kvps, bool removeExisting)
        {
            List<string> foundRecommenderIds = new List<string>();
            if (kvps != null)
            {
                foreach (KeyValuePair<string, string> kvp in kvps)
                {
                    // As in the model update, a pair matching a default is skipped. With
                    // removeExisting set, an earlier experience row of that name is therefore
                    // deleted.
                    if (context.DefaultRendererRecommendations.Where(r => r.Name == kvp.Key && r.Value == kvp.Value).Any())
                    {
                        continue;
                    }

                    var query = from mr in context.ExperienceRendererRecommendations
                                where mr.ExperienceId == experienceId
                                from r in context.RendererRecommendations where r.Id == mr.RendererRecommendationId && r.Name == kvp.Key
                                select r;
                    var renderer = query.FirstOrDefault();
                    if (renderer != null)
                    {
                        renderer.Value = kvp.Value;
                    }
                    else
                    {
                        renderer = new RendererRecommendation
                        {
                            Id = Guid.NewGuid().ToString(),
                            Name = kvp.Key,
                            Value = kvp.Value,
                        };
                        context.RendererRecommendations.Add(renderer);

                        ExperienceRendererRecommendation experienceRequiresRecommendation = new ExperienceRendererRecommendation
                        {
                            ExperienceId = experienceId,
                            RendererRecommendationId = renderer.Id,
                        };
                        context.ExperienceRendererRecommendations.Add(experienceRequiresRecommendation);
                    }
                    context.SaveChanges();
                    foundRecommenderIds.Add(renderer.Id);
                }
            }

            if (removeExisting)
            {
                var query = from mr in context.ExperienceRendererRecommendations
                            where mr.ExperienceId == experienceId
                            from r in context.RendererRecommendations where mr.RendererRecommendationId == r.Id
                            select new { mr, r };
                foreach (var model_renderer in query)
                {
                    if (!foundRecommenderIds.Contains(model_renderer.r.Id))
                    {
                        context.ExperienceRendererRecommendations.Remove(model_renderer.mr);
                        context.RendererRecommendations.Remove(model_renderer.r);
                    }
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Same rules as the experience update, for an external scene; its link rows go into
        /// ExternalSceneRendererRecommendations.
        /// </summary>
        public static void UpdateExternalSceneRendererRecommendations(ApplicationDbContext context, string sceneId, List<KeyValuePair<string, string>> kvps, bool removeExisting)
        {
            List<string> foundRecommenderIds = new List<string>();
            if (kvps != null)
            {
                foreach (KeyValuePair<string, string> kvp in kvps)
                {
                    if (context.DefaultRendererRecommendations.Where(r => r.Name == kvp.Key && r.Value == kvp.Value).Any())
                    {
                        continue;
                    }

                    var query = from mr in context.ExternalSceneRendererRecommendations
                                where mr.ExternalSceneId == sceneId
                                from r in context.RendererRecommendations where r.Id == mr.RendererRecommendationId && r.Name == kvp.Key
                                select r;
                    var renderer = query.FirstOrDefault();
                    if (renderer != null)
                    {
                        renderer.Value = kvp.Value;
                    }
                    else
                    {
                        renderer = new RendererRecommendation
                        {
                            Id = Guid.NewGuid().ToString(),
                            Name = kvp.Key,
                            Value = kvp.Value,
                        };
                        context.RendererRecommendations.Add(renderer);

                        ExternalSceneRendererRecommendation experienceRequiresRecommendation = new ExternalSceneRendererRecommendation
                        {
                            ExternalSceneId = sceneId,
                            RendererRecommendationId = renderer.Id,
                        };
                        context.ExternalSceneRendererRecommendations.Add(experienceRequiresRecommendation);
                    }
                    context.SaveChanges();
                    foundRecommenderIds.Add(renderer.Id);
                }
            }

            if (removeExisting)
            {
                var query = from mr in context.ExternalSceneRendererRecommendations
                            where mr.ExternalSceneId == sceneId
                            from r in context.RendererRecommendations where mr.RendererRecommendationId == r.Id
                            select new { mr, r };
                foreach (var model_renderer in query)
                {
                    if (!foundRecommenderIds.Contains(model_renderer.r.Id))
                    {
                        context.ExternalSceneRendererRecommendations.Remove(model_renderer.mr);
                        context.RendererRecommendations.Remove(model_renderer.r);
                    }
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Same upsert rules for one multi-user session instance; the link rows also carry the
        /// session's name.
        /// </summary>
        public static void UpdateMultiUserSessionRendererRecommendations(ApplicationDbContext context, string sessionInstanceId, List<KeyValuePair<string, string>> kvps, bool removeExisting)
        {
            List<string> foundRecommenderIds = new List<string>();
            if (kvps != null)
            {
                foreach (KeyValuePair<string, string> kvp in kvps)
                {
                    if (context.DefaultRendererRecommendations.Where(r => r.Name == kvp.Key && r.Value == kvp.Value).Any())
                    {
                        continue;
                    }

                    // The null check makes this lookup match nothing when no instance id is given,
                    // so every non-default pair is then added as a new row.
                    var query = from musr in context.MultiUserSessionRendererRecommendations
                                where sessionInstanceId != null && musr.SessionInstanceId == sessionInstanceId
                                from r in context.RendererRecommendations where r.Id == musr.RendererRecommendationId && r.Name == kvp.Key
                                select r;
                    var renderer = query.FirstOrDefault();
                    if (renderer != null)
                    {
                        renderer.Value = kvp.Value;
                    }
                    else
                    {
                        renderer = new RendererRecommendation
                        {
                            Id = Guid.NewGuid().ToString(),
                            Name = kvp.Key,
                            Value = kvp.Value,
                        };
                        context.RendererRecommendations.Add(renderer);

                        // The session name is read from the instance row. If no instance has that
                        // id, sessionName is null and the link is stored without a name.
                        string sessionName = (from msi in context.MultiUserSessionInstances
                                              where sessionInstanceId != null && msi.Id == sessionInstanceId
                                              select msi.SessionName).FirstOrDefault();

                        // The link stores both the session name and the instance id.
                        // GetMultiUserSessionRendererRecommendationsDataTable filters on the
                        // instance id when one is given and on the name otherwise.
                        MultiUserSessionRendererRecommendation sessionRequiresRecommendation = new MultiUserSessionRendererRecommendation
                        {
                            SessionName = sessionName,
                            SessionInstanceId = sessionInstanceId,
                            RendererRecommendationId = renderer.Id
                        };
                        context.MultiUserSessionRendererRecommendations.Add(sessionRequiresRecommendation);
                    }
                    context.SaveChanges();
                    foundRecommenderIds.Add(renderer.Id);
                }
            }

            if (removeExisting)
            {
                // With a null instance id this selects no rows, so the removal pass deletes
                // nothing.
                var query = from musr in context.MultiUserSessionRendererRecommendations
                            where sessionInstanceId != null && musr.SessionInstanceId == sessionInstanceId
                            from r in context.RendererRecommendations where musr.RendererRecommendationId == r.Id
                            select new { musr, r };
                foreach (var model_session_renderer in query)
                {
                    if (!foundRecommenderIds.Contains(model_session_renderer.r.Id))
                    {
                        context.MultiUserSessionRendererRecommendations.Remove(model_session_renderer.musr);
                        context.RendererRecommendations.Remove(model_session_renderer.r);
                    }
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Returns every value the model holds under the name, so more than one if the name
        /// repeats; the query sets no order. Defaults are read only when the model has none and
        /// includeDefaults is true. The result is an empty array when nothing is found, never null.
        /// </summary>
        public static string[] GetModelRendererRecommendationValues(ApplicationDbContext context, string modelId, string name, bool includeDefaults = false)
        {
            string[] returnValue = new string[0];

            var query = from mr in context.ModelRendererRecommendations
                        where mr.ModelId == modelId
                        from r in context.RendererRecommendations where mr.RendererRecommendationId == r.Id && r.Name == name
                        select r;
            returnValue = query.Select(r => r.Value).ToArray();
            
            // Example: if the model has no Quality row, includeDefaults is true and a default
            // Quality=High exists, the result is ["High"]. If the model has Quality=Low, the
            // result is ["Low"] and defaults are not read.
            if (returnValue.Length == 0 && includeDefaults)
            {
                var query2 = from r in context.DefaultRendererRecommendations
                             where r.Name == name
                             select r;
                returnValue = query2.Select(r => r.Value).ToArray();
            }
            return returnValue;
        }

        /// <summary>
        /// Builds an Id/Name/Value table of the model's recommendations ordered by name. With
        /// includeDefaults, each default whose name the model lacks is added with the default's own
        /// id, and the result is re-sorted by name. Example: model Quality=Low with defaults
        /// Quality=High and Shadows=On gives Quality=Low (model id) and Shadows=On (default id).
        /// </summary>
        public static DataTable GetModelRendererRecommendationsDataTable(ApplicationDbContext context, string modelId, bool includeDefaults)
        {

            DataTable rr = new DataTable("RendererRecommendation");
            rr.Columns.Add("Id", typeof(System.String));
            rr.Columns.Add("Name", typeof(System.String));
            rr.Columns.Add("Value", typeof(System.String));

            List<string> names = new List<string>();

            var query = from mr in context.ModelRendererRecommendations
                        where mr.ModelId == modelId
                        from r in context.RendererRecommendations where mr.RendererRecommendationId == r.Id
                        select new { mr, r };
            foreach (var model_renderer in query.OrderBy(mr => mr.r.Name))
            {
                // Rows.Add() appends an empty row that is then filled field by field;
                // AcceptChanges marks it as unchanged.
                DataRow dr = rr.Rows.Add();
                dr["Id"] = model_renderer.r.Id;
                dr["Name"] = model_renderer.r.Name;
                dr["Value"] = model_renderer.r.Value;
                dr.AcceptChanges();
                names.Add(model_renderer.r.Name);
            }
            if (includeDefaults)
            {
                DataTable dt2 = RendererRecommendationHelper.GetDefaultRendererRecommendationsDataTable(context);
                foreach (DataRow dr2 in dt2.Rows)
                {
                    // The name match is exact and case-sensitive. It also checks defaults copied
                    // earlier, so when two defaults share a name, only the first in name order is
                    // added.
                    if (!rr.Rows.Cast<DataRow>().Any(a => a["Name"].ToString() == dr2["Name"].ToString()))
                    {
                        // ItemArray copies Id, Name and Value by position, so both tables must
                        // keep the same column order.
                        rr.Rows.Add(dr2.ItemArray);
                    }
                }
                // Sorting through the view and calling ToTable returns a new table with model rows
                // and added defaults interleaved by name. Without includeDefaults, the table is
                // returned as filled, already ordered by the query.
                DataView defaultView = rr.DefaultView;
                defaultView.Sort = "Name asc";
                rr = defaultView.ToTable();
            }

            return rr;
        }

        /// <summary>
        /// Same as the model listing, for an experience's recommendations.
        /// </summary>
        public static DataTable GetExperienceRendererRecommendationsDataTable(ApplicationDbContext context, string experienceId, bool includeDefaults)
        {
            DataTable rr = new DataTable("RendererRecommendation");
            rr.Columns.Add("Id", typeof(System.String));
            rr.Columns.Add("Name", typeof(System.String));
            rr.Columns.Add("Value", typeof(System.String));

            List<string> names = new List<string>();
            var query = from mr in context.ExperienceRendererRecommendations
                        where mr.ExperienceId == experienceId
                        from r in context.RendererRecommendations where mr.RendererRecommendationId == r.Id
                        select new { mr, r };
            foreach (var model_renderer in query.OrderBy(mr => mr.r.Name))
            {
                DataRow dr = rr.Rows.Add();
                dr["Id"] = model_renderer.r.Id;
                dr["Name"] = model_renderer.r.Name;
                dr["Value"] = model_renderer.r.Value;
                dr.AcceptChanges();
                names.Add(model_renderer.r.Name);
            }
            if (includeDefaults)
            {
                DataTable dt2 = RendererRecommendationHelper.GetDefaultRendererRecommendationsDataTable(context);
                foreach (DataRow dr2 in dt2.Rows)
                {
                    if (!rr.Rows.Cast<DataRow>().Any(a => a["Name"].ToString() == dr2["Name"].ToString()))
                    {
                        rr.Rows.Add(dr2.ItemArray);
                    }
                }
                DataView defaultView = rr.DefaultView;
                defaultView.Sort = "Name asc";
                rr = defaultView.ToTable();
            }

            return rr;
        }

        /// <summary>
        /// Same merge rules as the model listing, for a multi-user session: the recommendations of
        /// the session run when an instance id is given, else those kept under the session name.
        /// </summary>
        public static DataTable GetMultiUserSessionRendererRecommendationsDataTable(ApplicationDbContext context, string sessionName, string sessionInstanceId, bool includeDefaults)
        {
            DataTable rr = new DataTable("RendererRecommendation");
            rr.Columns.Add("Id", typeof(System.String));
            rr.Columns.Add("Name", typeof(System.String));
            rr.Columns.Add("Value", typeof(System.String));

            // The filter depends on sessionInstanceId: when it is set, only that instance's rows
            // match; when it is null, rows whose SessionName equals sessionName match.
            var query = from sr in context.MultiUserSessionRendererRecommendations
                        where (sessionInstanceId != null && sr.SessionInstanceId == sessionInstanceId) || (sessionInstanceId == null && sr.SessionName == sessionName)
                        from r in context.RendererRecommendations where sr.RendererRecommendationId == r.Id
                        select r;
            foreach (var r in query.OrderBy(r => r.Name))
            {
                // Values are added in the column order Id, Name, Value. Unlike the other listings,
                // these rows are not accepted afterwards.
                rr.Rows.Add(r.Id, r.Name, r.Value);
            }
            if (includeDefaults)
            {
                foreach (DataRow dr2 in RendererRecommendationHelper.GetDefaultRendererRecommendationsDataTable(context).Rows)
                {
                    if (!rr.Rows.Cast<DataRow>().Any(a => a["Name"].ToString() == dr2["Name"].ToString()))
                    {
                        rr.Rows.Add(dr2.ItemArray);
                    }
                }
                DataView defaultView = rr.DefaultView;
                defaultView.Sort = "Name asc";
                rr = defaultView.ToTable();
            }
            return rr;
        }

        /// <summary>
        /// Same as the model listing, for an external scene; defaults are merged only when
        /// includeDefaults is passed as true.
        /// </summary>
        public static DataTable GetExternalSceneRendererRecommendationsDataTable(ApplicationDbContext context, string sceneId, bool includeDefaults = false)
        {
            DataTable rr = new DataTable("RendererRecommendation");
            rr.Columns.Add("Id", typeof(System.String));
            rr.Columns.Add("Name", typeof(System.String));
            rr.Columns.Add("Value", typeof(System.String));

            List<string> names = new List<string>();
            var query = from mr in context.ExternalSceneRendererRecommendations
                        where mr.ExternalSceneId == sceneId
                        from r in context.RendererRecommendations where mr.RendererRecommendationId == r.Id
                        select new { mr, r };
            foreach (var model_renderer in query.OrderBy(mr => mr.r.Name))
            {
                DataRow dr = rr.Rows.Add();
                dr["Id"] = model_renderer.r.Id;
                dr["Name"] = model_renderer.r.Name;
                dr["Value"] = model_renderer.r.Value;
                dr.AcceptChanges();
                names.Add(model_renderer.r.Name);
            }
            if (includeDefaults)
            {
                DataTable dt2 = RendererRecommendationHelper.GetDefaultRendererRecommendationsDataTable(context);
                foreach (DataRow dr2 in dt2.Rows)
                {
                    if (!rr.Rows.Cast<DataRow>().Any(a => a["Name"].ToString() == dr2["Name"].ToString()))
                    {
                        rr.Rows.Add(dr2.ItemArray);
                    }
                }
                DataView defaultView = rr.DefaultView;
                defaultView.Sort = "Name asc";
                rr = defaultView.ToTable();
            }

            return rr;
        }

        /// <summary>
        /// Same rules as the other updates. Here each deletion is saved as soon as it is made.
        /// </summary>
        public static void UpdateGuideRendererRecommendations(ApplicationDbContext context, string guideId, List<KeyValuePair<string, string>> kvps, bool removeExisting)
        {
            List<string> foundRecommenderIds = new List<string>();
            if (kvps != null)
            {
                foreach (KeyValuePair<string, string> kvp in kvps)
                {
                    if (context.DefaultRendererRecommendations.Where(r => r.Name == kvp.Key && r.Value == kvp.Value).Any())
                    {
                        continue;
                    }

                    var query = from mr in context.GuideRendererRecommendations
                                where mr.GuideId == guideId
                                from r in context.RendererRecommendations where r.Id == mr.RendererRecommendationId && r.Name == kvp.Key
                                select r;
                    var renderer = query.FirstOrDefault();
                    if (renderer != null)
                    {
                        renderer.Value = kvp.Value;
                    }
                    else
                    {
                        renderer = new RendererRecommendation
                        {
                            Id = Guid.NewGuid().ToString(),
                            Name = kvp.Key,
                            Value = kvp.Value,
                        };
                        context.RendererRecommendations.Add(renderer);

                        GuideRendererRecommendation experienceRequiresRecommendation = new GuideRendererRecommendation
                        {
                            GuideId = guideId,
                            RendererRecommendationId = renderer.Id,
                        };
                        context.GuideRendererRecommendations.Add(experienceRequiresRecommendation);
                    }
                    context.SaveChanges();
                    foundRecommenderIds.Add(renderer.Id);
                }
            }

            if (removeExisting)
            {
                var query = from mr in context.GuideRendererRecommendations
                            where mr.GuideId == guideId
                            from r in context.RendererRecommendations where mr.RendererRecommendationId == r.Id
                            select new { mr, r };
                // ToList reads all rows before the loop, so the SaveChanges inside it runs while
                // no query is still being read.
                foreach (var model_renderer in query.ToList())
                {
                    if (!foundRecommenderIds.Contains(model_renderer.r.Id))
                    {
                        context.GuideRendererRecommendations.Remove(model_renderer.mr);
                        context.RendererRecommendations.Remove(model_renderer.r);
                        // Each removal is committed on its own, so if a later SaveChanges fails,
                        // the deletions before it stay.
                        context.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Same as the model listing, for a guide's recommendations.
        /// </summary>
        public static DataTable GetGuideRendererRecommendationsDataTable(ApplicationDbContext context, string guideId, bool includeDefaults)
        {
            DataTable rr = new DataTable("RendererRecommendation");
            rr.Columns.Add("Id", typeof(System.String));
            rr.Columns.Add("Name", typeof(System.String));
            rr.Columns.Add("Value", typeof(System.String));

            List<string> names = new List<string>();

            var query = from mr in context.GuideRendererRecommendations
                        where mr.GuideId == guideId
                        from r in context.RendererRecommendations where mr.RendererRecommendationId == r.Id
                        select new { mr, r };
            foreach (var model_renderer in query.OrderBy(mr => mr.r.Name))
            {
                DataRow dr = rr.Rows.Add();
                dr["Id"] = model_renderer.r.Id;
                dr["Name"] = model_renderer.r.Name;
                dr["Value"] = model_renderer.r.Value;
                dr.AcceptChanges();
                names.Add(model_renderer.r.Name);
            }
            if (includeDefaults)
            {
                DataTable dt2 = RendererRecommendationHelper.GetDefaultRendererRecommendationsDataTable(context);
                foreach (DataRow dr2 in dt2.Rows)
                {
                    if (!rr.Rows.Cast<DataRow>().Any(a => a["Name"].ToString() == dr2["Name"].ToString()))
                    {
                        rr.Rows.Add(dr2.ItemArray);
                    }
                }
                DataView defaultView = rr.DefaultView;
                defaultView.Sort = "Name asc";
                rr = defaultView.ToTable();
            }

            return rr;
        }

        /// <summary>
        /// Lists every default as Id/Name/Value rows ordered by name. The owner listings merge from
        /// this table, matching on name.
        /// </summary>
        public static DataTable GetDefaultRendererRecommendationsDataTable(ApplicationDbContext context)
        {
            DataTable rr = new DataTable("RendererRecommendations");
            rr.Columns.Add("Id", typeof(System.String));
            rr.Columns.Add("Name", typeof(System.String));
            rr.Columns.Add("Value", typeof(System.String));

            var query = from r in context.DefaultRendererRecommendations
                        orderby r.Name
                        select r;
            foreach (var default_recommender in query)
            {
                DataRow dr = rr.Rows.Add();
                dr["Id"] = default_recommender.Id;
                dr["Name"] = default_recommender.Name;
                dr["Value"] = default_recommender.Value;
                dr.AcceptChanges();
            }

            return rr;
        }

        /// <summary>
        /// Upserts name–value properties stored directly on a QR code image target, with no link
        /// table and no check against defaults. The ids of updated or created properties are kept,
        /// and with removeExisting every other property of the target is removed. Example: a target
        /// with Size=2 and Color=red, given kvps [(Size,3)] and removeExisting true, ends up with
        /// Size=3 only.
        /// </summary>
        public static void UpdateQrCodeProperties(ApplicationDbContext context, string qrcodeImageTargetId, List<KeyValuePair<string, string>> kvps, bool removeExisting = false)
        {
            List<string> foundRecommenderIds = new List<string>();
            if (kvps != null)
            {
                foreach (KeyValuePair<string, string> kvp in kvps)
                {
                    var query = from mr in context.QrCodeImageTargetProperties
                                where mr.QrCodeImageTargetId == qrcodeImageTargetId && mr.Name == kvp.Key
                                select mr;
                    var prop = query.FirstOrDefault();
                    if (prop != null)
                    {
                        prop.Value = kvp.Value;
                    }
                    else
                    {
                        prop = new QrCodeImageTargetProperty()
                        {
                            Id = Guid.NewGuid().ToString(),
                            QrCodeImageTargetId = qrcodeImageTargetId,
                            Name = kvp.Key,
                            Value = kvp.Value,
                        };
                        context.QrCodeImageTargetProperties.Add(prop);
                    }
                    // Saving per pair means a repeated name in kvps updates the property just
                    // added instead of creating another.
                    context.SaveChanges();
                    foundRecommenderIds.Add(prop.Id);
                }
            }

            if (removeExisting)
            {
                var query = from mr in context.QrCodeImageTargetProperties
                            where mr.QrCodeImageTargetId == qrcodeImageTargetId
                            select mr;
                // SaveChanges runs only when at least one property was removed.
                bool changed = false;
                foreach (var qr_prop in query)
                {
                    if (!foundRecommenderIds.Contains(qr_prop.Id))
                    {
                        context.QrCodeImageTargetProperties.Remove(qr_prop);
                        changed = true;
                    }
                }
                if (changed)
                {
                    context.SaveChanges();
                }
            }
        }
    }
}
