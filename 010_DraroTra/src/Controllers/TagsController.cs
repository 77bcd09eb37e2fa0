/*
 * Serves a Web API for organizational tags: keys, the values filed under each key, and the model
 * tags that attach those values to models. It also offers bulk delete, export and import. Every
 * action first requires the EnableTags app setting to parse as true, otherwise it answers 501.
 * Each action except export then checks the caller's roles through WebApiHelper and returns that
 * helper's response whenever it is non-null. Most write actions read their fields from a
 * url-encoded, multipart or JSON body into a NameValueCollection, work inside one
 * ApplicationDbContext per request and record outcomes with UsageLogHelper. Deletes proceed from
 * model tags to values to keys, and query flags decide whether those dependents may be removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;
using System.Data.Entity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.OrganizationalTag;
using System.Net.Http.Formatting;
using System.Web;
using System.Text.RegularExpressions;
using DraroTra.Logic;
using System.IO;
using Microsoft.AspNet.Identity;
using System.Xml;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace DraroTra.Controllers
{
    /// <summary>
    /// All routes below are relative to the Tags prefix, so the key list is reached at GET
    /// Tags/Keys and a single value at Tags/Values/{tagValueId}.
    /// </summary>
    [RoutePrefix("Tags")]
    public class TagsController : ApiController
    {

    #region Tags

    /// <summary>
    /// Lists every tag key, optionally with each key's values nested inside it. The response is
    /// JSON when the Accept header names application/json and XML otherwise. ExportData calls this
    /// method directly with a rewritten request, so the query and Accept handling here also decide
    /// the export's content.
    /// </summary>
    [HttpGet]
    [Route("Keys")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage ReturnComponentTagKeyList(HttpRequestMessage request)
    {
        HttpResponseMessage response = null;

        // Boolean.TryParse leaves the flag false when the setting is missing or not a boolean. The
        // feature is therefore off unless it is configured as true (matched case-insensitively, so
        // "True" works), and callers otherwise get 501 Not Implemented.
        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        // Holding any one of the listed roles is enough. A non-null result is the rejection
        // response and is returned unchanged. TagUser may read keys here but is absent from the
        // role list of every write action.
        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin", "TagUser" });
        if (response != null) { return response; }

        string acceptHeader = "application/xml";
        if (request.Headers.Accept != null)
        {
            if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) { acceptHeader = "application/json"; }
        }

        var queryNameValuePairs = request.GetQueryNameValuePairs().ToArray();
        bool includeValues = false;
        // The IncludeValues query key is matched case-insensitively and only its first occurrence
        // is used. A missing or non-boolean value parses to false, while ?includevalues=TRUE turns
        // nesting on.
        bool.TryParse(queryNameValuePairs.Where(a => string.Compare(a.Key, "IncludeValues", true) == 0).Select(a => a.Value).FirstOrDefault(), out includeValues);

        DataTable table = new DataTable("ArrayOfTagKey");
        table.Columns.Add("Id", typeof(string));
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Description", typeof(string));

        DataTable childTable = null;
        if (includeValues)
        {
            // A column of type DataTable lets each key row carry its own nested table of values.
            // It is added only when values are requested, so the plain listing keeps three
            // columns.
            table.Columns.Add("TagValues", typeof(DataTable));

            // childTable is only a schema template; rows are never added to it directly.
            childTable = new DataTable("TagValue");
            childTable.Columns.Add("Id", typeof(string));
            childTable.Columns.Add("Name", typeof(string));
            childTable.Columns.Add("Description", typeof(string));
        }

        using (ApplicationDbContext context = new ApplicationDbContext())
        {
            // Every key is copied into a row first, and the nested loop below walks the DataTable
            // rather than the entity query. This way each value query runs after the key query has
            // been read to the end.
            foreach (TagKey entity in context.TagKeys)
            {
                DataRow row = table.Rows.Add();
                row["Id"] = entity.Id;
                row["Name"] = entity.Name;
                row["Description"] = entity.Description;
            }

            if (includeValues)
            {
                foreach (DataRow row in table.Rows)
                {
                    string id = row["Id"] as string;

                    // Clone copies the column definitions but no rows, giving each key a separate
                    // empty table. Example: keys A and B with values a1, a2 and b1 produce one
                    // child table with two rows and another with one.
                    DataTable dataTable = childTable.Clone();

                    // This runs one database query per key, filtered on the Id copied into the
                    // row.
                    foreach (TagValue value in context.TagValues.Where(a => a.TagKeyId == id))
                    {
                        DataRow dRow = dataTable.Rows.Add();

                        dRow["Id"] = value.Id;
                        dRow["Name"] = value.Name;
                        dRow["Description"] = value.Description;
                    }

                    row["TagValues"] = dataTable;
                }
            }


        }

        if (acceptHeader.Contains("application/json"))
        {
            response = WebApiHelper.DataTableToJsonResponse(table, false, 0, true);
            return response;
        }

        if (acceptHeader.Contains("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"))
        {
            response = WebApiHelper.DataTableToMsExcelResponse(table);
            return response;
        }

        if (acceptHeader.Contains("text/csv"))
        {
            response = WebApiHelper.DataTableToCsvResponse(table);
            return response;
        }

        // An Accept value not taken by an earlier branch, including the XML default, ends here.
        response = WebApiHelper.DataTableToXmlResponse(table, "TagKey", false, false, 0);
        return response;
    }






    /// <summary>
    /// Creates a tag key from the Name and optional Description in the request body. Rejections for
    /// a missing name, bad characters or a duplicate name return 400 with a plain-text reason and
    /// are logged as CreateKeyFailed. Success returns 200 naming the new key but not its generated
    /// Id.
    /// </summary>
    [HttpPost]
    [Route("Keys")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage AddNewTagKey(HttpRequestMessage request)
    {
        HttpResponseMessage response = null;

        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin" });
        if (response != null) { return response; }

        // ContentType may be absent, in which case the media type collapses to an empty string
        // that matches none of the parse branches below.
        var contentType = request.Content.Headers.ContentType;
        var contentTypeString = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";

        var queryNameValuePairs = request.GetQueryNameValuePairs().ToArray();

        NameValueCollection nvcFormData = null;
        // Body parsing is tried in order: url-encoded form, then multipart, then JSON only when
        // the media type is exactly application/json. Any other body leaves nvcFormData null.
        if (request.Content.IsFormData())
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
        }
        else if (request.Content.IsMimeMultipartContent())
        {
            nvcFormData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
        }
        else if (contentTypeString == "application/json")
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
        }

        // When a field is repeated, only the first Name and the first Description are used.
        var name = WebApiHelper.GetValuesFromNvc(nvcFormData, "Name").FirstOrDefault();
        var description = WebApiHelper.GetValuesFromNvc(nvcFormData, "Description").FirstOrDefault();
        // Only absence is checked here. An empty name is caught by the pattern below, whose +
        // needs at least one character.
        if (name == null)
        {
            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
            string text = "Name is required";
            response.Content = new StringContent(text, Encoding.UTF8);

            // The failure reason is logged under the caller's user id and the same text is
            // returned to the client.
            UsageLogHelper.AddUsageLogEntry("Tags", "CreateKeyFailed", true, 2, User.Identity.GetUserId(), text);
            return response;
        }

        // Limit chars
        //
        Regex r = new Regex("^[A-Za-z0-9-_\\.]+$");
        // The pattern is anchored at both ends, so the whole name must consist of letters, digits
        // and the listed punctuation. Example: "build.v2_x" passes, while "build v2" fails because
        // of the space.
        if (!r.IsMatch(name))
        {
            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
            string text = $"Name should contain only alphanumeric characters, hyphens, underscores and periods.";
            response.Content = new StringContent(text, Encoding.UTF8);

            UsageLogHelper.AddUsageLogEntry("Tags", "CreateKeyFailed", true, 2, User.Identity.GetUserId(), text);
            return response;
        }

        // Check for an existing key with the same name
        //
        using (ApplicationDbContext context = new ApplicationDbContext())
        {
            // The duplicate test compares Name by equality in the database query. The message
            // echoes the stored name.
            TagKey key = context.TagKeys.Where(a => a.Name == name).FirstOrDefault();
            if (key != null)
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                string text = $"Tag Key name '{key.Name}' already exists";
                response.Content = new StringContent(text, Encoding.UTF8);

                UsageLogHelper.AddUsageLogEntry("Tags", "CreateKeyFailed", true, 2, User.Identity.GetUserId(), text);
                return response;
            }


            // The Id is a new GUID string generated here rather than by the database. The key
            // exists only once SaveChanges succeeds.
            key = new TagKey()
            {
                Id = Guid.NewGuid().ToString(),
                Name = name,
                Description = description
            };

            context.TagKeys.Add(key);
            context.SaveChanges();



            // The extra braces only limit the scope of the text variable.
            response = new HttpResponseMessage(HttpStatusCode.OK);
            {
                string text = $"Added Tag Key '{key.Name}'";
                response.Content = new StringContent(text, Encoding.UTF8);

                UsageLogHelper.AddUsageLogEntry("Tags", "CreateKeyOk", true, 2, User.Identity.GetUserId(), text);
            }
        }
        return response;
    }




    /// <summary>
    /// Renames a key and replaces its description, looking the key up by the Id in the URL. Name
    /// validation matches AddNewTagKey. Failures are logged as EditKeyFailed, and an unknown Id
    /// gives 404.
    /// </summary>
    [HttpPut]
    [Route("Keys/{tagKeyId}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage EditTagKey(HttpRequestMessage request, [FromUri] string tagKeyId)
    {
        HttpResponseMessage response = null;

        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin" });
        if (response != null) { return response; }

        var contentType = request.Content.Headers.ContentType;
        var contentTypeString = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";

        NameValueCollection nvcFormData = null;
        if (request.Content.IsFormData())
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
        }
        else if (request.Content.IsMimeMultipartContent())
        {
            nvcFormData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
        }
        else if (contentTypeString == "application/json")
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
        }

        // Description is assigned unconditionally further down, so every request sets both fields.
        var name = WebApiHelper.GetValuesFromNvc(nvcFormData, "Name").FirstOrDefault();
        var description = WebApiHelper.GetValuesFromNvc(nvcFormData, "Description").FirstOrDefault();
        if (name == null)
        {
            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
            string text = "Name is required";
            response.Content = new StringContent(text, Encoding.UTF8);

            UsageLogHelper.AddUsageLogEntry("Tags", "EditKeyFailed", true, 2, User.Identity.GetUserId(), text);
            return response;
        }

        // Limit chars
        //
        Regex r = new Regex("^[A-Za-z0-9-_\\.]+$");
        if (!r.IsMatch(name))
        {
            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
            string text = $"Name should contain only alphanumeric characters, hyphens, underscores and periods.";
            response.Content = new StringContent(text, Encoding.UTF8);

            UsageLogHelper.AddUsageLogEntry("Tags", "EditKeyFailed", true, 2, User.Identity.GetUserId(), text);
            return response;
        }


        using (ApplicationDbContext context = new ApplicationDbContext())
        {
            // The key's existence is checked before the name clash, so an unknown Id reports 404
            // rather than a duplicate-name error.
            TagKey tagKey = context.TagKeys.Where(a => a.Id == tagKeyId).FirstOrDefault();
            if (tagKey == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                string text = $"Tag Key '{tagKeyId}' not found";
                response.Content = new StringContent(text, Encoding.UTF8);

                UsageLogHelper.AddUsageLogEntry("Tags", "EditKeyFailed", true, 2, User.Identity.GetUserId(), text);
                return response;
            }

            // Excluding the key's own Id lets a request keep the current name. For example,
            // changing only the description of key "env" while sending Name=env succeeds.
            if (context.TagKeys.Where(a => a.Name == name && a.Id != tagKey.Id).FirstOrDefault() != null)
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                string text = $"Tag Key name '{name}' already exists";
                response.Content = new StringContent(text, Encoding.UTF8);

                UsageLogHelper.AddUsageLogEntry("Tags", "EditKeyFailed", true, 2, User.Identity.GetUserId(), text);
                return response;
            }

            tagKey.Name = name;
            tagKey.Description = description;

            context.SaveChanges();

            response = new HttpResponseMessage(HttpStatusCode.OK);
            {
                string text = "Updated Tag Key";
                response.Content = new StringContent(text, Encoding.UTF8);

                UsageLogHelper.AddUsageLogEntry("Tags", "EditKeyOk", true, 2, User.Identity.GetUserId(), text);
            }
        }
        return response;
    }



    /// <summary>
    /// Deletes one key and, if the query flags allow, its values and the model tags attached to
    /// those values. DeleteValues and DeleteModelTags are parsed like IncludeValues and default to
    /// false. Each stage saves before the next, so a later refusal or 404 does not undo earlier
    /// removals. Example: a key with 2 values and 3 model tags, called with both flags true, logs
    /// "Deleted 3 Model Tags." and "Deleted 2 Tag Values." before the key's own deletion.
    /// </summary>
    [HttpDelete]
    [Route("Keys/{tagKeyId}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage DeleteTagKey(HttpRequestMessage request, [FromUri] string tagKeyId)
    {
        HttpResponseMessage response = null;

        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin" });
        if (response != null) { return response; }

        var queryNameValuePairs = request.GetQueryNameValuePairs().ToArray();
        bool deleteValues = false;
        Boolean.TryParse(queryNameValuePairs.Where(a => string.Compare(a.Key, "DeleteValues", true) == 0).Select(a => a.Value).FirstOrDefault(), out deleteValues);
        bool deleteModelTags = false;
        Boolean.TryParse(queryNameValuePairs.Where(a => string.Compare(a.Key, "DeleteModelTags", true) == 0).Select(a => a.Value).FirstOrDefault(), out deleteModelTags);

        // Despite its name, errors also collects success messages, and the joined list is what
        // gets logged.
        List<string> errors = new List<string>();

        using (ApplicationDbContext context = new ApplicationDbContext())
        {

            // Attempt to delete the ModelTag assignments for all associated values 
            //
            var modelTags = from tv in context.TagValues.Where(a => a.TagKeyId == tagKeyId)
                            from mt in context.ModelTags.Where(a => a.TagValueId == tv.Id)
                            select mt;
            // The join query is lazy: it reaches the database here through FirstOrDefault and
            // again inside RemoveRange. Refusals in this method answer 500 with the reason as
            // text.
            if (!deleteModelTags && modelTags.FirstOrDefault() != null)
            {
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                string text = $"Can't remove Tag Key without affecting existing Model Tags.";
                response.Content = new StringContent(text, Encoding.UTF8);
                errors.Add(text);

                UsageLogHelper.AddUsageLogEntry("Tags", "DeleteKeyFailed", true, 2, User.Identity.GetUserId(), String.Join("\r\n", errors));
                return response;
            }
            // Model tags are removed only when values may also be removed, so a refusal below for
            // existing values leaves these model tags in place.
            if (deleteValues) { context.ModelTags.RemoveRange(modelTags); }
            // SaveChanges runs even when nothing was queued. It returns the number of rows
            // written, so the message is added only when model tags were actually removed.
            int count = context.SaveChanges();
            if (count > 0)
            {
                errors.Add($"Deleted {count} Model Tags.");
            }

            // Attempt to delete associated tag values
            //
            var tagValues = context.TagValues.Where(a => a.TagKeyId == tagKeyId).Select(tv => tv);
            // Model tags exist only under values, so when this refuses nothing has been removed.
            if (!deleteValues && tagValues.FirstOrDefault() != null)
            {
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                string text = $"Can't remove Tag Key '{tagKeyId}' without affecting existing Tag Values.";
                response.Content = new StringContent(text, Encoding.UTF8);
                errors.Add(text);

                UsageLogHelper.AddUsageLogEntry("Tags", "DeleteKeyFailed", true, 2, User.Identity.GetUserId(), String.Join("\r\n", errors));
                return response;
            }
            // This is reached only when DeleteValues is true or the key has no values. In the
            // second case RemoveRange gets an empty set and the save writes 0 rows.
            context.TagValues.RemoveRange(tagValues);
            count = context.SaveChanges();
            if (count > 0)
            {
                errors.Add($"Deleted {count} Tag Values.");
            }

            // The key is looked up last, so for an unknown Id the dependent-row stages still run,
            // usually finding nothing, before the 404.
            var tagKey = context.TagKeys.Where(a => a.Id == tagKeyId).FirstOrDefault();
            if (tagKey == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                string text = $"Tag Key '{tagKeyId}' not found.";
                response.Content = new StringContent(text, Encoding.UTF8);
                errors.Add(text);

                UsageLogHelper.AddUsageLogEntry("Tags", "DeleteKeyFailed", true, 2, User.Identity.GetUserId(), String.Join("\r\n", errors));
                return response;
            }

            context.TagKeys.Remove(tagKey);
            context.SaveChanges();

            response = new HttpResponseMessage(HttpStatusCode.OK);
            {
                string text = $"Deleted Tag Key '{tagKeyId}'.";
                response.Content = new StringContent(text, Encoding.UTF8);
                // The final message is appended after any counts, so the log lists the stages in
                // the order they ran.
                errors.Add(text);

                UsageLogHelper.AddUsageLogEntry("Tags", "DeleteKeyOk", true, 2, User.Identity.GetUserId(), String.Join("\r\n", errors));
            }
        }
        return response;
    }



    /// <summary>
    /// Bulk form of DeleteTagKey that takes repeated Id fields from the body and always answers 200
    /// with a per-id summary. A first pass clears dependents key by key and records refused ids. A
    /// second pass queues removal of the remaining keys and saves them together. Example: for ids
    /// A, B and C, where A still has model tags with DeleteModelTags false, B does not exist and C
    /// is clear, the reply ends "Deleted 1 of 3 Tag Keys." after the messages for A and B.
    /// </summary>
    [HttpPost]
    [Route("DeleteKeys")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage DeleteManyTagKeys(HttpRequestMessage request)
    {
        HttpResponseMessage response = null;

        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin" });
        if (response != null) { return response; }

        var queryNameValuePairs = request.GetQueryNameValuePairs().ToArray();
        bool deleteValues = false;
        Boolean.TryParse(queryNameValuePairs.Where(a => string.Compare(a.Key, "DeleteValues", true) == 0).Select(a => a.Value).FirstOrDefault(), out deleteValues);
        bool deleteModelTags = false;
        Boolean.TryParse(queryNameValuePairs.Where(a => string.Compare(a.Key, "DeleteModelTags", true) == 0).Select(a => a.Value).FirstOrDefault(), out deleteModelTags);

        List<string> errors = new List<string>();

        var contentType = request.Content.Headers.ContentType;
        var contentTypeString = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";

        NameValueCollection nvcFormData = null;
        if (request.Content.IsFormData())
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
        }
        else if (request.Content.IsMimeMultipartContent())
        {
            nvcFormData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
        }
        else if (contentTypeString == "application/json")
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
        }

        // All Id values are collected, so a form may repeat the Id field once per key.
        var ids = WebApiHelper.GetValuesFromNvc(nvcFormData, "Id");

        int totalCount = 0;
        int totalDeletedCount = 0;
        int totalSkippedCount = 0;

        using (ApplicationDbContext context = new ApplicationDbContext())
        {
            List<string> deleteFailedIds = new List<string>();
            // Dependent rows are saved per key inside this loop, so they stay removed even when
            // the key itself is then found missing.
            foreach (var tagKeyId in ids)
            {
                // Attempt to delete the ModelTag assignments for all associated values 
                //
                var modelTags = from tv in context.TagValues.Where(a => a.TagKeyId == tagKeyId)
                                from mt in context.ModelTags.Where(a => a.TagValueId == tv.Id)
                                select mt;
                // A refused id is remembered in deleteFailedIds and the loop moves on without
                // saving anything for it.
                if (!deleteModelTags && modelTags.FirstOrDefault() != null)
                {
                    string text = $"Can't remove Tag Key '{tagKeyId}' without affecting existing Model Tags.";
                    errors.Add(text);
                    deleteFailedIds.Add(tagKeyId);
                    continue;
                }
                else
                {
                    // Saved immediately per key; removed only when values may also be removed, so
                    // a key refused by the value check below keeps its model tags.
                    if (deleteValues) { context.ModelTags.RemoveRange(modelTags); }
                    int count = context.SaveChanges();
                    if (count > 0)
                    {
                        errors.Add($"Deleted {count} Model Tags.");
                    }
                }

                // Attempt to delete associated tag values
                //
                var tagValues = context.TagValues.Where(a => a.TagKeyId == tagKeyId).Select(tv => tv);
                // Count() queries the database, and the message runs it again to report how many
                // values block the deletion.
                if (!deleteValues && tagValues.Count() > 0)
                {
                    string text = $"Can't remove Tag Key '{tagKeyId}' without affecting existing {tagValues.Count()} Tag Values.";
                    errors.Add(text);
                    deleteFailedIds.Add(tagKeyId);
                    continue;
                }
                else
                {
                    // With DeleteValues false this branch is reached only when the key has no
                    // values, so RemoveRange gets an empty set.
                    context.TagValues.RemoveRange(tagValues);
                    int count = context.SaveChanges();
                    if (count > 0)
                    {
                        errors.Add($"Deleted {count} Tag Values.");
                    }
                }
            }

            // atleastOne skips SaveChanges when every id was refused or missing, leaving
            // totalDeletedCount at 0.
            bool atleastOne = false;
            foreach (var tagKeyId in ids)
            {
                // Every id adds one to totalCount, whether it was refused, missing or removed.
                if (deleteFailedIds.Contains(tagKeyId))
                {
                    totalCount++;
                    totalSkippedCount++;
                    continue;
                }

                var tagKey = context.TagKeys.Where(a => a.Id == tagKeyId).FirstOrDefault();
                if (tagKey == null)
                {
                    totalSkippedCount++;
                    string text = $"Tag Key '{tagKeyId}' not found.";
                    errors.Add(text);
                    totalCount++;
                    continue;
                }

                context.TagKeys.Remove(tagKey);
                atleastOne = true;
                totalCount++;
            }

            if (atleastOne)
            {
                // totalDeletedCount is the row count SaveChanges reports for this batch of key
                // removals, so the summary counts rows written rather than ids received.
                totalDeletedCount = context.SaveChanges();
            }
        }


        // Status is 200 even when every id was refused; the outcome appears only in the text.
        response = new HttpResponseMessage(HttpStatusCode.OK);
        string text2 = $"Deleted {totalDeletedCount} of {totalCount} Tag Keys.";
        errors.Add(text2);
        response.Content = new StringContent(String.Join("\r\n", errors), Encoding.UTF8);

        UsageLogHelper.AddUsageLogEntry("Tags", "DeleteManyKeys", true, 2, User.Identity.GetUserId(), String.Join("\r\n", errors));

        return response;
    }


    #endregion Tags









    #region TagValues


    /// <summary>
    /// Lists the values of one key. On the nested route the key comes from the route segment; on
    /// the plain Values route it comes from the KeyId or KeyName query parameter, with KeyId taking
    /// precedence when both are given. Output is JSON or XML by the same Accept rule as the key
    /// list. ProgramManager is not in this role list, unlike the key list.
    /// </summary>
    [HttpGet]
    [Route("Values")]
    [Route("Keys/{tagKeyId}/Values")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage ReturnComponentTagValueList(HttpRequestMessage request, [FromUri] string tagKeyId)
    {
        HttpResponseMessage response = null;

        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "TagAdmin", "TagUser" });
        if (response != null) { return response; }

        string acceptHeader = "application/xml";
        if (request.Headers.Accept != null)
        {
            if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) { acceptHeader = "application/json"; }
        }

        var queryNameValuePairs = request.GetQueryNameValuePairs().ToArray();
        if (tagKeyId == null)
        {
            // This is consulted only on the Tags/Values route, where the route supplies no
            // tagKeyId. The query key here is KeyId, whereas AddNewTagValue reads TagKeyId.
            tagKeyId = queryNameValuePairs.Where(a => string.Compare(a.Key, "KeyId", true) == 0).Select(a => a.Value).FirstOrDefault();
        }
        var tagKeyName = queryNameValuePairs.Where(a => string.Compare(a.Key, "KeyName", true) == 0).Select(a => a.Value).FirstOrDefault();


        DataTable table = new DataTable("ArrayOfTagValue");
        table.Columns.Add("Id", typeof(string));
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Description", typeof(string));

        using (ApplicationDbContext context = new ApplicationDbContext())
        {

            // Filtering by an unknown key Id returns an empty list rather than 404.
            if (tagKeyId != null)
            {
                foreach (TagValue value in context.TagValues.Where(a => a.TagKeyId == tagKeyId))
                {
                    DataRow row = table.Rows.Add();
                    row["Id"] = value.Id;
                    row["Name"] = value.Name;
                    row["Description"] = value.Description;
                }
            }
            else if (tagKeyName != null)
            {
                // Filters on the name of the value's key; with neither KeyId nor
                // KeyName given, an empty list is returned.
                foreach (TagValue value in context.TagValues.Where(a => context.TagKeys.Any(k => k.Id == a.TagKeyId && k.Name == tagKeyName)))
                {
                    DataRow row = table.Rows.Add();
                    row["Id"] = value.Id;
                    row["Name"] = value.Name;
                    row["Description"] = value.Description;
                }
            }
        }

        if (acceptHeader.Contains("application/json"))
        {
            response = WebApiHelper.DataTableToJsonResponse(table, false, 0, true);
        }
        else
        {
            response = WebApiHelper.DataTableToXmlResponse(table, "TagValue", true, false, 0);
        }
        return response;
    }

    /// <summary>
    /// Creates a value under a key. The key Id comes from the route or, on Tags/Values, from the
    /// TagKeyId query parameter, and Name and Description come from the body. Names are unique per
    /// key rather than globally, so two keys may each have a value named "prod".
    /// </summary>
    [HttpPost]
    [Route("Values")]
    [Route("Keys/{tagKeyId}/Values")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage AddNewTagValue(HttpRequestMessage request, [FromUri] string tagKeyId)
    {
        HttpResponseMessage response = null;

        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin" });
        if (response != null) { return response; }

        var contentType = request.Content.Headers.ContentType;
        var contentTypeString = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";

        var queryNameValuePairs = request.GetQueryNameValuePairs().ToArray();

        NameValueCollection nvcFormData = null;
        if (request.Content.IsFormData())
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
        }
        else if (request.Content.IsMimeMultipartContent())
        {
            nvcFormData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
        }
        else if (contentTypeString == "application/json")
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
        }

        if (tagKeyId == null)
        {
            tagKeyId = queryNameValuePairs.Where(a => string.Compare(a.Key, "TagKeyId", true) == 0).Select(a => a.Value).FirstOrDefault();
        }
        var name = WebApiHelper.GetValuesFromNvc(nvcFormData, "Name").FirstOrDefault();
        var description = WebApiHelper.GetValuesFromNvc(nvcFormData, "Description").FirstOrDefault();

        // Both fields are required. Unlike key names, value names are not matched against a
        // character pattern.
        if (tagKeyId == null || name == null)
        {
            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
            string text = "TagKeyId and Name are required";
            response.Content = new StringContent(text, Encoding.UTF8);

            UsageLogHelper.AddUsageLogEntry("Tags", "CreateValueFailed", true, 2, User.Identity.GetUserId(), text);
            return response;
        }


        using (ApplicationDbContext context = new ApplicationDbContext())
        {
            // The duplicate check runs before the key check. It answers 200 OK with a message
            // while logging CreateValueFailed, so callers must read the text to tell it apart from
            // a real insert.
            TagValue value = context.TagValues.Where(a => a.TagKeyId == tagKeyId && a.Name == name).FirstOrDefault();
            if (value != null)
            {
                response = new HttpResponseMessage(HttpStatusCode.OK);
                string text = $"Tag Value '{name}' already exists within Tag Key";
                response.Content = new StringContent(text, Encoding.UTF8);

                UsageLogHelper.AddUsageLogEntry("Tags", "CreateValueFailed", true, 2, User.Identity.GetUserId(), text);
                return response;
            }

            // Verify that TagKey exists
            TagKey key = context.TagKeys.Where(a => a.Id == tagKeyId).FirstOrDefault();
            // An unknown key is answered with 400 here, rather than the 404 the edit and delete
            // actions use for missing records.
            if (key == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                string text = $"Tag Key id '{tagKeyId}' not found";
                response.Content = new StringContent(text, Encoding.UTF8);

                UsageLogHelper.AddUsageLogEntry("Tags", "CreateValueFailed", true, 2, User.Identity.GetUserId(), text);
                return response;
            }

            // The new value's Id is a GUID string made here, and the response reports only the
            // name.
            value = new TagValue()
            {
                Id = Guid.NewGuid().ToString(),
                TagKeyId = tagKeyId,
                Name = name,
                Description = description
            };

            context.TagValues.Add(value);
            context.SaveChanges();

            response = new HttpResponseMessage(HttpStatusCode.OK);
            {
                string text = $"Added Tag Value '{name}'";
                response.Content = new StringContent(text, Encoding.UTF8);

                UsageLogHelper.AddUsageLogEntry("Tags", "CreateValue", true, 2, User.Identity.GetUserId(), text);
            }
        }
        return response;
    }




    /// <summary>
    /// Updates a value's name and description, and moves it to another key when TagKeyId is present
    /// in the body. Its responses are plain messages, and it writes no usage log entries.
    /// </summary>
    [HttpPut]
    [Route("Values/{tagValueId}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage EditTagValue(HttpRequestMessage request, [FromUri] string tagValueId)
    {
        HttpResponseMessage response = null;

        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin" });
        if (response != null) { return response; }

        var contentType = request.Content.Headers.ContentType;
        var contentTypeString = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";

        NameValueCollection nvcFormData = null;
        if (request.Content.IsFormData())
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
        }
        else if (request.Content.IsMimeMultipartContent())
        {
            nvcFormData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
        }
        else if (contentTypeString == "application/json")
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
        }

        var tagKeyId = WebApiHelper.GetValuesFromNvc(nvcFormData, "TagKeyId").FirstOrDefault();
        var name = WebApiHelper.GetValuesFromNvc(nvcFormData, "Name").FirstOrDefault();
        var description = WebApiHelper.GetValuesFromNvc(nvcFormData, "Description").FirstOrDefault();


        // A missing name is refused before any database work.
        if (name == null)
        {
            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
            response.Content = new StringContent("Name is required");
            return response;
        }

        using (ApplicationDbContext context = new ApplicationDbContext())
        {
            TagValue value = context.TagValues.Where(a => a.Id == tagValueId).FirstOrDefault();
            if (value == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                response.Content = new StringContent("TagValue not found");
                return response;
            }

            bool modified = false;
            // The key is changed only when TagKeyId is supplied; without it, a new name is
            // checked for uniqueness within the current key.
            if (tagKeyId != null)
            {
                if (context.TagKeys.Where(a => a.Id == tagKeyId).FirstOrDefault() == null)
                {
                    response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    response.Content = new StringContent("TagKeyId is not valid");
                    return response;
                }

                // Example: value V is named "red" in key K1. A body with TagKeyId=K2 and Name=red
                // succeeds only if K2 exists and has no other value named red, and then V moves to
                // K2.
                if (context.TagValues.Where(a => a.TagKeyId == tagKeyId && a.Name == name && a.Id != value.Id).FirstOrDefault() != null)
                {
                    response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                    response.Content = new StringContent("TagValue name must be unique for TagKey");
                    return response;
                }

                modified = true;
            }
            else if (context.TagValues.Where(a => a.TagKeyId == value.TagKeyId && a.Name == name && a.Id != value.Id).FirstOrDefault() != null)
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("TagValue name must be unique for TagKey");
                return response;
            }

            // modified records only that TagKeyId was supplied and passed both checks, so a null
            // tagKeyId never overwrites the current key.
            if (modified) { value.TagKeyId = tagKeyId; }

            value.Name = name;
            value.Description = description;

            context.SaveChanges();

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent("Updated TagValue");
        }
        return response;
    }



    /// <summary>
    /// Deletes one value and every model tag pointing at it, with no opt-in flag, unlike the bulk
    /// endpoint. The model tags are removed and saved before the value is looked up, so a 404 can
    /// follow an earlier save.
    /// </summary>
    [HttpDelete]
    [Route("Values/{tagValueId}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage DeleteTagValue(HttpRequestMessage request, [FromUri] string tagValueId)
    {
        HttpResponseMessage response = null;

        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin" });
        if (response != null) { return response; }

        using (ApplicationDbContext context = new ApplicationDbContext())
        {

            bool modified = false;
            // Each matching model tag is marked for removal, and modified skips the save when
            // there are none.
            foreach (var modelTag in context.ModelTags.Where(a => a.TagValueId == tagValueId))
            {
                context.ModelTags.Remove(modelTag);
                modified = true;
            }
            if (modified)
            {
                context.SaveChanges();
            }


            TagValue value = context.TagValues.Where(a => a.Id == tagValueId).FirstOrDefault();
            if (value == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                string text = $"Tag Value '{tagValueId}' not found";
                response.Content = new StringContent(text, Encoding.UTF8);

                UsageLogHelper.AddUsageLogEntry("Tags", "DeleteValueFailed", true, 2, User.Identity.GetUserId(), text);
                return response;
            }

            context.TagValues.Remove(value);
            context.SaveChanges();

            response = new HttpResponseMessage(HttpStatusCode.OK);
            {
                string text = $"Tag Value '{tagValueId}' deleted";
                response.Content = new StringContent(text, Encoding.UTF8);

                UsageLogHelper.AddUsageLogEntry("Tags", "DeleteValueOk", true, 2, User.Identity.GetUserId(), text);
            }
        }
        return response;
    }


    /// <summary>
    /// Bulk value deletion from repeated Id fields in the body, guarded by the DeleteModelTags
    /// query flag and always answered with 200 and a message list. Pass one either removes and
    /// saves each value's model tags or records the id as refused. Pass two queues removal of the
    /// remaining values and saves once. Example: with ids V1 and V2, V1 holding 2 model tags and
    /// the flag off, the reply reads "Can't remove Tag Value 'V1' without affecting 2 existing
    /// Model Tags." and then "Deleted 1 of 2 Tag Values." when V2 exists.
    /// </summary>
    [HttpPost]
    [Route("DeleteValues")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage DeleteManyTagValues(HttpRequestMessage request)
    {
        HttpResponseMessage response = null;

        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin" });
        if (response != null) { return response; }

        var queryNameValuePairs = request.GetQueryNameValuePairs().ToArray();
        bool deleteModelTags = false;
        Boolean.TryParse(queryNameValuePairs.Where(a => string.Compare(a.Key, "DeleteModelTags", true) == 0).Select(a => a.Value).FirstOrDefault(), out deleteModelTags);

        List<string> errors = new List<string>();

        var contentType = request.Content.Headers.ContentType;
        var contentTypeString = (contentType != null && contentType.MediaType != null) ? contentType.MediaType : "";

        NameValueCollection nvcFormData = null;
        if (request.Content.IsFormData())
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
        }
        else if (request.Content.IsMimeMultipartContent())
        {
            nvcFormData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
        }
        else if (contentTypeString == "application/json")
        {
            nvcFormData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
        }

        var ids = WebApiHelper.GetValuesFromNvc(nvcFormData, "Id");

        int totalDeletedCount = 0;
        int totalSkippedCount = 0;
        int totalCount = 0;

        using (ApplicationDbContext context = new ApplicationDbContext())
        {
            List<string> deleteFailedIds = new List<string>();

            // Attempt to delete the ModelTag assignments for all associated values 
            //
            foreach (var tagValueId in ids)
            {
                // The query is run again by each Count() and by RemoveRange. With the flag off and
                // no model tags, RemoveRange gets an empty set and the save writes 0 rows.
                var modelTags = context.ModelTags.Where(a => a.TagValueId == tagValueId).Select(mt => mt);
                if (!deleteModelTags && modelTags.Count() > 0)
                {
                    string text = $"Can't remove Tag Value '{tagValueId}' without affecting {modelTags.Count()} existing Model Tags.";
                    errors.Add(text);
                    deleteFailedIds.Add(tagValueId);
                    continue;
                }
                context.ModelTags.RemoveRange(modelTags);
                int count = context.SaveChanges();
                if (count > 0)
                {
                    errors.Add($"Deleted {count} Model Tags.");
                }
            }





            bool atleastOne = false;
            foreach (var tagValueId in ids)
            {
                if (deleteFailedIds.Contains(tagValueId))
                {
                    totalCount++;
                    totalSkippedCount++;
                    continue;
                }

                var tagValue = context.TagValues.Where(a => a.Id == tagValueId).FirstOrDefault();
                // A missing id is counted and skipped silently; unlike the bulk key delete, no
                // not-found message is added.
                if (tagValue == null)
                {
                    totalSkippedCount++;
                    totalCount++;
                    continue;
                }

                context.TagValues.Remove(tagValue);
                atleastOne = true;
                totalCount++;
            }

            if (atleastOne)
            {
                // The deleted figure in the summary is the row count from this single save.
                totalDeletedCount = context.SaveChanges();
            }
        }


        response = new HttpResponseMessage(HttpStatusCode.OK);
        string text2 = $"Deleted {totalDeletedCount} of {totalCount} Tag Values.";
        errors.Add(text2);
        response.Content = new StringContent(String.Join("\r\n", errors), Encoding.UTF8);

        UsageLogHelper.AddUsageLogEntry("Tags", "DeleteManyValues", true, 2, User.Identity.GetUserId(), String.Join("\r\n", errors));

        return response;
    }


    #endregion TagValues



    #region Import/Export



    /// <summary>
    /// Downloads all keys with their nested values as a file by rewriting the incoming request and
    /// handing it to ReturnComponentTagKeyList, which also performs the role check. The json format
    /// gives JSON, and any other format, including xml, gives XML.
    /// </summary>
    [HttpGet]
    [Route("Export/{format}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage ExportData(HttpRequestMessage request, string format)
    {
        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        // Clearing first means the client's own Accept header cannot override the format chosen by
        // the route.
        request.Headers.Accept.Clear();
        switch (format.ToLower())
        {
            case "json":
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                break;
            // The default label falls through into the xml case, so for example Export/csv returns
            // XML.
            default:
            case "xml":
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
                break;
        }

        // Add IncludeValues and switch to Keys URI
        //
        var ub = new UriBuilder(request.RequestUri);
        // The key list reads only the query string and the Accept header from the request. The
        // replaced query is therefore what turns IncludeValues on, and any query parameters the
        // client sent are dropped.
        ub.Path = "Keys";
        ub.Query = "IncludeValues=true";
        request.RequestUri = ub.Uri;

        var response = ReturnComponentTagKeyList(request);

        // The extension follows the same json-or-else-xml rule as the Accept choice, keeping the
        // file name and its content in step.
        string ext = "xml";
        if (format.ToLower() == "json") { ext = "json"; }

        // An attachment disposition makes browsers save the body as a file. The file name embeds
        // the server's current date in its culture's short date format.
        response.Content.Headers.ContentDisposition =
            new ContentDispositionHeaderValue("attachment")
            {
                FileName = $"Tags_{DateTime.Now.ToShortDateString()}.{ext}"
            };

        return response;
    }





    /// <summary>
    /// Reads an uploaded XML or JSON file sent as multipart/form-data and passes it to TagHelper
    /// together with an optional DeleteExisting form field. Each async read is waited on, so the
    /// body is consumed synchronously. Parse failures return 400 and log ImportFail with the
    /// exception text. A processed file returns 200 with the helper's messages or a note that
    /// nothing changed.
    /// </summary>
    [HttpPost]
    [Route("Import")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage ImportData(HttpRequestMessage request)
    {
        HttpResponseMessage response = null;

        bool flagEnabled = false;
        Boolean.TryParse(ConfigurationManager.AppSettings["EnableTags"], out flagEnabled);
        if (!flagEnabled) { return new HttpResponseMessage(HttpStatusCode.NotImplemented); }

        response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new[] { "Admin", "SubAdmin", "ProgramManager", "TagAdmin" });
        if (response != null) { return response; }




        if (!request.Content.IsMimeMultipartContent())
        {
            response = new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
            response.Content = new StringContent("MimeType must be multipart/form-data");
            return response;
        }

        // Wait blocks until every part has been read, after which Result holds the parts.
        var provider = request.Content.ReadAsMultipartAsync();
        provider.Wait();

        // The file is the first part whose content type is exactly application/xml, text/xml or
        // application/json. Parts with any other type are never treated as the file.
        HttpContent hc_file = provider.Result.Contents.Where(a => a.Headers.ContentType != null && (a.Headers.ContentType.MediaType == "application/xml" || a.Headers.ContentType.MediaType == "text/xml" || a.Headers.ContentType.MediaType == "application/json")).FirstOrDefault();

        if (hc_file == null)
        {
            // A request with no usable file part gets a bare 400 with no body.
            return new HttpResponseMessage(HttpStatusCode.BadRequest);
        }

        // A file part without a Content-Length header is refused with 411 before any size check.
        if (hc_file.Headers.ContentLength == null)
        {
            return new HttpResponseMessage(HttpStatusCode.LengthRequired);
        }

        // 52428800 is 50 × 1024 × 1024 bytes, so a part declaring one byte more is rejected with
        // 413.
        long maxFileSize = 52428800;                        // 50MB
        if (hc_file.Headers.ContentLength > maxFileSize)
        {
            return new HttpResponseMessage(HttpStatusCode.RequestEntityTooLarge);
        }

        var contentType = hc_file.Headers.ContentType.MediaType;

        // StripQuotes removes one pair of surrounding double quotes, since multipart headers
        // commonly quote field names. A quoted "DeleteExisting" becomes DeleteExisting, while a
        // lone quote character or an unquoted name is returned unchanged.
        Func<string, string> StripQuotes = (token) =>
        {
            return string.IsNullOrWhiteSpace(token) || !token.StartsWith("\"", StringComparison.Ordinal) || !token.EndsWith("\"", StringComparison.Ordinal) || token.Length <= 1 ? token : token.Substring(1, token.Length - 2);
        };

        System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();

        // Append all form values to a NameValueCollection.
        // Don't append the file though.
        foreach (var hc in provider.Result.Contents.Where(a => a != hc_file && String.IsNullOrEmpty(a.Headers.ContentDisposition.FileName)))
        {
            // A part with no name is stored under the empty string. A later part with the same
            // name overwrites an earlier one, because the indexer sets the value rather than
            // adding to it.
            var propertyName = StripQuotes((hc.Headers.ContentDisposition.Name)) ?? String.Empty;

            var propertyValue = hc.ReadAsStringAsync();
            propertyValue.Wait();
            var value = propertyValue.Result;

            nvc[propertyName] = value;
        }

        // The field name is matched case-insensitively, and a missing or non-boolean value leaves
        // deleteExisting false.
        var deleteExistingText = nvc.AllKeys.Where(a => String.Compare("DeleteExisting", a, true) == 0).Select(a => nvc[a]).FirstOrDefault();
        bool deleteExisting = false;
        Boolean.TryParse(deleteExistingText, out deleteExisting);

        List<string> errors = new List<string>();
        // The comparison is case-insensitive against the media type of the file part chosen above.
        // JSON files are handled here and both XML types in the branch below.
        if (String.Compare(contentType, "application/json", true) == 0)
        {
            JArray array = null;
            try
            {
                var json = hc_file.ReadAsStreamAsync();
                json.Wait();
                using (StreamReader sr = new StreamReader(json.Result))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    // JArray.Load requires the file's top-level token to be an array. An object or
                    // malformed JSON throws and ends in the 400 below.
                    array = JArray.Load(reader);
                }
            }
            catch (Exception ex)
            {
                string msg = ExceptionUtility.WriteExceptionToString(ex);

                UsageLogHelper.AddUsageLogEntry("Tags", "ImportFail", true, 2, User.Identity.GetUserId(), msg);
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }


            // Update tag definitions
            //
            TagHelper.UpdateTagDefinitionsFromJson(array, deleteExisting, errors);

            // errors is filled by the helper. Only a non-empty list is logged, and its lines
            // become the response text.
            response = new HttpResponseMessage(HttpStatusCode.OK);
            if (errors.Count > 0)
            {
                UsageLogHelper.AddUsageLogEntry("Tags", "Import", true, 2, User.Identity.GetUserId(), String.Join("\r\n", errors));
                response.Content = new StringContent(String.Join("\r\n", errors), Encoding.UTF8);
            }
            else
            {
                response.Content = new StringContent("Import resulted in no changes", Encoding.UTF8);
            }
            return response;
        }

        if ((String.Compare(contentType, "application/xml", true) == 0) ||
            (String.Compare(contentType, "text/xml", true) == 0))
        {
            // Load xml document
            //
            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, XmlDocument does not fetch external DTDs or entities
            // referenced by the uploaded file.
            doc.XmlResolver = null;
            try
            {
                var xml = hc_file.ReadAsStreamAsync();
                xml.Wait();
                using (StreamReader sr = new StreamReader(xml.Result))
                {
                    doc.Load(sr);
                }
            }
            catch (Exception ex)
            {
                string msg = ExceptionUtility.WriteExceptionToString(ex);

                UsageLogHelper.AddUsageLogEntry("Tags", "ImportFail", true, 2, User.Identity.GetUserId(), msg);
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }


            // Update tag definitions
            //
            TagHelper.UpdateTagDefinitionsFromXml(doc, deleteExisting, errors);

            response = new HttpResponseMessage(HttpStatusCode.OK);
            if (errors.Count > 0)
            {
                UsageLogHelper.AddUsageLogEntry("Tags", "Import", true, 2, User.Identity.GetUserId(), String.Join("\r\n", errors));
                response.Content = new StringContent(String.Join("\r\n", errors), Encoding.UTF8);
            }
            else
            {
                response.Content = new StringContent("Import resulted in no changes", Encoding.UTF8);
            }
        }
        else
        {
            UsageLogHelper.AddUsageLogEntry("Tags", "ImportFail", true, 2, User.Identity.GetUserId(), $"Content type '{contentType}' not supported");
            response = new HttpResponseMessage(HttpStatusCode.BadRequest);
        }

        return response;
    }



    #endregion



    }
}
