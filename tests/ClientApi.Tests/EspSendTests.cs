using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

public partial class ClientApiTests
{
    // ESP/Send: a model sent to a second server (010's own API on another loopback port), signed in there with the login the
    // credential store (the Credential Manager stand-in, under the user's application data folder) keeps for its URL.
    [Fact]
    public void EspSend_SignsInWithStoredLogin()
    {
        var (_, f) = SignedIn();
        using (var second = new Site())
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetFullPath("SiteData"));
            Directory.CreateDirectory(Path.Combine("SiteData", "CredentialManagement"));
            File.WriteAllText(Path.Combine("SiteData", "CredentialManagement", "credentials.txt"), second.Url + "\t" + Email + "\t" + Pw + "\n");
            string id = Guid.NewGuid().ToString();
            Convert(id);
            var jar = new CookieContainer();
            foreach (var c in f.GetAuthCookies()) jar.Add(new Uri(site.Url), c);
            using (var http = new HttpClient(new HttpClientHandler { CookieContainer = jar }))
            {
                var sent = http.PostAsync(site.Url + "ESP/Send/" + id, new FormUrlEncodedContent(new[] { Pair("Id", id), Pair("DataType", "BIN"), Pair("ExternalServerUrl", second.Url) })).Result;
                string received = sent.Content.ReadAsStringAsync().Result;
                Assert.True(sent.StatusCode == HttpStatusCode.OK, received);
                Assert.NotEqual(id, received);
                Assert.Equal(Data, File.ReadAllBytes(Directory.GetFiles(Path.Combine("SiteData", "VRData", received), "*.bin").Single()));
            }
        }
    }
}
