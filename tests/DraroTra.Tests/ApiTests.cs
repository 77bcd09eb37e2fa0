/*
 * Sends requests through ApiHost's in-memory server, and each test gets a newly created user in
 * the role it names. The tests cover the model list as JSON for an Admin, a CadFileUploader's
 * multipart upload that is stored, recorded and placed in that user's folder, and an uncompressed
 * answer when gzip is refused with q=0. Each host is disposed at the end of its test, while
 * ApiHost sets up the shared database only once per run.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Xunit;

public class ApiTests
{
    // GET /Models through SetupConfig's routes as a signed-in Admin: the model list.
    [Fact]
    public void ModelListAnswersForSignedInAdmin()
    {
        using (var host = new ApiHost("Admin"))
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "Models");
            // Asks for JSON so that the body can be parsed with JToken below.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            HttpResponseMessage response = host.Client.SendAsync(request).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            // The body is the assertion's message, so a failed status shows the server's error
            // text.
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            Assert.IsType<Newtonsoft.Json.Linq.JArray>(Newtonsoft.Json.Linq.JToken.Parse(body));
        }
    }

    // POST /Models with a model file: kept under DataDir\InputData, recorded, and its model put in the
    // uploader's folder; with no TPM server here the answer says it was not submitted (jobId -1).
    [Fact]
    public void ModelUploadKeepsFileAndPlacesModelInUsersFolder()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent("Self"), "UploadFolder");
            var file = new ByteArrayContent(new byte[] { 1, 2, 3 });
            // The quotes are kept in the header as given, so the part goes out as name="files[]";
            // filename="part.stp".
            file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"files[]\"", FileName = "\"part.stp\"" };
            form.Add(file);
            HttpResponseMessage response = host.Client.PostAsync("Models/upload", form).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            // "$..id" searches the whole answer for an id property, and SelectToken throws if more
            // than one token matches.
            string modelId = Newtonsoft.Json.Linq.JToken.Parse(body).SelectToken("$..id").ToString();
            // Spaces are removed first, so the check holds whether the JSON is written compact or
            // with spaces after the colons.
            Assert.Contains("\"jobId\":-1", body.Replace(" ", ""));
            // Searches every folder under InputData, so the check does not depend on which
            // subfolder the upload lands in; a match must be the 3 bytes sent.
            Assert.Contains(Directory.GetFiles(Path.Combine("DraroTraTestData", "InputData"), "part.stp", SearchOption.AllDirectories), f => new FileInfo(f).Length == 3);
            using (var context = new DraroTra.EFContext.Application.ApplicationDbContext())
                Assert.Equal(DraroTra.Logic.FolderHelper.GetUserFolderId(context, host.UserId), context.FolderContents.Single(c => c.ContentId == modelId).FolderId);
        }
    }

    // An encoding the client refuses with q=0 is not used: "gzip;q=0, identity" gets an uncompressed answer.
    [Fact]
    public void EncodingRefusedWithQualityZeroIsNotUsed()
    {
        using (var host = new ApiHost("Admin"))
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "Models");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // A quality of 0 marks gzip as refused, and identity, sent with no quality, counts as
            // fully acceptable.
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip", 0));
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
            HttpResponseMessage response = host.Client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // An empty Content-Encoding list means the body came back as is, not compressed.
            Assert.Empty(response.Content.Headers.ContentEncoding);
            Assert.IsType<Newtonsoft.Json.Linq.JArray>(Newtonsoft.Json.Linq.JToken.Parse(response.Content.ReadAsStringAsync().Result));
        }
    }
}
