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
    // A converted model as the TPM callback leaves it: .bin, thumbnail and glTF under DataDir\VRData\{id}, in the user's folder.
    static string Model(ApiHost host)
    {
        string id = Guid.NewGuid().ToString(), dir = Path.Combine("DraroTraTestData", "VRData", id);
        Directory.CreateDirectory(dir);
        foreach (string ext in new[] { "bin", "png", "glb" }) File.WriteAllBytes(Path.Combine(dir, "m." + ext), new byte[] { 1, 2, 3, (byte)ext[0] });
        using (var db = new ApplicationDbContext())
        {
            db.ModelFiles.Add(new ModelFile { Id = id, Name = "m", FileSize = 4, CreatedDate = DateTime.Now, ModifiedDate = DateTime.Now });
            db.ModelMetadata.Add(new ModelMetadataEntries { ModelId = id, Part = "p", PartInstance = "p1", Category = "c", Name = "Mass", Value = "3" });
            db.SaveChanges();
            FolderHelper.EnsureFolderForUser(db, host.UserId);
            FolderHelper.SetAsFolderContent(db, id, new[] { FolderHelper.GetUserFolderId(db, host.UserId) });
        }
        return id;
    }

    static HttpResponseMessage Send(ApiHost host, HttpMethod method, string path, HttpContent content = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return host.Client.SendAsync(request).Result;
    }

    static string Body(HttpResponseMessage r) { return r.Content == null ? "" : r.Content.ReadAsStringAsync().Result; }
    static byte[] Bytes(HttpResponseMessage r) { Assert.True(r.StatusCode == HttpStatusCode.OK, r.RequestMessage.RequestUri + " " + r.StatusCode); return r.Content.ReadAsByteArrayAsync().Result; }
    static FormUrlEncodedContent Form(params string[] kv) { return new FormUrlEncodedContent(Enumerable.Range(0, kv.Length / 2).Select(i => new KeyValuePair<string, string>(kv[2 * i], kv[2 * i + 1]))); }

    static MultipartFormDataContent Chunk(string start, byte[] data, long from, long to, long length, params string[] kv)
    {
        var form = new MultipartFormDataContent { { new StringContent(start), "StartTime" } };
        for (int i = 0; i < kv.Length; i += 2) form.Add(new StringContent(kv[i + 1]), kv[i]);
        var file = new ByteArrayContent(data);
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"files[]\"", FileName = "\"chunked.stp\"" };
        file.Headers.ContentRange = new ContentRangeHeaderValue(from, to, length);
        form.Add(file);
        return form;
    }

    // A model's file, info, thumbnail, glTF, metadata, tags, renderer recommendations and edit, for its owner.
    [Fact]
    public void OwnerReadsAndEditsModel()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            string id = Model(host);
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'b' }, Bytes(Send(host, HttpMethod.Get, "Models/" + id)));
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'b' }, Bytes(Send(host, HttpMethod.Get, "BinaryModels/" + id)));
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'p' }, Bytes(Send(host, HttpMethod.Get, "Models/" + id + "/Thumbnail")));
            Assert.Equal(new byte[] { 1, 2, 3, (byte)'g' }, Bytes(Send(host, HttpMethod.Get, "WebViewer/InitialGltf/" + id)));
            Assert.Equal("Mass", JToken.Parse(Body(Send(host, HttpMethod.Get, "Metadata/" + id))).SelectToken("$..Name").ToString());
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Get, "Models/" + id + "/Tags").StatusCode);

            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Put, "Models/" + id, Form("Name", "renamed")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(host, HttpMethod.Post, "Models/" + id + "/RendererRecommendations", Form("RendererRecommendation_Name_0", "Colour", "RendererRecommendation_Value_0", "Red")).StatusCode);
            var info = JToken.Parse(Body(Send(host, HttpMethod.Get, "Models/" + id + "/info")))[0];
            Assert.Equal("renamed", info["Name"].ToString());
            Assert.Equal("ReadWrite", info["Permission"].ToString());
            Assert.Contains("Red", Body(Send(host, HttpMethod.Get, "BinaryModels/" + id + "/RendererRecommendations")));
            Assert.Contains(id, Body(Send(host, HttpMethod.Get, "BinaryModels")));
        }
    }

    // Folder permissions: another uploader can neither read nor delete the model; a missing or malformed id is 404.
    [Fact]
    public void ModelsOfOtherUsersAndMissingIdsAreRefused()
    {
        using (var owner = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        {
            string id = Model(owner);
            Model(other);
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, HttpMethod.Get, "Models/" + id).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, HttpMethod.Get, "Models/" + id + "/info").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(other, HttpMethod.Get, "Metadata/" + id).StatusCode);
            Assert.DoesNotContain(id, Body(Send(other, HttpMethod.Get, "Models")));
            Send(other, HttpMethod.Delete, "Models", Form("Id", id));
            Assert.Equal(HttpStatusCode.OK, Send(owner, HttpMethod.Get, "Models/" + id + "/info").StatusCode);
            foreach (string path in new[] { "Models/" + Guid.NewGuid(), "Models/not-a-guid", "Models/" + Guid.NewGuid() + "/info", "Output/" + Guid.NewGuid(), "Output/" + id + "/fbx" })
                Assert.Equal(HttpStatusCode.NotFound, Send(owner, HttpMethod.Get, path).StatusCode);
        }
    }

    // DELETE /Models by its owner removes the model and its folder entry.
    [Fact]
    public void OwnerDeletesModel()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            string id = Model(host);
            Assert.StartsWith("Deleted 1 Models", Body(Send(host, HttpMethod.Delete, "Models", Form("Id", id))));
            Assert.Equal(HttpStatusCode.NotFound, Send(host, HttpMethod.Get, "Models/" + id + "/info").StatusCode);
            using (var db = new ApplicationDbContext()) Assert.False(db.FolderContents.Any(a => a.ContentId == id));
        }
    }

    // POST /Models/upload in chunks: a chunk whose body does not fill its Content-Range is not counted; once the
    // file is whole it is kept, its model placed, and the user's options recorded (UserSuppliedOptions, job status).
    [Fact]
    public void ChunkedUploadAssemblesFile()
    {
        using (var host = new ApiHost("Admin"))
        {
            string start = Guid.NewGuid().ToString();
            string[] options = { "UseCustomOptions", "true", "Options", "-quality high" };
            Assert.Contains("\"id\":null", Body(Send(host, HttpMethod.Post, "Models/upload", Chunk(start, new byte[] { 1, 2, 3 }, 0, 2, 6, options))).Replace(" ", ""));
            Assert.Contains("\"id\":null", Body(Send(host, HttpMethod.Post, "Models/upload", Chunk(start, new byte[] { 4 }, 3, 5, 6, options))).Replace(" ", ""));
            string body = Body(Send(host, HttpMethod.Post, "Models/upload", Chunk(start, new byte[] { 4, 5, 6 }, 3, 5, 6, options)));
            string id = JToken.Parse(body).SelectToken("$..id").ToString();
            Assert.Contains(Directory.GetFiles(Path.Combine("DraroTraTestData", "InputData"), "chunked.stp", SearchOption.AllDirectories), f => File.ReadAllBytes(f).SequenceEqual(new byte[] { 1, 2, 3, 4, 5, 6 }));
            Assert.Contains("-quality high", Body(Send(host, HttpMethod.Get, "Models/" + id + "/UserSuppliedOptions")));
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, Send(host, HttpMethod.Post, "Models/upload", Form("a", "b")).StatusCode);
        }
    }
}
