/*
 * Tests the web API end to end through ApiHost, one in-process host per signed-in user and role.
 * Each test builds its own hosts in using blocks and seeds state straight through
 * ApplicationDbContext and FolderHelper, or under DraroTraTestData on disk. It then sends requests
 * with Send and checks status codes, raw bytes or parsed JSON. Host must run before Model, because
 * Model places the new model in the folder that Host ensures. SignInApiTests runs its checks in a
 * second AppDomain and passes back either null or the text of the first exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;
using Newtonsoft.Json.Linq;
using Xunit;

// Models and the routes the client libraries call: /Models, /BinaryModels, /Output, /InputFiles, /Metadata,
// /Slices, /QrCodes, /WebViewer, /NonProc, /ClientApp, sign-in, TPM job status, through ApiHost.
public class ModelsApiTests
{
    // A signed-in user with the own folder the app gives every user (DatabaseIntegrityHelper, UserProfileHelper).
    static ApiHost Host(string role)
    {
        // The role string decides what the host's user may do. The later tests rely on "Admin" and
        // "CadFileUploader" behaving differently.
        var host = new ApiHost(role);
        // The folder must exist before Model runs, because Model looks it up with GetUserFolderId
        // when it places the model.
        using (var db = new ApplicationDbContext()) FolderHelper.EnsureFolderForUser(db, host.UserId);
        return host;
    }

    // A converted model as the TPM callback leaves it: .bin, thumbnail and glTF under DataDir\VRData\{id}, in the user's folder.
    static string Model(ApiHost host)
    {
        // A fresh GUID keeps every test's model and data folder apart. The path is relative, so it
        // resolves against the current directory.
        string id = Guid.NewGuid().ToString(), dir = Path.Combine("DraroTraTestData", "VRData", id);
        Directory.CreateDirectory(dir);
        // Each file holds four bytes: 1, 2, 3 and the first letter of its extension ('b' for bin,
        // 'p' for png, 'g' for glb). The tests can then tell from the last byte which file a route
        // served.
        foreach (string ext in new[] { "bin", "png", "glb" }) File.WriteAllBytes(Path.Combine(dir, "m." + ext), new byte[] { 1, 2, 3, (byte)ext[0] });
        using (var db = new ApplicationDbContext())
        {
            // FileSize is 4 to match the four bytes written above.
            db.ModelFiles.Add(new ModelFile { Id = id, Name = "m", FileSize = 4, CreatedDate = DateTime.Now, ModifiedDate = DateTime.Now });
            // This single row (part p, instance p1, Name Mass) is what the metadata and part
            // routes return in the later tests.
            db.ModelMetadata.Add(new ModelMetadataEntries { ModelId = id, Part = "p", PartInstance = "p1", Category = "c", Name = "Mass", Value = "3" });
            db.SaveChanges();
            // The model goes into the owner's folder only, so a second user without access to that
            // folder is refused with 403.
            FolderHelper.SetAsFolderContent(db, id, new[] { FolderHelper.GetUserFolderId(db, host.UserId) });
        }
        return id;
    }

    static HttpResponseMessage Send(ApiHost host, HttpMethod method, string path, HttpContent content = null)
    {
        // Content may be null, as it is for GETs and bodiless POSTs such as
        // TPM/UpdateAllConversionLogs.
        var request = new HttpRequestMessage(method, path) { Content = content };
        // Asking for JSON makes the list and info routes answer in a form that JToken.Parse can
        // read.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The call blocks on .Result and does not check the status; each caller asserts what it
        // expects.
        return host.Client.SendAsync(request).Result;
    }

    /// <summary>
    /// Returns an empty string when the response has no content, so string assertions still run.
    /// </summary>
    static string Body(HttpResponseMessage r) { return r.Content == null ? "" : r.Content.ReadAsStringAsync().Result; }
    /// <summary>
    /// Fails with the request URI and status in the message, so a failed download names the route
    /// that failed.
    /// </summary>
    static byte[] Bytes(HttpResponseMessage r) { Assert.True(r.StatusCode == HttpStatusCode.OK, r.RequestMessage.RequestUri + " " + r.StatusCode); return r.Content.ReadAsByteArrayAsync().Result; }
    /// <summary>
    /// kv alternates name and value. Form("Id", id, "DeleteExp", "false") gives two pairs, and a
    /// trailing odd element is dropped because kv.Length / 2 rounds down.
    /// </summary>
    static FormUrlEncodedContent Form(params string[] kv) { return new FormUrlEncodedContent(Enumerable.Range(0, kv.Length / 2).Select(i => new KeyValuePair<string, string>(kv[2 * i], kv[2 * i + 1]))); }

    /// <summary>
    /// Builds one chunk of a chunked upload. Every chunk of one upload shares the same StartTime,
    /// and the file part carries its byte range. For example, from 0, to 2, length 6 sends "bytes
    /// 0-2/6".
    /// </summary>
    static MultipartFormDataContent Chunk(string start, byte[] data, long from, long to, long length, params string[] kv)
    {
        // StartTime comes first; extra name/value fields are added after it in kv order.
        var form = new MultipartFormDataContent { { new StringContent(start), "StartTime" } };
        for (int i = 0; i < kv.Length; i += 2) form.Add(new StringContent(kv[i + 1]), kv[i]);
        var file = new ByteArrayContent(data);
        // Name and file name are quoted as browsers send them in a multipart Content-Disposition.
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"files[]\"", FileName = "\"chunked.stp\"" };
        // The range is inclusive, so 3 to 5 covers three bytes, whatever the body actually holds.
        file.Headers.ContentRange = new ContentRangeHeaderValue(from, to, length);
        form.Add(file);
        return form;
    }

    // A model's file, info, thumbnail, glTF, metadata, tags, renderer recommendations and edit, for its owner.
    [Fact]
    public void OwnerReadsAndEditsModel()
    {
        using (var host = Host("CadFileUploader"))
        {
            string id = Model(host);
            // Models/{id} and BinaryModels/{id} both serve the .bin file, which ends in 'b'.
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'b' }, Bytes(Send(host, HttpMethod.Get, "Models/" + id)));
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'b' }, Bytes(Send(host, HttpMethod.Get, "BinaryModels/" + id)));
            // The thumbnail is the .png, ending in 'p'; the initial glTF is the .glb, ending in
            // 'g'.
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'p' }, Bytes(Send(host, HttpMethod.Get, "Models/" + id + "/Thumbnail")));
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'g' }, Bytes(Send(host, HttpMethod.Get, "WebViewer/InitialGltf/" + id)));
            // $..Name takes the first Name anywhere in the JSON, here the seeded Mass row.
            Assert.Equal("Mass", JToken.Parse(Body(Send(host, HttpMethod.Get, "Metadata/" + id))).SelectToken("$..Name").ToString());
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Get, "Models/" + id + "/Tags").StatusCode);

            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Put, "Models/" + id, Form("Name", "renamed")).StatusCode);
            // Pairs are numbered by suffix; _0 pairs the name Colour with the value Red.
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Post, "Models/" + id + "/RendererRecommendations", Form("RendererRecommendation_Name_0", "Colour", "RendererRecommendation_Value_0", "Red")).StatusCode);
            // The info route answers with an array; [0] is the one model asked for.
            var info = JToken.Parse(Body(Send(host, HttpMethod.Get, "Models/" + id + "/info")))[0];
            Assert.Equal("renamed", info["Name"].ToString());
            // The owner's permission on a model in their own folder is reported as ReadWrite.
            Assert.Equal("ReadWrite", info["Permission"].ToString());
            Assert.Contains("Red", Body(Send(host, HttpMethod.Get, "BinaryModels/" + id + "/RendererRecommendations")));
            Assert.Contains(id, Body(Send(host, HttpMethod.Get, "BinaryModels")));
        }
    }

    // The model list (a user's and an admin's) keeps a model whose data folder is not on disk yet; asked for a source
    // format that no model was converted from (ReqSourceExtPartFormat), it lists none.
    [Fact]
    public void ModelListKeepsModelWithoutDataFolderAndFiltersBySourceFormat()
    {
        using (var host = Host("CadFileUploader"))
        using (var admin = Host("Admin"))
        {
            string id = Model(host);
            // Deletes the data folder after the model row and its folder entry are stored, which
            // leaves the model with no files on disk.
            Directory.Delete(Path.Combine("DraroTraTestData", "VRData", id), true);
            // The owner and an Admin must see the same result.
            foreach (var h in new[] { host, admin })
            {
                Assert.Contains(id, Body(Send(h, HttpMethod.Get, "Models")));
                // Model stores no conversion log for the model, and the filtered list must leave
                // it out.
                Assert.DoesNotContain(id, Body(Send(h, HttpMethod.Get, "Models?ReqSourceExtPartFormat=true")));
            }
        }
    }

    // A model edit keeps a renderer recommendation numbered at or above the form's field count (rows removed client-side),
    // and an edit without a Name keeps the model's name.
    [Fact]
    public void ModelEditKeepsPairNumberedAboveFieldCount()
    {
        using (var host = Host("CadFileUploader"))
        {
            string id = Model(host);
            // The form has two fields, and the pair is numbered 2, equal to that count. The form
            // also has no Name.
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Put, "Models/" + id, Form("RendererRecommendation_Name_2", "Colour", "RendererRecommendation_Value_2", "Blue")).StatusCode);
            Assert.Contains("Blue", Body(Send(host, HttpMethod.Get, "BinaryModels/" + id + "/RendererRecommendations")));
            // "m" is the name Model gave it, so the edit without Name left it unchanged.
            using (var db = new ApplicationDbContext()) Assert.Equal("m", db.ModelFiles.Find(id).Name);
        }
    }

    // Folder permissions: another uploader can neither read (file, info, part metadata) nor delete the model; a missing or malformed id is 404.
    [Fact]
    public void ModelsOfOtherUsersAndMissingIdsAreRefused()
    {
        using (var owner = Host("CadFileUploader"))
        using (var other = Host("CadFileUploader"))
        {
            string id = Model(owner);
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, HttpMethod.Get, "Models/" + id).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, HttpMethod.Get, "Models/" + id + "/info").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, HttpMethod.Get, "Metadata/" + id).StatusCode);
            // These suffixes use the seeded part p and instance p1, so each refusal comes from
            // permission and not from an unknown part.
            foreach (string part in new[] { "/p1", "/part/p", "/partinstance/p1" })
                Assert.Equal(HttpStatusCode.Forbidden, Send(other, HttpMethod.Get, "Models/" + id + part).StatusCode);
            // The same route answers the owner with the metadata, which shows the other user's 403
            // is about access.
            Assert.Contains("Mass", Body(Send(owner, HttpMethod.Get, "Models/" + id + "/p1")));
            Assert.DoesNotContain(id, Body(Send(other, HttpMethod.Get, "Models")));
            // The response is not checked; the next line shows the model survived the other user's
            // delete.
            Send(other, HttpMethod.Delete, "Models", Form("Id", id));
            Assert.Equal(HttpStatusCode.OK, Send(owner, HttpMethod.Get, "Models/" + id + "/info").StatusCode);
            // The cases are: an unknown GUID, an id that is not a GUID, info for an unknown model,
            // an unknown output id, and an fbx output the model never had. All must be 404.
            foreach (string path in new[] { "Models/" + Guid.NewGuid(), "Models/not-a-guid", "Models/" + Guid.NewGuid() + "/info", "Output/" + Guid.NewGuid(), "Output/" + id + "/fbx" })
                Assert.Equal(HttpStatusCode.NotFound, Send(owner, HttpMethod.Get, path).StatusCode);
        }
    }

    // PUT /Models (edit many) by an Admin moves a model into the Common folder, where other users may read it.
    [Fact]
    public void ModelMovedToCommonFolderIsReadableByOthers()
    {
        using (var admin = Host("Admin"))
        using (var other = Host("CadFileUploader"))
        {
            string id = Model(admin), common;
            using (var db = new ApplicationDbContext()) common = FolderHelper.GetCommonFolderId(db);
            // Checked before the move, so the later success can only come from the Common folder.
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, HttpMethod.Get, "Models/" + id).StatusCode);
            // ChangeFolder "true" with Folders set to the Common id moves the model instead of
            // leaving it where it was.
            Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Put, "Models", Form("Id", id, "Folders", common, "ChangeFolder", "true")).StatusCode);
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'b' }, Bytes(Send(other, HttpMethod.Get, "Models/" + id)));
        }
    }

    // DELETE /Models by its owner removes the model and its folder entry.
    [Fact]
    public void OwnerDeletesModel()
    {
        using (var host = Host("CadFileUploader"))
        {
            string id = Model(host);
            // The body starts with a count of deleted models; one id gives "Deleted 1 Models".
            Assert.StartsWith("Deleted 1 Models", Body(Send(host, HttpMethod.Delete, "Models", Form("Id", id))));
            Assert.Equal(HttpStatusCode.NotFound, Send(host, HttpMethod.Get, "Models/" + id + "/info").StatusCode);
            // Checks the database directly, since the API no longer finds the model.
            using (var db = new ApplicationDbContext()) Assert.False(db.FolderContents.Any(a => a.ContentId == id));
        }
    }

    // DELETE /Models with DeleteExp=false removes the model but keeps the experience made from it.
    [Fact]
    public void ModelDeleteWithDeleteExpFalseKeepsExperience()
    {
        using (var host = Host("CadFileUploader"))
        {
            string id = Model(host), exp = Guid.NewGuid().ToString();
            using (var db = new ApplicationDbContext())
            {
                db.ExperienceFiles.Add(new ExperienceFile { Id = exp, Name = "walk", Type = "DesignReview", CreatedDate = DateTime.Now, ModifiedDate = DateTime.Now });
                // The experience is tied to the model only through this ModelExperiences row.
                db.ModelExperiences.Add(new ModelExperience { ModelId = id, ExperienceId = exp });
                db.SaveChanges();
            }
            Assert.StartsWith("Deleted 1 Models", Body(Send(host, HttpMethod.Delete, "Models", Form("Id", id, "DeleteExp", "false"))));
            // The experience row must still exist after the model is gone.
            using (var db = new ApplicationDbContext()) Assert.True(db.ExperienceFiles.Any(e => e.Id == exp));
        }
    }

    // POST /Models/upload in chunks: a chunk whose body does not fill its Content-Range is not counted; once the
    // file is whole it is kept, its model placed, and the user's options recorded (UserSuppliedOptions, job status).
    [Fact]
    public void ChunkedUploadAssemblesFile()
    {
        using (var host = Host("Admin"))
        {
            // The one StartTime value ties the three chunks below to a single upload.
            string start = Guid.NewGuid().ToString();
            string[] options = { "UseCustomOptions", "true", "Options", "-quality high" };
            // Three bytes fill the range 0-2 of 6, so the file is not yet whole and id is null.
            // Spaces are removed so the match does not depend on JSON formatting.
            Assert.Contains("\"id\":null", Body(Send(host, HttpMethod.Post, "Models/upload", Chunk(start, new byte[] { 1, 2, 3 }, 0, 2, 6, options))).Replace(" ", ""));
            // This chunk claims bytes 3-5 but carries one byte, so it must not be counted and id
            // stays null.
            Assert.Contains("\"id\":null", Body(Send(host, HttpMethod.Post, "Models/upload", Chunk(start, new byte[] { 4 }, 3, 5, 6, options))).Replace(" ", ""));
            // The same range sent again with three bytes makes 3 + 3 = 6 bytes, which completes
            // the file.
            string body = Body(Send(host, HttpMethod.Post, "Models/upload", Chunk(start, new byte[] { 4, 5, 6 }, 3, 5, 6, options)));
            string id = JToken.Parse(body).SelectToken("$..id").ToString();
            // Searches all of InputData for a chunked.stp whose bytes are exactly 1 to 6. A
            // counted short chunk would have left different bytes.
            Assert.Contains(Directory.GetFiles(Path.Combine("DraroTraTestData", "InputData"), "chunked.stp", SearchOption.AllDirectories), f => File.ReadAllBytes(f).SequenceEqual(new byte[] { 1, 2, 3, 4, 5, 6 }));
            Assert.Contains("-quality high", Body(Send(host, HttpMethod.Get, "Models/" + id + "/UserSuppliedOptions")));
            // A URL-encoded form is not multipart, so the upload route answers 415.
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, Send(host, HttpMethod.Post, "Models/upload", Form("a", "b")).StatusCode);
        }
    }
    // Output files by model and type and by id, slice outputs, and the QR codes of a slice and of a model's deep link.
    [Fact]
    public void OutputsSlicesAndQrCodes()
    {
        using (var host = Host("CadFileUploader"))
        using (var other = Host("CadFileUploader"))
        {
            // The slice id is made from the model id. Both outputs point at the absolute path of
            // the model's glb.
            string id = Model(host), slice = "S-" + id, path = Path.GetFullPath(Path.Combine("DraroTraTestData", "VRData", id, "m.glb"));
            // Registers the glb as the model's fbx output, so Output/{id}/fbx serves bytes ending
            // in 'g'.
            FileConversionHelper.SaveModelOutputFileInfo(id, "out", path, "fbx");
            FileConversionHelper.SaveModelSliceOutputFileInfo(id, "slice", path, "glb", slice);
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'g' }, Bytes(Send(host, HttpMethod.Get, "Output/" + id + "/fbx")));
            // The slice's output list gives the output id that Output/{id} and the deep link use
            // below.
            string outputId = JToken.Parse(Body(Send(host, HttpMethod.Get, "Slices/Outputs/" + slice)))[0]["Id"].ToString();
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'g' }, Bytes(Send(host, HttpMethod.Get, "Output/" + outputId)));
            // Only the first four bytes are compared, against the PNG signature 0x89 'P' 'N' 'G'.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Bytes(Send(host, HttpMethod.Get, "Slices/" + slice + "/QrCode/PNG")).Take(4));
            Assert.Contains("<svg", Body(Send(host, HttpMethod.Get, "QrCodes/CreateDeeplinkUrl/SVG?model=" + id + "&output=" + outputId)));
            // TIFF is not one of the accepted image formats, so the request is a bad request.
            Assert.Equal(HttpStatusCode.BadRequest, Send(host, HttpMethod.Get, "QrCodes/CreateDeeplinkUrl/TIFF?model=" + id).StatusCode);

            // For another user the slice list is empty rather than refused, and the slice QR code
            // is 404. The model's deep link and its output are 403.
            Assert.Equal("[]", Body(Send(other, HttpMethod.Get, "Slices/Outputs/" + slice)));
            Assert.Equal(HttpStatusCode.NotFound, Send(other, HttpMethod.Get, "Slices/" + slice + "/QrCode/PNG").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, HttpMethod.Get, "QrCodes/CreateDeeplinkUrl/PNG?model=" + id).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, HttpMethod.Get, "Output/" + id + "/fbx").StatusCode);
        }
    }

    // TPM job status: from the conversion log (001), from TPM (007), and all open logs brought up to date for the
    // service's timer (011), a job TPM has not reported processed left open; 503 while TPM does not answer; 404 for an unknown job.
    [Fact]
    public void JobStatusFromConversionLogAndTpm()
    {
        using (var host = Host("CadFileUploader"))
        {
            string id = Model(host), log = "FileConversion/JobStatusFromConversionLog/";
            // Points TPM at port 1 on the loopback, where the test expects no answer, so the bulk
            // update reports 503.
            Environment.SetEnvironmentVariable("TPM_PORT_SERVER", "1@127.0.0.1");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, Send(host, HttpMethod.Post, "TPM/UpdateAllConversionLogs").StatusCode);
            // The fake TPM master is read for its Port once started. The finally restores
            // TPM_PORT_SERVER to ApiHost.TpmPortServer, so later tests reach the host's usual TPM
            // even if an assertion fails.
            using (var tpm = new TpmMaster.TpmMasterServer(0, "TpmJobs"))
            try
            {
                // The setting takes the form port@host, here the fake server's port on the
                // loopback.
                Environment.SetEnvironmentVariable("TPM_PORT_SERVER", tpm.Port + "@127.0.0.1");
                int job, next;
                // Two jobs are submitted straight to TPM. The tuple assigns the first id to job
                // and the second to next.
                using (var socket = new DraroTra.Logic.TpmSocket.SocketConnectionToTpm())
                    (job, next) = (socket.SubmitJobDirect("Proc", "in.stp", "", null), socket.SubmitJobDirect("Proc", "in.stp", "", null));
                // Only the first job gets a conversion log at this point.
                FileConversionHelper.CreateFileConversionLog(DateTime.Now, Guid.NewGuid().ToString(), id, job, "Proc", "", "", null, "");
                // Completed stays null while TPM has not finished the job.
                Assert.True(JToken.Parse(Body(Send(host, HttpMethod.Get, log + job)))[0]["Completed"].Type == JTokenType.Null);
                // No log has job number int.MaxValue, so the route answers 404.
                Assert.Equal(HttpStatusCode.NotFound, Send(host, HttpMethod.Get, log + int.MaxValue).StatusCode);
                tpm.Finish(job, "Completed", "converted");
                // Tpm/JobStatus asks TPM itself and not the conversion log.
                Assert.Equal("Completed", JToken.Parse(Body(Send(host, HttpMethod.Get, "Tpm/JobStatus/" + job)))[0]["Status"].ToString());
                FileConversionHelper.CreateFileConversionLog(DateTime.Now, Guid.NewGuid().ToString(), id, next, "Proc", "", "", null, "");
                // The bulk update runs while next is still unfinished at TPM, so the following
                // check expects its log to stay open.
                Assert.StartsWith("Updated", Body(Send(host, HttpMethod.Post, "TPM/UpdateAllConversionLogs")));
                Assert.True(JToken.Parse(Body(Send(host, HttpMethod.Get, log + next)))[0]["Completed"].Type == JTokenType.Null);
                tpm.Finish(next, "Failed", "no licence");
                // Once TPM reports next as Failed, a second update must copy the failure text into
                // the log's Error.
                Body(Send(host, HttpMethod.Post, "TPM/UpdateAllConversionLogs"));
                Assert.Equal("no licence", JToken.Parse(Body(Send(host, HttpMethod.Get, log + next)))[0]["Error"].ToString());
                // A job report longer than one read comes back whole over the master connection.
                tpm.Finish(next, "Failed", new string('e', 9000));
                // SpinUntil waits up to 10 seconds for the master connection. The reply to
                // getJobDetails must hold all 9000 characters of the report followed by ';'.
                using (var master = new DraroTra.Logic.TpmSocket.SocketToMaster(new DraroTra.Logic.TpmSocket.Models.Settings()))
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => master.IsConnected, 10000) && master.SendMessageString("getJobDetails" + next).Contains(new string('e', 9000) + ";"));
            }
            finally { Environment.SetEnvironmentVariable("TPM_PORT_SERVER", ApiHost.TpmPortServer); }
        }
    }
    /// <summary>
    /// Like Chunk but with a single whole part: text becomes the file body with the given file
    /// name, and no Content-Range is sent.
    /// </summary>
    static MultipartFormDataContent Upload(string name, string text, params string[] kv)
    {
        var form = new MultipartFormDataContent();
        for (int i = 0; i < kv.Length; i += 2) form.Add(new StringContent(kv[i + 1]), kv[i]);
        var file = new StringContent(text);
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"files[]\"", FileName = "\"" + name + "\"" };
        form.Add(file);
        return form;
    }

    // Metadata uploaded as CSV (Models/UploadData) for a user with both upload roles, refused with only one.
    [Fact]
    public void MetadataUploadNeedsBothUploaderRoles()
    {
        using (var host = Host("Admin"))
        using (var cad = Host("CadFileUploader"))
        {
            // The header names the columns the route reads. The one row puts Length = 12 on part
            // bolt, instance bolt1.
            string id = Model(host), csv = "PartId,PartInstanceId,CategoryName,ItemName,ItemValue\nbolt,bolt1,Physical,Length,12\n";
            // The CadFileUploader host is refused, while the Admin host on the next line is
            // expected to pass.
            Assert.Equal(HttpStatusCode.Forbidden, Send(cad, HttpMethod.Post, "Models/UploadData/" + id, Upload("m.csv", csv, "ExistingDataRadio", "removeexisting")).StatusCode);
            // "removeexisting" drops the seeded Mass row, which is why the first Name read back
            // below is Length.
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Post, "Models/UploadData/" + id, Upload("m.csv", csv, "ExistingDataRadio", "removeexisting")).StatusCode);
            Assert.Equal("Length", JToken.Parse(Body(Send(host, HttpMethod.Get, "Metadata/" + id))).SelectToken("$..Name").ToString());
            Assert.Contains("Length", Body(Send(host, HttpMethod.Get, "Models/" + id + "/bolt1")));
            // The same instance's metadata is reached through both the Models and BinaryModels
            // routes.
            Assert.Contains("Length", Body(Send(host, HttpMethod.Get, "BinaryModels/" + id + "/partinstance/bolt1")));
        }
    }

    // Non-processed files: upload, list, download, edit, link to a model (both directions) and delete.
    [Fact]
    public void NonProcFileLifecycle()
    {
        using (var host = Host("CadFileUploader"))
        {
            string model = Model(host);
            // "Self" places the upload in the user's own folder. The response names the new file
            // as fileId.
            string id = JToken.Parse(Body(Send(host, HttpMethod.Post, "NonProc/upload", Upload("notes.txt", "hello", "UploadFolder", "Self")))).SelectToken("$..fileId").ToString();
            Assert.Contains(id, Body(Send(host, HttpMethod.Get, "NonProc")));
            // Downloading gives back the uploaded text unchanged.
            Assert.Equal("hello", Body(Send(host, HttpMethod.Get, "NonProc/" + id)));
            // One PUT both renames the file and links it to the model.
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Put, "NonProc/" + id, Form("Name", "renamed.txt", "Model", model)).StatusCode);
            Assert.Contains(model, Body(Send(host, HttpMethod.Get, "NonProc/" + id + "/AssociatedModels")));
            Assert.Contains("renamed.txt", Body(Send(host, HttpMethod.Get, "Models/" + model + "/AssociatedNonProcFiles")));
            // After the delete, downloading the same id must give 404.
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Delete, "NonProc", Form("Id", id)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(host, HttpMethod.Get, "NonProc/" + id).StatusCode);
        }
    }

    // External directories of non-processed files (Admins): saved, listed, rescanned into the Common folder with a
    // count per data type; other roles are refused.
    [Fact]
    public void NonProcExternalDirectoriesRescan()
    {
        using (var admin = Host("Admin"))
        using (var user = Host("CadFileUploader"))
        {
            // Format "N" gives a GUID without hyphens. The full path is used because the listing
            // below is matched on exactly this Path.
            string name = Guid.NewGuid().ToString("N"), dir = Path.GetFullPath(Path.Combine("DraroTraTestData", name));
            Directory.CreateDirectory(dir);
            // One pdf, so both the directory's FileCount and the rescan's Document count should be
            // 1.
            File.WriteAllText(Path.Combine(dir, name + ".pdf"), "pdf");
            Assert.Equal(HttpStatusCode.Forbidden, Send(user, HttpMethod.Post, "NonProc/ExternalDirectories", Form("ExternalDirectory_DataType_0", "Document", "ExternalDirectory_Path_0", dir)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Post, "NonProc/ExternalDirectories", Form("ExternalDirectory_DataType_0", "Document", "ExternalDirectory_Path_0", dir)).StatusCode);
            // Single also asserts that the directory was saved only once.
            Assert.Equal(1, (int)JToken.Parse(Body(Send(admin, HttpMethod.Get, "NonProc/ExternalDirectories"))).Single(d => d["Path"].ToString() == dir)["FileCount"]);
            // Only checks that the listing accepts offset and limit.
            Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Get, "NonProc/ExternalDirectories?offset=0&limit=1").StatusCode);
            // RemoveNotFound "false" leaves existing entries alone while new files are added.
            string summary = Body(Send(admin, HttpMethod.Post, "NonProc/RescanExternalDirectories", Form("RemoveNotFound", "false")));
            Assert.Contains("Added 1 new Document entries", summary);
            Assert.Contains("Added 0 new ScanData entries", summary);
            var file = JToken.Parse(Body(Send(admin, HttpMethod.Get, "NonProc"))).Single(f => f["Name"].ToString() == name + ".pdf");
            // Rescanned files land in the Common folder, which is why the plain uploader can read
            // it on the next line.
            Assert.Equal("Common", file["Folder"].ToString());
            Assert.Equal("pdf", Body(Send(user, HttpMethod.Get, "NonProc/" + file["Id"])));
        }
    }

    // The model list checksum changes with the list; default renderer recommendations are added, edited and deleted by Admins;
    // BinaryModels' upload and delete hand on to /Models.
    [Fact]
    public void ChecksumDefaultsAndBinaryModelsUploadDelete()
    {
        using (var host = Host("Admin"))
        {
            // The checksum is taken before the model exists. The "N" prefix and GUID keep the
            // default's name unique across runs.
            string before = Body(Send(host, HttpMethod.Get, "Models/Checksum")), name = "N" + Guid.NewGuid().ToString("N");
            string id = Model(host);
            Assert.NotEqual(before, Body(Send(host, HttpMethod.Get, "Models/Checksum")));
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Post, "Models/DefaultRendererRecommendation", Form("Name", name, "Value", "On")).StatusCode);
            // The default's Id is found by its unique name for the edit and delete below.
            string rr = JToken.Parse(Body(Send(host, HttpMethod.Get, "Models/DefaultRendererRecommendations"))).Single(r => r["Name"].ToString() == name)["Id"].ToString();
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Post, "Models/EditDefaultRendererRecommendation", Form("Id", rr, "Name", name, "Value", "Off")).StatusCode);
            Assert.Contains("Off", Body(Send(host, HttpMethod.Get, "Models/DefaultRendererRecommendations")));
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Post, "Models/DeleteDefaultRendererRecommendation", Form("Id", rr)).StatusCode);
            Assert.DoesNotContain(name, Body(Send(host, HttpMethod.Get, "Models/DefaultRendererRecommendations")));

            // A single-part upload through BinaryModels; its body is expected to carry jobId -1.
            Assert.Contains("\"jobId\":-1", Body(Send(host, HttpMethod.Post, "BinaryModels/Upload", Upload("b.stp", "abc"))).Replace(" ", ""));
            Assert.StartsWith("Deleted 1 Models", Body(Send(host, HttpMethod.Post, "BinaryModels/DeleteModel", Form("Id", id))));
            // Deleting through BinaryModels also removes the model's data folder from disk.
            Assert.False(Directory.Exists(Path.Combine("DraroTraTestData", "VRData", id)));
        }
    }

    // Client app preferences: an Admin adds, reads by client type, edits and deletes them; a duplicate is 409; other roles are refused.
    [Fact]
    public void ClientAppPreferencesForAdminsOnly()
    {
        using (var admin = Host("Admin"))
        using (var user = Host("CadFileUploader"))
        {
            // A fresh client type keeps this test's preferences apart from any others, so the list
            // below has only its own rows.
            string type = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Post, "ClientApp/Preferences/Add", Form("ClientType", type, "Name", "Units", "Value", "mm")).StatusCode);
            // Same client type and Name with a different Value is still a duplicate.
            Assert.Equal(HttpStatusCode.Conflict, Send(admin, HttpMethod.Post, "ClientApp/Preferences/Add", Form("ClientType", type, "Name", "Units", "Value", "in")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(user, HttpMethod.Post, "ClientApp/Preferences/Add", Form("ClientType", type, "Name", "X", "Value", "1")).StatusCode);
            // Reading is open to the non-Admin user; [0] is the one preference added.
            string id = JToken.Parse(Body(Send(user, HttpMethod.Get, "ClientApp/" + type + "/Preferences")))[0]["Id"].ToString();
            Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Post, "ClientApp/Preferences/Edit", Form("Id", id, "ClientType", type, "Name", "Units", "Value", "cm")).StatusCode);
            Assert.Contains("cm", Body(Send(user, HttpMethod.Get, "ClientApp/" + type + "/Preferences")));
            Assert.Equal(HttpStatusCode.OK, Send(admin, HttpMethod.Post, "ClientApp/Preferences/Delete", Form("Id", id)).StatusCode);
            // After the delete the client type's list is empty.
            Assert.Equal("[]", Body(Send(user, HttpMethod.Get, "ClientApp/" + type + "/Preferences")));
        }
    }

    // Input files are downloadable by Admins only (AllowDownloadInputData).
    [Fact]
    public void InputFileForAdminsOnly()
    {
        using (var admin = Host("Admin"))
        using (var user = Host("CadFileUploader"))
        {
            // The plain user uploads a whole file in one part; the response's id is the new model.
            string model = JToken.Parse(Body(Send(user, HttpMethod.Post, "Models/upload", Upload("in.stp", "solid")))).SelectToken("$..id").ToString();
            string input;
            // The conversion log links the model as output to its input file. Single also asserts
            // there is exactly one such log.
            using (var db = new ApplicationDbContext()) input = db.ConversionLogs.Single(a => a.OutputFileId == model).InputFileId;
            Assert.Equal("solid", Body(Send(admin, HttpMethod.Get, "InputFiles/" + input)));
            // The non-Admin user gets 404, not 403, for the same input file.
            Assert.Equal(HttpStatusCode.NotFound, Send(user, HttpMethod.Get, "InputFiles/" + input).StatusCode);
        }
    }

    // Web viewer: optimised glTF and output results of a viewer connection, and the TPM job notices pushed to that
    // connection through the hub.
    [Fact]
    public void WebViewerResultsAndJobNotices()
    {
        using (var host = Host("CadFileUploader"))
        {
            string model = Model(host);
            var calls = new List<string>();
            // Connects in process to webViewerHub as the "viewer" principal. Every call the server
            // makes to this client adds its method name to calls.
            var hub = Microsoft.AspNet.SignalR.LocalHubConnection.Connect("webViewerHub", new Microsoft.AspNet.SignalR.ServerRequest(new Uri("http://127.0.0.1/signalr"),
                new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity("viewer"), new string[0])), (method, args) => calls.Add(method)).Result;
            // The connection id names the web viewer's temporary folder, so files written here
            // belong to this connection.
            string conn = hub.ConnectionId, temp = Path.Combine("DraroTraTestData", "Temp", "WebViewer", conn);
            Directory.CreateDirectory(Path.Combine(temp, "Output", "STEP"));
            File.WriteAllText(Path.Combine(temp, "opt.glb"), "glb");
            File.WriteAllText(Path.Combine(temp, "Output", "STEP", "r.stp"), "step");
            // The optimised glTF route returns opt.glb from the connection's folder.
            Assert.Equal("glb", Body(Send(host, HttpMethod.Get, "WebViewer/OptimizedGltf/" + model + "/" + conn)));
            // The results route reads Output/STEP under the connection's folder, using the format
            // from the URL.
            Assert.Equal("step", Body(Send(host, HttpMethod.Get, "WebViewer/Results/" + model + "/" + conn + "/STEP")));
            // OutputId carries the connection id, which tells the notice which viewer to call.
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Post, "WebViewer/OptimizationJobCompleted", Form("JobId", "5", "OutputId", conn, "Status", "Ok")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Post, "WebViewer/OutputJobCompleted/STEP", Form("JobId", "6", "OutputId", conn, "OutputFormat", "STEP")).StatusCode);
            // TPM's XML notice begins with an XML declaration.
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Post, "WebViewer/OptimizationJobCompleted", new StringContent("<?xml version=\"1.0\"?><OptimizationJob><JobId>7</JobId><OutputId>" + conn + "</OutputId></OptimizationJob>", System.Text.Encoding.UTF8, "application/xml")).StatusCode);
            // These calls show the notices reached the hub connection.
            Assert.Contains("loadOptGltf", calls);
            Assert.Contains("downloadResults", calls);
        }
    }

    // QR code image targets: created in the user's folder for a model, read back with their renderer
    // recommendations, edited and deleted; a missing name is refused.
    [Fact]
    public void QrCodeImageTargetLifecycle()
    {
        using (var host = Host("CadFileUploader"))
        {
            string model = Model(host), folder;
            // The image target is created in the user's own folder.
            using (var db = new ApplicationDbContext()) folder = FolderHelper.GetUserFolderId(db, host.UserId);
            // The form has a folder and a model but no Name, so it is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(host, HttpMethod.Post, "QrCodes/ImageTargets", Form("Folder", folder, "Model", model)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Post, "QrCodes/ImageTargets", Form("Name", "door", "Folder", folder, "Model", model, "Offset", "1,2,3",
                "RendererRecommendation_Name_0", "Scale", "RendererRecommendation_Value_0", "2")).StatusCode);
            // Lists every image target id and keeps the single one whose details contain "door".
            string id = JToken.Parse(Body(Send(host, HttpMethod.Get, "QrCodes/ImageTargets"))).SelectTokens("$..Id").Select(t => t.ToString())
                .Single(t => Body(Send(host, HttpMethod.Get, "QrCodes/ImageTargets/" + t)).Contains("door"));
            Assert.Contains("Scale", Body(Send(host, HttpMethod.Get, "QrCodes/ImageTargets/" + id + "/RendererRecommendations")));
            // The edit sends Name and Folder only.
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Put, "QrCodes/ImageTargets/" + id, Form("Name", "gate", "Folder", folder)).StatusCode);
            Assert.Contains("gate", Body(Send(host, HttpMethod.Get, "QrCodes/ImageTargets/" + id)));
            Assert.Contains(model, Body(Send(host, HttpMethod.Get, "QrCodes/ImageTargets/" + id))); // the edit left out "Model"
            // After the delete, reading the same id must give 404.
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Delete, "QrCodes/ImageTargets", Form("Id", id)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(host, HttpMethod.Get, "QrCodes/ImageTargets/" + id).StatusCode);
        }
    }
}

// Sign-in reads System.Web's HttpContext, whose set-up under Mono hides the test's appSettings: it runs in its own AppDomain.
public class SignInApiTests : MarshalByRefObject
{
    // POST SignIn with the right password signs the user in through the app's OWIN sign-in manager (ConfigureAuth),
    // a wrong one does not; SignOut signs out; OidcSignIn without tokens is refused.
    [Fact]
    public void SignInAndOut()
    {
        // The new domain copies the current domain's setup, so it loads the same test assembly and
        // configuration files.
        var domain = AppDomain.CreateDomain("SignIn", null, AppDomain.CurrentDomain.SetupInformation);
        // SignInApiTests derives from MarshalByRefObject, so this returns a proxy and Run executes
        // in the new domain. A non-null result is the failure's text, which Assert.Null then
        // shows.
        Assert.Null(((SignInApiTests)domain.CreateInstanceAndUnwrap(GetType().Assembly.FullName, GetType().FullName)).Run());
    }

    /// <summary>
    /// Catches every exception and returns its text, because a failed assertion in the other domain
    /// reaches the caller only as this string. Null means every check passed.
    /// </summary>
    public string Run()
    {
        try
        {
            var host = new ApiHost("CadFileUploader");
            string email;
            // The user is enabled before signing in, and their email is the name used to sign in.
            using (var db = new ApplicationDbContext()) { var user = db.Users.Find(host.UserId); email = user.Email; user.Enabled = true; db.SaveChanges(); }
            // These give System.Web an application path and a root virtual path, which the
            // HttpContext below needs outside a web server.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // The current HttpContext stands for a request to /SignIn, with its response written
            // to a StringWriter.
            System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.HttpRequest("", "http://127.0.0.1/SignIn", ""), new System.Web.HttpResponse(new StringWriter()));
            var app = new Microsoft.Owin.Builder.AppBuilder();
            // ConfigureAuth sets up the app's auth middleware on a fresh builder, the same way the
            // app configures itself.
            new DraroTra.Startup().ConfigureAuth(app);
            var owin = System.Web.HttpContextExtensions.GetOwinContext(System.Web.HttpContext.Current);
            // Runs the built pipeline once over this context's OWIN environment, so what
            // ConfigureAuth registers is in place for the sign-in calls.
            app.Build()(owin).Wait();
            // Posts Email and Password as a URL-encoded form and returns the response body.
            Func<string, string> signIn = password => host.Client.PostAsync("SignIn", new FormUrlEncodedContent(new Dictionary<string, string> { { "Email", email }, { "Password", password } })).Result.Content.ReadAsStringAsync().Result;
            Assert.Equal("Invalid user/password", signIn("wrong-password"));
            // A failed sign-in must leave no authentication grant on the context.
            Assert.Null(owin.Authentication.AuthenticationResponseGrant);
            // "Passw0rd!x" is the password this test expects ApiHost to have given the user.
            Assert.Equal("Login successful", signIn("Passw0rd!x"));
            // The grant's identity name is the user's email.
            Assert.Equal(email, owin.Authentication.AuthenticationResponseGrant.Identity.Name);
            Assert.Equal("Logout successful", host.Client.GetAsync("SignOut").Result.Content.ReadAsStringAsync().Result);
            // Signing out must leave a revoke on the context.
            Assert.NotNull(owin.Authentication.AuthenticationResponseRevoke);
            Assert.Equal(HttpStatusCode.BadRequest, host.Client.PostAsync("OidcSignIn", new StringContent("")).Result.StatusCode);
            // A literal plus sign in the password (as a proxy passes it on), with a field after the password.
            var manager = Microsoft.AspNet.Identity.Owin.OwinContextExtensions.GetUserManager<DraroTra.ApplicationUserManager>(owin);
            Microsoft.AspNet.Identity.UserManagerExtensions.ChangePassword(manager, host.UserId, "Passw0rd!x", "Pass+w0rd!x");
            // The body is written by hand so the '+' is not escaped as %2B. In standard form
            // decoding a bare '+' reads as a space, yet the sign-in below must still succeed.
            // DeviceType comes after Password, so the password is not the last field.
            var raw = new StringContent("Email=" + email + "&Password=Pass+w0rd!x&DeviceType=PC", System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            Assert.Equal("Login successful", host.Client.PostAsync("SignIn", raw).Result.Content.ReadAsStringAsync().Result);
            return null;
        }
        catch (Exception ex) { return ex.ToString(); }
    }
}
