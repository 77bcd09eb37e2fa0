/*
 * Integration tests for the content routes. Each test builds one or more ApiHost clients, each
 * named for a role, and sends requests through them. It checks status codes, response bodies and
 * the rows that ApplicationDbContext holds afterwards. Some tests seed rows with a short-lived
 * context before calling a route, or write files under DraroTraTestData for a route to read.
 * Identifiers made from the user's id or a new Guid keep each test's rows apart in the shared
 * database. The Ok helper is the usual success check.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using DraroTra.EFContext.Application;
using Xunit;

public class ContentApiTests
{
    /// <summary>
    /// Asserts a 2xx status. The failure message holds the numeric status and the response body, so
    /// a failed call shows the server's own answer. It returns nothing, so a caller that needs the
    /// body reads it separately.
    /// </summary>
    static void Ok(HttpResponseMessage response) { Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + response.Body()); }

    // Statistics: a user's upload is in the upload timeline (Admin or SubAdmin only); size bands as JSON;
    // a download of the login timeline needs Detail=events (400).
    [Fact]
    public void GraphDataAnswersStatistics()
    {
        // The admin host reads another user's statistics by passing that user's UserId as a query
        // parameter, so two hosts are needed.
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            // The strings after the file bytes are form fields, read in turn as name and value.
            // Here the file goes to the uploader's own folder.
            Ok(user.Upload("Models/upload", "gear.stp", new byte[] { 1, 2 }, "UploadFolder", "Self"));
            // Single() requires exactly one row in the timeline filtered to this fresh user, so it
            // checks the filter as well as the upload.
            Assert.Equal("gear.stp", (string)admin.Send("GET", $"GraphData/UploadTimeline/json?UserId={user.UserId}").Json().Single()["filename"]);
            // The same timeline without a UserId is refused to the uploader role, while the admin
            // host reads it.
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("GET", "GraphData/UploadTimeline/json").StatusCode);
            // The number of size bands is fixed by the server, so the JSON array has seven entries
            // whatever files exist.
            Assert.Equal(7, admin.Send("GET", "GraphData/InputFileSizeBands/json").Json().Count());
            Assert.Equal(HttpStatusCode.BadRequest, admin.Send("GET", "GraphData/LoginTimeline/csv").StatusCode);
            // Holds the database's own count of unchecked uploads after seeding, so the expected
            // chart value does not depend on whether the earlier gear.stp row is checked. If it is
            // unchecked, the count is 1 + 2 = 3.
            int unchecked_;
            // Two more uploads are seeded directly, one per format code. They stay unchecked and
            // the route must count them in the same bucket.
            using (var db = new ApplicationDbContext()) // unchecked uploads of two more formats
            {
                // UploadedFiles records its uploader as an e-mail address, not a user id, so the
                // address is read from the user's profile to link the seeded rows.
                string email = db.UserProfiles.Single(p => p.Id == user.UserId).EmailAddress;
                foreach (string format in new[] { "A", "B" })
                    db.UploadedFiles.Add(new DraroTra.EFModels.FileConversion.UploadedFile { Id = System.Guid.NewGuid().ToString(), UploadDateTime = System.DateTime.Now.AddMinutes(-1), UploadedBy = email, FileName = "f", CadFormat = format });
                db.SaveChanges();
                // Counted in the same context after SaveChanges, so the two new rows are included.
                unchecked_ = db.UploadedFiles.Count(u => u.UploadedBy == email && !u.CadFormatChecked);
            }
            // A second context seeds a row owned by another address, marked checked and with no
            // CadFormat. The chart filtered by UserId must leave it out.
            using (var db = new ApplicationDbContext()) // another user's checked upload with no format is not in this user's chart
            {
                db.UploadedFiles.Add(new DraroTra.EFModels.FileConversion.UploadedFile { Id = System.Guid.NewGuid().ToString(), UploadDateTime = System.DateTime.Now.AddMinutes(-1), UploadedBy = "other@example.com", FileName = "o.other", CadFormatChecked = true });
                db.SaveChanges();
            }
            // The tree form of the format chart (no /json suffix): a root whose "children" nodes
            // each carry a "name" and a "size".
            var formats = admin.Send("GET", $"GraphData/InputFileFormats?UserId={user.UserId}").Json();
            // The "Not Checked" node must appear exactly once, and its size must equal the
            // database count taken above.
            Assert.Equal(unchecked_, (int)formats["children"].Single(n => (string)n["name"] == "Not Checked")["size"]);
            // Searches the whole serialized tree, so the other user's ".other" file name must
            // appear nowhere, at any depth.
            Assert.DoesNotContain(".other", formats.ToString());
        }
    }

    // Usage log: Admin lists and deletes events; other roles are refused.
    [Fact]
    public void UsageLogIsListedAndDeletedByAdmin()
    {
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            // The uploader role is refused before the admin calls are made.
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("GET", "UsageData/All").StatusCode);
            // Takes the final entry of the admin's list, so it relies on at least one logged event
            // existing; Last() throws on an empty list. Id comes back as a token and is turned
            // into a string for the form.
            string id = admin.Send("GET", "UsageData/All").Json().Last()["Id"].ToString();
            // The event to delete is named by an Id form field, not by the path.
            Ok(admin.Send("POST", "UsageData/DeleteEvent", "Id", id));
            // The LoggedEvents key is an int, so the string id is parsed back. Find returning null
            // shows the row itself was removed.
            using (var db = new ApplicationDbContext()) Assert.Null(db.LoggedEvents.Find(int.Parse(id)));
        }
    }

    // E-mail templates: Admin replaces one with HTML and reads it back; an unknown name is refused, as are other roles.
    [Fact]
    public void EmailTemplateIsEditedByAdmin()
    {
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("SubAdmin"))
        {
            // Template bodies go as raw text/html, not as form fields, so the PUT goes through the
            // HttpClient directly. The SubAdmin role is refused.
            Assert.Equal(HttpStatusCode.Forbidden, user.Client.PutAsync("api/Settings/EmailTemplates/OnUserEnabled_PasswordLoginOnly", new StringContent("x", Encoding.UTF8, "text/html")).Result.StatusCode);
            var html = new StringContent("<p>Welcome [UserEmail]</p>", Encoding.UTF8, "text/html");
            Ok(admin.Client.PutAsync("api/Settings/EmailTemplates/OnUserEnabled_PasswordLoginOnly", html).Result);
            // The listing returns the stored HTML with the [UserEmail] placeholder still literal,
            // not filled in.
            Assert.Contains("Welcome [UserEmail]", admin.Send("GET", "api/Settings/EmailTemplates").Body());
            // An unknown template name is answered 400, not 404.
            Assert.Equal(HttpStatusCode.BadRequest, admin.Client.PutAsync("api/Settings/EmailTemplates/Nothing", new StringContent("x", Encoding.UTF8, "text/html")).Result.StatusCode);
        }
    }

    // GET api/PartData/{id}: the part's properties.
    [Fact]
    public void PartDataDescribesPart()
    {
        // The route answers markup whose id attribute echoes the requested part id 7, so a plain
        // substring check on the text is enough.
        using (var host = new ApiHost("CadFileUploader"))
            Assert.Contains("id=\"7\"", host.Client.GetStringAsync("api/PartData/7").Result);
    }

    // Tags: keys and their values are added and exported; a key keeps while it has values; a TagUser reads but may not add.
    [Fact]
    public void TagKeysAndValues()
    {
        // TagAdmin writes keys and values; the TagUser host is used only for reads and for the
        // refused write.
        using (var admin = new ApiHost("TagAdmin"))
        using (var user = new ApiHost("TagUser"))
        {
            // The key name ends with the admin's UserId, so it can be found uniquely in a database
            // that keeps keys from other tests.
            Ok(admin.Send("POST", "Tags/Keys", "Name", "Colour" + admin.UserId, "Description", "c"));
            // Finds the new key by that suffix and keeps its Id for the routes that take a key id.
            string key = (string)admin.Send("GET", "Tags/Keys").Json().Single(k => ((string)k["Name"]).EndsWith(admin.UserId))["Id"];
            // A value is added under the key by path; its Name and Description are form fields.
            Ok(admin.Send("POST", $"Tags/Keys/{key}/Values", "Name", "Red", "Description", "r"));
            // The TagUser role may read a key's values.
            Assert.Contains("Red", user.Send("GET", $"Tags/Keys/{key}/Values").Body());
            // A key delete refused for its values keeps the model tags on them.
            string value = (string)user.Send("GET", $"Tags/Keys/{key}/Values").Json()[0]["Id"];
            // Seeds a model tag that points at the value. The value id is reused as the tag's own
            // Id only because it is a unique string; "m" is an arbitrary model id.
            using (var db = new ApplicationDbContext()) { db.ModelTags.Add(new DraroTra.EFModels.OrganizationalTag.ModelTag { Id = value, ModelId = "m", TagValueId = value }); db.SaveChanges(); }
            // Deleting the key while it has values fails with 500, even when DeleteModelTags=true
            // is asked.
            Assert.Equal(HttpStatusCode.InternalServerError, admin.Send("DELETE", $"Tags/Keys/{key}?DeleteModelTags=true").StatusCode);
            // After the failed delete, the model tag on the value still exists, so the refusal
            // removed nothing.
            using (var db = new ApplicationDbContext()) Assert.True(db.ModelTags.Any(t => t.TagValueId == value));
            // The JSON export includes the key's values.
            Assert.Contains("Red", admin.Send("GET", "Tags/Export/json").Body());
            // A TagUser POST to the keys route is refused, while reads work.
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("POST", "Tags/Keys", "Name", "X").StatusCode);
            // Without the DeleteModelTags flag the delete is still refused while the value
            // remains.
            Assert.Equal(HttpStatusCode.InternalServerError, admin.Send("DELETE", $"Tags/Keys/{key}").StatusCode);
            // The value is deleted by its own id, read again through the TagUser host, which
            // empties the key.
            Ok(admin.Send("DELETE", $"Tags/Values/{user.Send("GET", $"Tags/Keys/{key}/Values").Json()[0]["Id"]}"));
            // With no values left, the same key delete now succeeds.
            Ok(admin.Send("DELETE", $"Tags/Keys/{key}"));
            // The key's id no longer appears anywhere in the key list.
            Assert.DoesNotContain(key, admin.Send("GET", "Tags/Keys").Body());
        }
    }

    // Tags import: a JSON export file adds its keys with their values; a body that is not JSON is refused.
    [Fact]
    public void TagsAreImportedFromJson()
    {
        using (var admin = new ApiHost("TagAdmin"))
        {
            // The first eight characters of the UserId make the key name unique enough; Substring
            // requires the id to have at least eight characters.
            string key = "Size" + admin.UserId.Substring(0, 8);
            // Wraps a JSON string as the single multipart part that the import route reads.
            System.Func<string, HttpResponseMessage> import = json =>
            {
                var file = new StringContent(json, Encoding.UTF8, "application/json");
                // ContentDispositionHeaderValue writes Name and FileName as given, so the quotes
                // are put in by hand to give name="file" and filename="tags.json".
                file.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data") { Name = "\"file\"", FileName = "\"tags.json\"" };
                return admin.Client.PostAsync("Tags/Import", new MultipartFormDataContent { file }).Result;
            };
            // A body that does not parse as JSON is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, import("not json").StatusCode);
            // A JSON array of keys, each with its own TagValues array. The doubled braces are
            // literal braces in the interpolated string.
            Ok(import($"[{{\"Name\":\"{key}\",\"Description\":\"s\",\"TagValues\":[{{\"Name\":\"Large\",\"Description\":\"l\"}}]}}]"));
            // The export must hold exactly one key with the imported name; Single throws if the
            // import made a duplicate.
            var imported = admin.Send("GET", "Tags/Export/json").Json().Single(k => (string)k["Name"] == key);
            Assert.Equal("Large", (string)imported["TagValues"][0]["Name"]);
        }
    }

    // Experiences: a design review is made, listed, downloaded and deleted; a missing id is 404.
    [Fact]
    public void DesignReviewExperienceLifecycle()
    {
        using (var host = new ApiHost("Admin"))
        {
            // The review's name ends with the UserId, so the listing below can pick it out
            // uniquely.
            Ok(host.Send("POST", "Experiences/DesignReview", "Name", "Review" + host.UserId, "Description", "d"));
            string id = (string)host.Send("GET", "Experiences").Json().Single(e => ((string)e["Name"]).EndsWith(host.UserId))["Id"];
            // Downloading the experience by id must return a non-empty body.
            Assert.True(host.Client.GetByteArrayAsync($"Experiences/{id}").Result.Length > 0);
            // The edit repeats Id and Type in the form next to the id in the path, and gives a new
            // name.
            Ok(host.Send("PUT", $"Experiences/{id}", "Id", id, "Type", "DesignReview", "Name", "Renamed" + host.UserId));
            // Recommendations are sent as indexed pairs: _Name_0 with _Value_0; a second entry
            // would use _1.
            Ok(host.Send("POST", $"Experiences/{id}/RendererRecommendations", "RendererRecommendation_Name_0", "Quality", "RendererRecommendation_Value_0", "High"));
            Assert.Contains("High", host.Send("GET", $"Experiences/{id}/RendererRecommendations").Body());
            Assert.Contains("Renamed", host.Send("GET", "Experiences").Body());
            // The delete names the experience by an Id form field, after which the same download
            // is answered 404.
            Ok(host.Send("DELETE", "Experiences", "Id", id));
            Assert.Equal(HttpStatusCode.NotFound, host.Send("GET", $"Experiences/{id}").StatusCode);
        }
    }

    // The TPM's JT-result call for a layout experience records the output file; a bad job id is refused.
    [Fact]
    public void LayoutJtResultRecordsOutput()
    {
        using (var host = new ApiHost("Admin"))
        {
            // The output id is a new Guid, used both as the OutputFiles key checked below and as
            // the .jt file name. The path is made absolute because the server reads it from the
            // form as it stands.
            string output = System.Guid.NewGuid().ToString(), jt = Path.GetFullPath(Path.Combine("DraroTraTestData", output + ".jt"));
            // The four bytes give the size the server must record; WriteAllBytes needs the
            // DraroTraTestData directory to exist already.
            File.WriteAllBytes(jt, new byte[] { 1, 2, 3, 4 });
            // A JobId that is not a number is refused with 400 before anything is recorded.
            Assert.Equal(HttpStatusCode.BadRequest, host.Send("POST", "Experiences/e1/ProductionLayout/JtResult", "JobId", "x").StatusCode);
            // Additional output files are indexed form triples (_Name_0, _Type_0, _Path_0); the
            // path points at the file written above.
            Ok(host.Send("POST", "Experiences/e1/ProductionLayout/JtResult", "JobId", "7", "OutputId", output, "Status", "Success",
                "AdditionalOutputFile_Name_0", "line.jt", "AdditionalOutputFile_Type_0", "JT", "AdditionalOutputFile_Path_0", jt));
            // FileSize 4 matches the four bytes on disk, so the server read the file at the given
            // path to size the record.
            using (var db = new ApplicationDbContext()) Assert.Equal(4, db.OutputFiles.Find(output).FileSize);
        }
    }

    // An uploaded layout experience (.exp zip with ProductionLayout.xml) has its components counted, and a component
    // lists the layouts that use it (ExperienceData).
    [Fact]
    public void LayoutExperienceComponentsAreCounted()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            // A fresh GUID identifies the component, so its row in the component list is unique to
            // this run.
            string guid = System.Guid.NewGuid().ToString();
            // The zip is built in memory. leaveOpen true keeps the MemoryStream readable after the
            // archive is disposed, and disposal is what writes the zip's central directory before
            // ToArray.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("ProductionLayout.xml").Open()))
                writer.Write($"<layout><Component><Name>Press</Name><GUID>{guid}</GUID></Component><Component><Name>Press</Name><GUID>{guid}</GUID></Component></layout>");
            // The .exp upload is typed ProductionLayout so that its ProductionLayout.xml is read
            // for components.
            Ok(host.Upload("Experiences", "line.exp", zip.ToArray(), "Name", "Line", "Type", "ProductionLayout"));
            var press = host.Send("GET", "ExperienceData/ProductionLayout/Component").Json().Single(c => (string)c["Guid"] == guid);
            // Sum counts occurrences across layouts: the two entries in this one file give 2.
            Assert.Equal(2, (int)press["Sum"]);
            // Asking for a component by name lists the layouts that use it, here the experience
            // named "Line".
            Assert.Contains("Line", host.Send("GET", "ExperienceData/ProductionLayout/Component/Press").Body());
            // Calls the helper directly with an XmlDocument whose two components differ only in
            // xsi:type.
            var layout = new System.Xml.XmlDocument(); // same name, different types: counted together
            layout.LoadXml("<layout xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><Component xsi:type='A'><Name>Press</Name></Component><Component xsi:type='B'><Name>Press</Name></Component></layout>");
            // Counts are keyed by component name, so type A and type B under the name Press add up
            // to 2 in Item2.
            Assert.Equal(2, DraroTra.Logic.ExperienceDataHelper.GetComponentNameCountsFromXml(layout)["Press"].Item2);
        }
    }

    // External scenes: an upload is kept in the uploader's folder, listed and downloaded; only Admin or SubAdmin edit and delete.
    [Fact]
    public void ExternalSceneUploadListDelete()
    {
        using (var host = new ApiHost("CadFileUploader"))
        using (var admin = new ApiHost("Admin"))
        {
            // The scene is uploaded into the folder that Call.FolderOf gives for this host.
            Ok(host.Upload("ExternalScenes", "hall.e57", new byte[] { 1, 2 }, "Name", "Hall", "Folders", Call.FolderOf(host)));
            // Found by its name, since this fresh user has only the one scene.
            string id = (string)host.Send("GET", "ExternalScenes").Json().Single(e => (string)e["Name"] == "Hall")["Id"];
            // The uploader may not delete its own scene; only the admin host can.
            Assert.Equal(HttpStatusCode.Forbidden, host.Send("DELETE", "ExternalScenes", "Id", id).StatusCode);
            // The admin renames the scene; Folders is sent again with the new Name.
            Ok(admin.Send("PUT", $"ExternalScenes/{id}", "Name", "Hall 2", "Folders", Call.FolderOf(host)));
            // The download returns exactly the two uploaded bytes.
            Assert.Equal(new byte[] { 1, 2 }, host.Client.GetByteArrayAsync($"ExternalScenes/{id}").Result);
            Assert.Contains("Hall 2", host.Send("GET", "ExternalScenes").Body());
            Ok(admin.Send("DELETE", "ExternalScenes", "Id", id));
            // After the admin's delete, this user's list is empty.
            Assert.Empty(host.Send("GET", "ExternalScenes").Json());
        }
    }

    // A chunked external scene upload is put together once its chunks cover the file; a chunk shorter than its range is not used.
    [Fact]
    public void ExternalSceneChunksAreReassembled()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            // One StartTime value is shared by every chunk, so the server can put them together as
            // one upload.
            string start = System.Guid.NewGuid().ToString();
            // Sends one chunk: the file bytes plus the range they claim within a four-byte file.
            System.Func<byte[], long, HttpResponseMessage> chunk = (bytes, from) =>
            {
                // The form fields repeat the scene's name, folder and StartTime in every chunk.
                var content = new MultipartFormDataContent { { new StringContent("Site"), "Name" }, { new StringContent(Call.FolderOf(host)), "Folders" }, { new StringContent(start), "StartTime" } };
                var file = new ByteArrayContent(bytes);
                file.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data") { Name = "\"files[]\"", FileName = "\"site.e57\"" };
                content.Add(file);
                // The range runs from `from` to from + 1 inclusive, out of a total of 4. So from =
                // 0 claims bytes 0–1 and from = 2 claims bytes 2–3.
                content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(from, from + 1, 4);
                // The outer Content-Disposition names the whole file, besides the part's own file
                // name.
                content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment") { FileName = "\"site.e57\"" };
                return host.Client.PostAsync("ExternalScenes", content).Result;
            };
            Ok(chunk(new byte[] { 1, 2 }, 0));
            // A single byte claims the two-byte range 2–3, so it falls short and must not be used.
            Ok(chunk(new byte[] { 9 }, 2));
            // With only bytes 0–1 accepted, the file is incomplete and no scene is listed yet.
            Assert.Empty(host.Send("GET", "ExternalScenes").Json());
            // A full two-byte chunk for 2–3 completes the four bytes, and the scene appears.
            Ok(chunk(new byte[] { 3, 4 }, 2));
            string id = (string)host.Send("GET", "ExternalScenes").Json().Single()["Id"];
            // The reassembled file is 1,2,3,4, which shows the short chunk's 9 was dropped.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, host.Client.GetByteArrayAsync($"ExternalScenes/{id}").Result);
        }
    }

    // The scene list pages by offset and limit (Bootstrap-table's query), with the total before paging.
    [Fact]
    public void ExternalScenesArePagedByOffsetAndLimit()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            // Five scenes, S0 to S4, in the user's folder.
            for (int i = 0; i < 5; i++)
                Ok(host.Upload("ExternalScenes", $"s{i}.e57", new byte[] { 1 }, "Name", $"S{i}", "Folders", Call.FolderOf(host)));
            System.Func<string, string> page = query =>
            {
                // Sorted by Name ascending, so row order is S0…S4 before offset and limit apply.
                var json = host.Send("GET", "ExternalScenes?sort=Name&order=asc&" + query).Json();
                // Turns the answer into "total:names". total is the count before paging, rows is
                // the page itself.
                return json["total"] + ":" + string.Join(",", json["rows"].Select(r => (string)r["Name"]));
            };
            // offset 0, limit 2 gives S0,S1, with the total still 5.
            Assert.Equal("5:S0,S1", page("offset=0&limit=2"));
            // offset 1, limit 3 skips S0 and gives S1,S2,S3.
            Assert.Equal("5:S1,S2,S3", page("offset=1&limit=3"));
            // offset 4, limit 1 is the last row only.
            Assert.Equal("5:S4", page("offset=4&limit=1"));
        }
    }

    // Guides: a new guide with a new layout lands in the given folder, is listed, renamed (given a new layout) and deleted; a guide needs a folder.
    [Fact]
    public void NewGuideIsListed()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            // Without a Folder field the new guide is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, host.Send("POST", "Guides/New", "Name", "Fit", "LayoutOption", "new").StatusCode);
            Ok(host.Send("POST", "Guides/New", "Name", "Fit", "LayoutOption", "new", "Folder", Call.FolderOf(host)));
            // This fresh user has exactly one guide, so Single picks it.
            string id = (string)host.Send("GET", "Guides").Json().Single()["Id"];
            string layout;
            // Keeps the guide's layout id, so the edit below can be shown to assign a new one.
            using (var db = new ApplicationDbContext()) layout = db.GuideFiles.Single(g => g.Id == id).ProductionLayoutId;
            // Renaming with LayoutOption "new" also makes a fresh layout.
            Ok(host.Send("PUT", $"Guides/{id}", "Name", "Fit 2", "Folder", Call.FolderOf(host), "LayoutOption", "new"));
            Assert.Contains("Fit 2", host.Send("GET", $"Guides/{id}/info").Body());
            // The stored ProductionLayoutId differs from the one read before the edit.
            using (var db = new ApplicationDbContext()) Assert.NotEqual(layout, db.GuideFiles.Single(g => g.Id == id).ProductionLayoutId);
            // The guide is deleted by an Id form field, and the list is then empty.
            Ok(host.Send("DELETE", "Guides", "Id", id));
            Assert.Empty(host.Send("GET", "Guides").Json());
        }
    }

    // Scan data (the non-processed files of type ScanData): upload, list, rename, download, delete; each is handed on at its /NonProc address.
    [Fact]
    public void ScanDataUploadListDelete()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            // Stored as a non-processed file of DataType ScanData.
            Ok(host.Upload("ScanData", "room.pts", new byte[] { 7 }, "DataType", "ScanData", "UploadFolder", "Self"));
            string id = (string)host.Send("GET", "ScanData").Json().Single()["Id"];
            var renamed = host.Send("PUT", $"ScanData/{id}", "Name", "room2.pts");
            Ok(renamed);
            // HttpClient follows the redirect, so the response's RequestMessage holds the final
            // address: the rename ends at /NonProc/{id}.
            Assert.Equal($"/NonProc/{id}", renamed.RequestMessage.RequestUri.AbsolutePath);
            // The download returns the single uploaded byte.
            Assert.Equal(new byte[] { 7 }, host.Client.GetByteArrayAsync($"ScanData/{id}").Result);
            Ok(host.Send("DELETE", "ScanData", "Id", id));
            Assert.Empty(host.Send("GET", "ScanData").Json());
            // The ScanData upload route is handed on as well, ending at /NonProc/upload.
            Assert.Equal("/NonProc/upload", host.Upload("ScanData/upload", "hall.pts", new byte[] { 8 }, "DataType", "ScanData", "UploadFolder", "Self").RequestMessage.RequestUri.AbsolutePath);
        }
    }

    // 360 viewer: a package made from an uploaded image in the user's folder, downloaded and deleted; writing to the read-only Common folder
    // is refused, as is a download by a user without rights to the folder.
    [Fact]
    public void Viewer360PackageFromImage()
    {
        using (var host = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        {
            // The image is uploaded as a non-processed file in the user's own folder.
            var uploaded = host.Upload("NonProc", "site.jpg", new byte[] { 0xFF, 0xD8 }, "UploadFolder", "Self");
            Ok(uploaded);
            // The JSONPath "$..fileId" searches at any depth, so the nesting of the upload answer
            // does not matter.
            string image = uploaded.Json().SelectToken("$..fileId").ToString();
            // Fields for each image are named by prefix plus the image id, such as "x-" + id for
            // its x position; the name list ends with the Image id itself.
            string[] form = { "Name", "Site", "Image", image, "site-" + image, "A", "name-" + image, "N", "x-" + image, "1", "y-" + image, "2", "altitude-" + image, "0", "rotationx-" + image, "0", "rotationy-" + image, "0", "rotationz-" + image, "0" };
            string common;
            // The id of the Common folder, read the same way the server reads it.
            using (var db = new ApplicationDbContext()) common = DraroTra.Logic.FolderHelper.GetCommonFolderId(db);
            // Creating a package in the Common folder is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, host.Send("POST", "360Viewer/New", form.Concat(new[] { "Folder", common }).ToArray()).StatusCode);
            // The same form pointed at the user's own folder succeeds.
            Ok(host.Send("POST", "360Viewer/New", form.Concat(new[] { "Folder", Call.FolderOf(host) }).ToArray()));
            string id = (string)host.Send("GET", "360Viewer").Json().Single(v => (string)v["Name"] == "Site")["Id"];
            Assert.True(host.Client.GetByteArrayAsync($"360Viewer/{id}").Result.Length > 0);
            // A second uploader with no rights to the first user's folder may not download the
            // package.
            Assert.Equal(HttpStatusCode.Forbidden, other.Send("GET", $"360Viewer/{id}").StatusCode);
            // The owner deletes it by Id, and the owner's list is then empty.
            Ok(host.Send("DELETE", "360Viewer", "Id", id));
            Assert.Empty(host.Send("GET", "360Viewer").Json());
        }
    }

    // Library components: the category of an uploaded model (its ":Lib_Component" property) lists the model;
    // the categories include the choices file's entries.
    [Fact]
    public void LibraryComponentsByCategory()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            // The category name carries part of the UserId, so it is new in this run.
            string category = "Clamp" + host.UserId.Substring(0, 8);
            // The category is given as a recommendation named ":Lib_Component", in the indexed
            // Name/Value form.
            var uploaded = host.Upload("Models/upload", "clamp.stp", new byte[] { 1 }, "UploadFolder", "Self", "RendererRecommendation_Name_0", ":Lib_Component", "RendererRecommendation_Value_0", category);
            Ok(uploaded);
            // The new model's id, found at any depth of the upload answer.
            string model = uploaded.Json().SelectToken("$..id").ToString();
            using (var db = new ApplicationDbContext()) // the model as its finished conversion records it (no TPM server here)
            {
                // A finished model row, seeded directly so the category's model list has something
                // to read.
                db.ModelFiles.Add(new DraroTra.EFModels.FileConversion.ModelFile { Id = model, Name = "clamp", CreatedDate = System.DateTime.Now, ModifiedDate = System.DateTime.Now });
                db.SaveChanges();
                // The model's output folder; the model list reads it, and the row above alone is
                // not enough.
                Directory.CreateDirectory(Path.Combine("DraroTraTestData", "VRData", model)); // its output folder, which the model list reads
            }
            // The category's model list names the model.
            Assert.Contains(model, host.Send("GET", $"LibraryComponents/Categories/{category}/models").Body());
            // The same answer also parses as JSON and still contains the model.
            Assert.Contains(model, host.Send("GET", $"LibraryComponents/Categories/{category}/models").Json().ToString()); // JSON, as asked
            // The choices file lives under Properties/Upload, and the directory must exist before
            // the file is written.
            Directory.CreateDirectory(Path.Combine("DraroTraTestData", "Properties", "Upload"));
            // One entry, "Vice", followed by blank lines; the blank lines must not turn into
            // categories that break the list.
            File.WriteAllText(Path.Combine("DraroTraTestData", "Properties", "Upload", "LibraryComponent.txt"), "Vice\n\n");
            // The category list is a merge of categories from model properties and entries from
            // the choices file.
            string categories = host.Send("GET", "LibraryComponents/Categories").Body();
            Assert.Contains(category, categories);
            Assert.Contains("Vice", categories);
        }
    }

    // Material definitions: made, listed (searched, sorted, paged) and in the XML database, renamed and deleted by Admin; other roles are refused.
    [Fact]
    public void MaterialDefinitionLifecycle()
    {
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            // The uploader role may not create a definition.
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("POST", "MaterialDefinitions", "Name", "Steel").StatusCode);
            // Names carry the first eight characters of the UserId, so the search below matches
            // only this test's two definitions.
            Ok(admin.Send("POST", "MaterialDefinitions", "Name", "Steel" + admin.UserId.Substring(0, 8), "Refs", "st"));
            string id = (string)admin.Send("GET", "MaterialDefinitions").Json().Single(m => (string)m["Name"] == "Steel" + admin.UserId.Substring(0, 8))["Id"];
            Ok(admin.Send("POST", "MaterialDefinitions", "Name", "Brass" + admin.UserId.Substring(0, 8), "Refs", "br"));
            // The search matches Steel… and Brass…; sorting by Name descending gives Steel, Brass;
            // offset 1 with limit 1 leaves Brass.
            var page = admin.Send("GET", $"MaterialDefinitions?search={admin.UserId.Substring(0, 8)}&sort=Name&order=desc&offset=1&limit=1").Json();
            // "2:Brass…" shows that the total counts both search matches before paging.
            Assert.Equal("2:Brass" + admin.UserId.Substring(0, 8), page["total"] + ":" + string.Join(",", page["rows"].Select(r => (string)r["Name"])));
            // Renames Steel to Iron and sets the MAP_GLTF flag.
            Ok(admin.Send("PUT", $"MaterialDefinitions/{id}", "Name", "Iron" + admin.UserId.Substring(0, 8), "Refs", "st", "MAP_GLTF", "true"));
            // The XML material database already shows the new name.
            Assert.Contains("Iron" + admin.UserId.Substring(0, 8), admin.Send("GET", "MaterialDefinitions/MaterialDbXml").Body());
            Ok(admin.Send("DELETE", "MaterialDefinitions", "Id", id));
            // After the delete, the id is nowhere in the listing.
            Assert.DoesNotContain(id, admin.Send("GET", "MaterialDefinitions").Body());
        }
    }

    // ErrorTest: answers the status asked for (a redirect with Location); Internal throws, answered 500 and logged.
    [Fact]
    public void ErrorTestAnswersAskedStatus()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            // The route answers the status code given in its path; 418 has no named enum member,
            // so it is cast from the number.
            Assert.Equal((HttpStatusCode)418, host.Send("GET", "ErrorTest/418").StatusCode);
            // The 302 answer carries a Location of /models.
            Assert.Equal("/models", host.Send("GET", "ErrorTest/302").Headers.Location.ToString());
            // "Internal" makes the action throw, which is answered 500.
            Assert.Equal(HttpStatusCode.InternalServerError, host.Send("GET", "ErrorTest/Internal").StatusCode);
            // The newest logged event, the one with the highest Id, holds the failing path in
            // SuppliedData. This relies on the exception being the last thing logged.
            using (var db = new ApplicationDbContext()) Assert.Contains("ErrorTest/Internal", db.LoggedEvents.OrderByDescending(e => e.Id).First().SuppliedData);
        }
    }
}
