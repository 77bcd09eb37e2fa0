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
    static void Ok(HttpResponseMessage response) { Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + response.Body()); }

    // Statistics: upload size bands as JSON; a download of the login timeline needs Detail=events (400).
    [Fact]
    public void GraphDataAnswersStatistics()
    {
        using (var admin = new ApiHost("Admin"))
        {
            Assert.Equal(7, admin.Send("GET", "GraphData/InputFileSizeBands/json").Json().Count());
            Assert.Equal(HttpStatusCode.BadRequest, admin.Send("GET", "GraphData/LoginTimeline/csv").StatusCode);
        }
    }

    // Usage log: Admin lists and deletes events; other roles are refused.
    [Fact]
    public void UsageLogIsListedAndDeletedByAdmin()
    {
        using (var admin = new ApiHost("Admin"))
        using (var user = new ApiHost("CadFileUploader"))
        {
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("GET", "UsageData/All").StatusCode);
            string id = admin.Send("GET", "UsageData/All").Json().Last()["Id"].ToString();
            Ok(admin.Send("POST", "UsageData/DeleteEvent", "Id", id));
            using (var db = new ApplicationDbContext()) Assert.Null(db.LoggedEvents.Find(int.Parse(id)));
        }
    }

    // E-mail templates: Admin replaces one with HTML and reads it back; an unknown name is refused.
    [Fact]
    public void EmailTemplateIsEditedByAdmin()
    {
        using (var admin = new ApiHost("Admin"))
        {
            var html = new StringContent("<p>Welcome [UserEmail]</p>", Encoding.UTF8, "text/html");
            Ok(admin.Client.PutAsync("api/Settings/EmailTemplates/OnUserEnabled_PasswordLoginOnly", html).Result);
            Assert.Contains("Welcome [UserEmail]", admin.Send("GET", "api/Settings/EmailTemplates").Body());
            Assert.Equal(HttpStatusCode.BadRequest, admin.Client.PutAsync("api/Settings/EmailTemplates/Nothing", new StringContent("x", Encoding.UTF8, "text/html")).Result.StatusCode);
        }
    }

    // GET api/PartData/{id}: the part's properties.
    [Fact]
    public void PartDataDescribesPart()
    {
        using (var host = new ApiHost("CadFileUploader"))
            Assert.Contains("id=\"7\"", host.Client.GetStringAsync("api/PartData/7").Result);
    }

    // Tags: keys and their values are added and exported; a key keeps while it has values; a TagUser reads but may not add.
    [Fact]
    public void TagKeysAndValues()
    {
        using (var admin = new ApiHost("TagAdmin"))
        using (var user = new ApiHost("TagUser"))
        {
            Ok(admin.Send("POST", "Tags/Keys", "Name", "Colour" + admin.UserId, "Description", "c"));
            string key = (string)admin.Send("GET", "Tags/Keys").Json().Single(k => ((string)k["Name"]).EndsWith(admin.UserId))["Id"];
            Ok(admin.Send("POST", $"Tags/Keys/{key}/Values", "Name", "Red", "Description", "r"));
            Assert.Contains("Red", user.Send("GET", $"Tags/Keys/{key}/Values").Body());
            Assert.Contains("Red", admin.Send("GET", "Tags/Export/json").Body());
            Assert.Equal(HttpStatusCode.Forbidden, user.Send("POST", "Tags/Keys", "Name", "X").StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, admin.Send("DELETE", $"Tags/Keys/{key}").StatusCode);
            Ok(admin.Send("DELETE", $"Tags/Values/{user.Send("GET", $"Tags/Keys/{key}/Values").Json()[0]["Id"]}"));
            Ok(admin.Send("DELETE", $"Tags/Keys/{key}"));
            Assert.DoesNotContain(key, admin.Send("GET", "Tags/Keys").Body());
        }
    }

    // Experiences: a design review is made, listed, downloaded and deleted; a missing id is 404.
    [Fact]
    public void DesignReviewExperienceLifecycle()
    {
        using (var host = new ApiHost("Admin"))
        {
            Ok(host.Send("POST", "Experiences/DesignReview", "Name", "Review" + host.UserId, "Description", "d"));
            string id = (string)host.Send("GET", "Experiences").Json().Single(e => ((string)e["Name"]).EndsWith(host.UserId))["Id"];
            Assert.True(host.Client.GetByteArrayAsync($"Experiences/{id}").Result.Length > 0);
            Ok(host.Send("DELETE", "Experiences", "Id", id));
            Assert.Equal(HttpStatusCode.NotFound, host.Send("GET", $"Experiences/{id}").StatusCode);
        }
    }

    // An uploaded layout experience (.exp zip with ProductionLayout.xml) has its components counted (ExperienceData).
    [Fact]
    public void LayoutExperienceComponentsAreCounted()
    {
        using (var host = new ApiHost("CadFileUploader"))
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("ProductionLayout.xml").Open()))
                writer.Write("<layout><Component><Name>Press</Name><GUID>0f8fad5b-d9cb-469f-a165-70867728950e</GUID></Component><Component><Name>Press</Name><GUID>0f8fad5b-d9cb-469f-a165-70867728950e</GUID></Component></layout>");
            Ok(host.Upload("Experiences", "line.exp", zip.ToArray(), "Name", "Line", "Type", "ProductionLayout"));
            var press = host.Send("GET", "ExperienceData/ProductionLayout/Component").Json().First(c => (string)c["Name"] == "Press");
            Assert.Equal(2, (int)press["Sum"]);
        }
    }
}
