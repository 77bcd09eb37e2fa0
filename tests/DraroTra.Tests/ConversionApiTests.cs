/*
 * Tests for the file conversion, TPM, scheduling, external processing, Teamcenter and Azure
 * routes, driven through ApiHost clients named for roles. Send posts name/value pairs as a
 * URL-encoded form, and Body checks the status and returns the text. Upload and PostFile send
 * multipart files, Tpm starts a local TpmMasterServer whose Jobs the tests inspect, and SetStarted
 * and Setting use reflection to set the static fields and appSettings that site start-up would
 * set. Several tests change that shared process state, and some restore it in a finally block. The
 * Teamcenter subscription test runs TeamcenterSubscribeRun in a separate AppDomain and gets back
 * any failure as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.TpmFileConversion;
using Newtonsoft.Json.Linq;
using Xunit;
using static ConversionApiTests;

// File conversion and processing through the app's own Web API routes (ApiHost), on the test SQLite database.
public class ConversionApiTests
{
    /// <summary>
    /// Pairs the strings in turn as name and value. For example, { "Id", "5" } sends Id=5. With an
    /// odd count the last string is dropped, since Length / 2 rounds down. An empty list sends no
    /// body at all, so callers pass a pair such as "x","y" when the request must carry a form body.
    /// </summary>
    internal static HttpResponseMessage Send(ApiHost host, string method, string path, params string[] form)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (form.Length > 0)
            request.Content = new FormUrlEncodedContent(Enumerable.Range(0, form.Length / 2).Select(i => new KeyValuePair<string, string>(form[2 * i], form[2 * i + 1])));
        // Blocks on .Result, so every call in these tests is synchronous.
        return host.Client.SendAsync(request).Result;
    }

    /// <summary>
    /// Reads the body before asserting, so a failure message shows the server's text. A response
    /// with no content counts as the empty string. Returns the body for further checks.
    /// </summary>
    internal static string Body(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        string body = response.Content == null ? "" : response.Content.ReadAsStringAsync().Result;
        Assert.True(response.StatusCode == expected, response.StatusCode + " " + body);
        return body;
    }

    // Uploads a model file as POST /Models/upload does for the web page; answers the new model's id.
    internal static string Upload(ApiHost host, string fileName)
    {
        // Three arbitrary bytes; the file part is named files[] and its name gets its quotes by
        // hand.
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(new byte[] { 1, 2, 3 });
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"files[]\"", FileName = "\"" + fileName + "\"" };
        form.Add(file);
        // Body asserts 200, so a refused upload fails here and not later.
        string body = Body(host.Client.PostAsync("Models/upload", form).Result);
        // Takes the first "id" string value in the answer. For example, {"files":[{"id":"ab"}]}
        // gives ab. If there is no match, Groups[1].Value is the empty string.
        return System.Text.RegularExpressions.Regex.Match(body, "\"id\":\\s*\"([^\"]+)\"").Groups[1].Value;
    }

    // Admin defines a conversion and a CD providing it, edits both, sets the CD as preferred, finds it by conversion, then
    // deletes both, and imports CDs from XML; only Admin may, and a CD naming an unknown conversion is refused.
    [Fact]
    public void CdsAndConversionsAreManagedByAdminOnly()
    {
        using (var admin = new ApiHost("Admin"))
        using (var uploader = new ApiHost("CadFileUploader"))
        {
            // The uploader role is refused before any CD exists.
            Body(Send(uploader, "POST", "FileConversion/Cds/New", "InstallationPath", "/cds/R1", "ReleaseDate", "2020-01-02"), HttpStatusCode.Forbidden);
            Body(Send(admin, "POST", "FileConversion/Conversions/New", "Input", "STEP", "Output", "JTX"));
            string convId;
            // The new conversion is found by its Input and Output pair.
            using (var context = new ApplicationDbContext())
                convId = context.TheoremConversions.Single(c => c.Input == "STEP" && c.Output == "JTX").Id;
            // Naming an unknown conversion id ("nope") is refused with 400.
            Body(Send(admin, "POST", "FileConversion/Cds/New", "InstallationPath", "/cds/R9", "ReleaseDate", "2020-01-02", "ProvidesConversions", "nope"), HttpStatusCode.BadRequest);
            // The path is sent in quotes and the CD is named from its last path segment, so
            // "/cds/R21" becomes the name R21. The quotes do not end up in the name.
            Body(Send(admin, "POST", "FileConversion/Cds/New", "InstallationPath", "\"/cds/R21\"", "ReleaseDate", "2020-01-02", "ProvidesConversions", convId));
            // The CDs providing the conversion come back as XML, which must include R21.
            Assert.Contains("<Name>R21</Name>", Body(Send(admin, "GET", "FileConversion/Cds/ProvideConv/" + convId)));
            string cdId;
            using (var context = new ApplicationDbContext())
                cdId = context.TheoremCds.Single(c => c.Name == "R21").Id;
            // Editing the installation path renames the CD the same way: /cds/R22 becomes R22.
            Body(Send(admin, "POST", "FileConversion/Cds/Edit", "Id", cdId, "InstallationPath", "/cds/R22", "ReleaseDate", "2021-02-03", "ProvidesConversions", convId));
            // The conversion's output changes to JTY, and it names the CD in ProvidedByCDs.
            Body(Send(admin, "POST", "FileConversion/Conversions/Edit", "Id", convId, "Input", "STEP", "Output", "JTY", "ProvidedByCDs", cdId));
            Assert.Contains("<Name>R22</Name>", Body(Send(admin, "GET", "FileConversion/Cds/ProvideConv/" + convId)));
            using (var context = new ApplicationDbContext())
                Assert.Equal("STEP_JTY", context.TheoremConversions.Single(c => c.Id == convId).Name);
            // The body must match this confirmation text exactly.
            Assert.Equal("CD preference successfully updated", Body(Send(admin, "POST", "FileConversion/Conversions/SetPrefCd", "Id", convId, "PreferedCD", cdId)));
            Body(Send(admin, "POST", "FileConversion/Cds/Delete", "Id", cdId));
            Body(Send(admin, "POST", "FileConversion/Conversions/Delete", "Id", convId));
            // Both rows must be gone after the two deletes.
            using (var context = new ApplicationDbContext())
                Assert.False(context.TheoremCds.Any(c => c.Id == cdId) || context.TheoremConversions.Any(c => c.Id == convId));

            // CD definitions imported from an XML file, as the CD settings page exports them.
            var form = new MultipartFormDataContent();
            // One CD in the export's XML shape, with a nested IFC to JT conversion pair.
            form.Add(new StringContent("<ArrayOfCD><CD><Name>R30</Name><InstallationPath>/cds/R30</InstallationPath><ReleaseDate>2021-01-01</ReleaseDate>"
                + "<ProvidesConversions><Conversion Input=\"IFC\" Output=\"JT\" /></ProvidesConversions></CD></ArrayOfCD>"), "file", "cds.xml");
            Body(admin.Client.PostAsync("FileConversion/Cds/Import", form).Result);
            // The imported CD appears in the full CD list.
            Assert.Contains("<Name>R30</Name>", Body(Send(admin, "GET", "FileConversion/Cds")));
        }
    }

    // A CD imported last with no conversion pairs is stored too.
    [Fact]
    public void CdImportStoresLastCdWithoutConversions()
    {
        using (var admin = new ApiHost("Admin"))
        {
            var form = new MultipartFormDataContent();
            // A CD element with no ProvidesConversions element at all.
            form.Add(new StringContent("<ArrayOfCD><CD><Name>R40</Name><InstallationPath>/cds/R40</InstallationPath><ReleaseDate>2021-01-01</ReleaseDate></CD></ArrayOfCD>"), "file", "cds.xml");
            Body(admin.Client.PostAsync("FileConversion/Cds/Import", form).Result);
            Assert.Contains("<Name>R40</Name>", Body(Send(admin, "GET", "FileConversion/Cds")));
        }
    }

    // A TPM process with a required conversion and a configuration of it: listed for uploaders, edited and deleted by Admin.
    [Fact]
    public void TpmProcessesAndConfigurations()
    {
        using (var admin = new ApiHost("Admin"))
        using (var uploader = new ApiHost("CadFileUploader"))
        {
            // The uploader role may not create a process.
            Body(Send(uploader, "POST", "FileConversion/TpmProcesses", "Name", "P"), HttpStatusCode.Forbidden);
            // RequiresConversions names a conversion as INPUT_OUTPUT; "IGES_STEP" is split into
            // Input IGES.
            Body(Send(admin, "POST", "FileConversion/TpmProcesses", "Name", "TestProc", "Description", "d", "RequiresConversions", "IGES_STEP"));
            // A second process with its own required conversion, so TestProc's single required row
            // can be told apart by TpmProcessId.
            Body(Send(admin, "POST", "FileConversion/TpmProcesses", "Name", "OtherProc", "RequiresConversions", "STL_JT"));
            string procId;
            using (var context = new ApplicationDbContext())
            {
                procId = context.TpmProcesses.Single(p => p.Name == "TestProc").Id;
                // Single asserts that TestProc got exactly one required conversion, with Input
                // IGES.
                Assert.Equal("IGES", context.TpmProcessRequiredConversions.Single(r => r.TpmProcessId == procId).Input);
            }
            // Uploaders may read the process list.
            Assert.Contains("IGES", Body(Send(uploader, "GET", "FileConversion/TpmProcesses")));
            // The configuration is tied to its process by ProcessId.
            Body(Send(admin, "POST", "FileConversion/TpmProcessConfigs", "Name", "Fine", "OptionsString", "tol 0.1", "ProcessId", procId));
            // The process's configurations are read by an uploader and come back as XML.
            Assert.Contains("<OptionsString>tol 0.1</OptionsString>", Body(Send(uploader, "GET", "FileConversion/TpmProcess/" + procId + "/Configs")));
            string configId;
            using (var context = new ApplicationDbContext())
                configId = context.TpmProcessConfigurations.Single(c => c.TpmProcessId == procId).Id;
            // The configuration is deleted before the process that owns it.
            Body(Send(admin, "DELETE", "FileConversion/TpmProcessConfigs", "Id", configId));
            Body(Send(admin, "DELETE", "FileConversion/TpmProcesses", "Id", procId));
            using (var context = new ApplicationDbContext())
                Assert.False(context.TpmProcesses.Any(p => p.Id == procId) || context.TpmProcessConfigurations.Any(c => c.Id == configId));
        }
    }

    // TPM's callbacks (no sign-in role needed): the results of a job recorded in its conversion log, a restart marks it
    // in progress, an unknown job is 404; the report lists it for Admin/SubAdmin, and the saved run log is served.
    [Fact]
    public void TpmCallbacksUpdateConversionLogShownInReportAndLogView()
    {
        using (var admin = new ApiHost("Admin"))
        using (var uploader = new ApiHost("CadFileUploader"))
        {
            // Fresh ids keep this test's conversion log row unique.
            string outputId = Guid.NewGuid().ToString(), inputId = Guid.NewGuid().ToString();
            using (var context = new ApplicationDbContext())
            {
                context.TpmInputInfo.Add(new TpmInputInfo { Id = inputId, FileName = "comments.xml", RequestedBy = "u" });
                // The log row ties job 4711 to the input and output ids; the callbacks below find
                // it through these.
                context.ConversionLogs.Add(new FileConversionLog { InputFileId = inputId, OutputFileId = outputId, TpmJobId = 4711, TpmProcess = "SessionCommentsPdf" });
                context.SaveChanges();
            }
            // The callback is sent by an uploader host; any signed-in role may send it. A Fail
            // status and its error are written to the log.
            Body(Send(uploader, "POST", "FileConversion/ResultLocation", "JobId", "4711", "OutputId", outputId, "Status", "Fail", "Error", "bad geometry"));
            using (var context = new ApplicationDbContext())
                Assert.Equal("Fail", context.ConversionLogs.Single(l => l.OutputFileId == outputId && l.TpmJobId == 4711).TpmStatus);
            // A Started call for the same output under a new job id, 4712, marks the log In
            // Progress.
            Body(Send(uploader, "POST", "FileConversion/Started", "JobId", "4712", "OutputId", outputId));
            // An output id with no log row is answered 404.
            Body(Send(uploader, "POST", "FileConversion/Started", "JobId", "1", "OutputId", "none"), HttpStatusCode.NotFound);
            using (var context = new ApplicationDbContext())
                Assert.Equal("In Progress", context.ConversionLogs.Single(l => l.OutputFileId == outputId).TpmStatus);

            // The XML report lists the output for an admin and is refused to the uploader.
            Assert.Contains(outputId, Body(Send(admin, "GET", "FileConversion/Report/xml")));
            Body(Send(uploader, "GET", "FileConversion/Report/xml"), HttpStatusCode.Forbidden);

            // Run logs are read from Logs/FileConversion/{outputId} under the data folder.
            string logDir = Path.Combine("DraroTraTestData", "Logs", "FileConversion", outputId);
            Directory.CreateDirectory(logDir);
            File.WriteAllText(Path.Combine(logDir, "tpmrun.txt"), "run log");
            // The diag view returns tpmrun.txt word for word.
            Assert.Equal("run log", Body(Send(admin, "GET", "FileConversion/ViewConversionLog/" + outputId + "/diag")));
            // An output with no log folder is answered 404.
            Body(Send(admin, "GET", "FileConversion/ViewConversionLog/" + Guid.NewGuid() + "/diag"), HttpStatusCode.NotFound);
        }
    }

    // A weekly reprocessing schedule of an uploaded model: created by its uploader (refused to a user without access
    // to the model or without an end date), edited, run (011's timer) when due or told to skip the checks: resubmitted to the TPM master, then deleted.
    [Fact]
    public void FileReprocessingScheduleCreateEditRunDelete()
    {
        // Set before the hosts start, because scheduled runs submit to the TPM master.
        DraroTra.Global.HealthAnalyser = new DraroTra.Logic.HealthAnalyser(); // as the start-up steps do
        // The TPM master must be running for the upload's first job and for the scheduled run.
        using (var tpm = Tpm())
        using (var owner = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        {
            string modelId = Upload(owner, "sched.stp");
            string inputId;
            using (var context = new ApplicationDbContext())
                inputId = context.ConversionLogs.Single(l => l.OutputFileId == modelId).InputFileId;
            // Days, times and period are indexed with _0; Days lists several days, separated by
            // commas.
            string[] form = { "InputFileId", inputId, "ModelId", modelId, "StartDate", "2020-01-01", "EndDate", "2099-01-01", "DateLocale", "en-US", "DateTimeZone", "UTC", "Enabled", "on",
                "WeeklySchedule_Period_0", "1", "WeeklySchedule_Days_0", "1,3", "WeeklySchedule_Times_0", "02:00" };
            // A second uploader without access to the model is refused.
            Body(Send(other, "POST", "FileReprocessingSchedules", form), HttpStatusCode.Forbidden);
            // Clone gives a separate array, so clearing the end date does not change form.
            string[] noEndDate = (string[])form.Clone();
            // Index 7 is the EndDate value (6 is its name), so the end date is sent empty.
            noEndDate[7] = "";
            Assert.Contains("valid start date and end date", Body(Send(owner, "POST", "FileReprocessingSchedules", noEndDate), HttpStatusCode.BadRequest));
            Body(Send(owner, "POST", "FileReprocessingSchedules", form));
            string id;
            using (var context = new ApplicationDbContext())
                id = context.FileReprocessingSchedules.Single(f => f.ModelId == modelId).Id;
            // The last element is the time value, changed from 02:00 to 04:15.
            form[form.Length - 1] = "04:15";
            // The edit replaces the one existing time slot, and the answer reports one deleted.
            Assert.Contains("deleted 1 schedule times", Body(Send(owner, "PUT", "FileReprocessingSchedules/Edit/" + id, form)));
            // Without SkipChecks the run is refused as not due; the x,y pair only gives the PUT a
            // body.
            Assert.Contains("isn't due to run now", Body(Send(owner, "PUT", "FileReprocessingSchedules/Run/" + id, "x", "y"), HttpStatusCode.BadRequest));
            using (var context = new ApplicationDbContext())
            {
                // A run start a week back puts the last run in an earlier slot, so a run in the
                // current slot is allowed.
                context.FileReprocessingSchedules.Find(id).LatestRunStart = DateTime.Now.AddDays(-7); // last week's run in this slot
                context.SaveChanges();
            }
            // SkipChecks forces the run, which resubmits the upload's job 1 as job 2 and answers
            // 202 Accepted.
            Assert.Contains("Tpm Job 1 resubmitted as job 2", Body(Send(owner, "PUT", "FileReprocessingSchedules/Run/" + id, "SkipChecks", "true"), HttpStatusCode.Accepted));
            // A second forced run in the same slot is refused, since the first has now started it.
            Assert.Contains("already started or ended this time slot", Body(Send(owner, "PUT", "FileReprocessingSchedules/Run/" + id, "SkipChecks", "true"), HttpStatusCode.BadRequest));
            // An unknown schedule id is answered 400, not 404.
            Body(Send(owner, "PUT", "FileReprocessingSchedules/Run/" + Guid.NewGuid(), "x", "y"), HttpStatusCode.BadRequest);
            Assert.Contains("Deleted 1", Body(Send(owner, "POST", "FileReprocessingSchedules/Delete", "Id", id)));
        }
    }

    // An upload is submitted to the TPM master (stand-in) as job 1; resubmitted with another configuration and output as job 2,
    // the options kept in its conversion log and answered back; the GLB checkbox's "on" is accepted. Another uploader may not read them; unknown input: 404.
    [Fact]
    public void ResubmitTpmJobKeepsOptionsShownInConversionInfo()
    {
        // The address given to the TPM, as start-up would set it.
        SetStarted("_ServerUrlForTpm", "http://127.0.0.1/");
        DraroTra.Global.HealthAnalyser = new DraroTra.Logic.HealthAnalyser(); // as the start-up steps do
        using (var tpm = Tpm())
        using (var owner = new ApiHost("CadFileUploader"))
        using (var other = new ApiHost("CadFileUploader"))
        {
            // The upload itself submits job 1 to the TPM master.
            string modelId = Upload(owner, "again.stp");
            string inputId;
            using (var context = new ApplicationDbContext())
                inputId = context.ConversionLogs.Single(l => l.OutputFileId == modelId).InputFileId;
            // The trailing space keeps "job 2" from matching a longer number such as "job 20".
            Assert.Contains("Tpm Job 1 resubmitted as job 2 ", Body(Send(owner, "POST", "FileConversion/ResubmitTpmJob", "InputId", inputId, "ModelId", modelId,
                "ResubmitChoice", "NewSettings", "Config", "Default", "AdditionalOutput", "GLTF")));
            // Jobs is indexed from 0, so index 1 is the resubmitted job, run with the
            // DefaultExperience process.
            Assert.Equal("DefaultExperience", tpm.Jobs[1].Process);
            Assert.EndsWith("again.stp", tpm.Jobs[1].FileName);
            // The options the job was given are kept in the conversion log and read back here.
            Assert.StartsWith("tol 0.7", Body(Send(owner, "GET", "FileConversion/ConversionInfo/" + modelId + "/useroptions")));
            // The requested additional outputs are listed one per line; only GLTF was asked for.
            Assert.Equal("GLTF", Body(Send(owner, "GET", "FileConversion/ConversionInfo/" + modelId + "/requestedoutputs")).Trim());
            // A second uploader may not read another user's conversion info.
            Body(Send(other, "GET", "FileConversion/ConversionInfo/" + modelId + "/useroptions"), HttpStatusCode.Forbidden);
            // An HTML checkbox sends "on"; the GLB setting in that form is accepted and gives job
            // 3.
            Assert.Contains("resubmitted as job 3 ", Body(Send(owner, "POST", "FileConversion/ResubmitTpmJob", "InputId", inputId, "ModelId", modelId,
                "ResubmitChoice", "NewSettings", "Config", "Default", "AdditionalOutput", "GLTF", "AdditionalOutputSettings:GLTF:ExportAsGlb", "on")));
            // An input id with no conversion log is answered 404.
            Body(Send(owner, "POST", "FileConversion/ResubmitTpmJob", "InputId", Guid.NewGuid().ToString(), "ModelId", modelId), HttpStatusCode.NotFound);
        }
    }

    // The CAD applications and requireable conversions are for Admin; the supported formats for uploaders too, and
    // empty while the licence is refused (only licensed formats are offered).
    [Fact]
    public void CadAppsAndFormatListsFollowRoles()
    {
        using (var admin = new ApiHost("Admin"))
        using (var uploader = new ApiHost("CadFileUploader"))
        using (var tagUser = new ApiHost("TagUser"))
        {
            using (var context = new ApplicationDbContext())
            {
                // Seeded directly with a display name, so the admin listing can be checked for it.
                context.CadApplications.Add(new CadApplication { Id = Guid.NewGuid().ToString(), Name = "NX12", DisplayName = "NX 12", ReleaseDate = DateTime.Today });
                context.SaveChanges();
            }
            Assert.Contains("<DisplayName>NX 12</DisplayName>", Body(Send(admin, "GET", "FileConversion/CadApps")));
            // The CAD application list and the requireable conversions are for Admin only.
            Body(Send(uploader, "GET", "FileConversion/CadApps"), HttpStatusCode.Forbidden);
            Body(Send(admin, "GET", "FileConversion/TpmProcReqConv"));
            Body(Send(uploader, "GET", "FileConversion/TpmProcReqConv"), HttpStatusCode.Forbidden);
            // With the licence refused, the input formats answer holds no Format element.
            Assert.DoesNotContain("<Format>", Body(Send(uploader, "GET", "FileConversion/InputFormats")));
            Body(Send(uploader, "GET", "FileConversion/OutputFormats"));
            // The TagUser role may not read the format lists.
            Body(Send(tagUser, "GET", "FileConversion/InputFormats"), HttpStatusCode.Forbidden);
        }
    }

    // The CAD format names (Admin) listed, added, edited and deleted; an edit of an unknown id is refused.
    [Fact]
    public void CadFormatsListedAddedEditedDeleted()
    {
        using (var admin = new ApiHost("Admin"))
        {
            // Fields common to add and edit; each call adds its own DisplayName or Id.
            string[] format = { "FamilyDisplayName", "NX", "FamilyInternalName", "nx", "TsInstName", "nx12", "InternalName", "NX12", "Date", "2020-01-02" };
            Body(Send(admin, "POST", "FileConversion/CadFormats/New", format.Concat(new[] { "DisplayName", "NX 12" }).ToArray()));
            // Parses the XML list, finds the InternalName element equal to NX12 and reads the Id
            // beside it under the same parent.
            string id = System.Xml.Linq.XDocument.Parse(Body(Send(admin, "GET", "FileConversion/CadFormats"))).Descendants("InternalName").Single(n => n.Value == "NX12").Parent.Element("Id").Value;
            Body(Send(admin, "POST", "FileConversion/CadFormats/Edit", format.Concat(new[] { "Id", id, "DisplayName", "NX 12.1" }).ToArray()));
            // An edit naming an id that does not exist is refused with 400.
            Body(Send(admin, "POST", "FileConversion/CadFormats/Edit", format.Concat(new[] { "Id", "unknown" }).ToArray()), HttpStatusCode.BadRequest);
            Assert.Contains("<DisplayName>NX 12.1</DisplayName>", Body(Send(admin, "GET", "FileConversion/CadFormats")));
            Body(Send(admin, "POST", "FileConversion/CadFormats/Delete", "Id", id));
            // After the delete, NX12 is gone. This relies on no other format with that internal
            // name being present.
            Assert.DoesNotContain("NX12", Body(Send(admin, "GET", "FileConversion/CadFormats")));
        }
    }

    // The TPM master stand-in on a local port, where the web server's TPM socket looks for it.
    internal static TpmMaster.TpmMasterServer Tpm()
    {
        // The web server finds the TPM master through this variable, written as port@host. It must
        // match the port the server below listens on.
        Environment.SetEnvironmentVariable("TPM_PORT_SERVER", "17007@127.0.0.1");
        // The server is disposable, and callers wrap it in using so the port is freed when the
        // test ends. Tests read its Jobs list.
        return new TpmMaster.TpmMasterServer(17007, "TpmJobs");
    }

    static HttpResponseMessage PostFile(ApiHost host, string path, string fileName, params string[] form)
    {
        var content = new MultipartFormDataContent();
        // Each name/value pair becomes a named text part. An odd count throws on the last name,
        // since form[i + 1] is past the end.
        for (int i = 0; i < form.Length; i += 2) content.Add(new StringContent(form[i + 1]), form[i]);
        // The file is the two bytes 7,7 in a part named "file"; tests compare downloads against
        // these bytes.
        content.Add(new ByteArrayContent(new byte[] { 7, 7 }), "file", fileName);
        return host.Client.PostAsync(path, content).Result;
    }

    // External-server processing: SubAdmin keeps the list of external servers (no stored credential here), and a
    // processing server sends back a converted model (whole and as a chunk), then an experience for it; an experience needs a model id.
    [Fact]
    public void ExternalServerListAndResultsReceived()
    {
        // Set before the hosts start, since the receive routes use it.
        DraroTra.Global.ExternalFileProcessingHelper = new DraroTra.Logic.ExternalFileProcessingHelper(); // as the start-up steps do
        using (var subAdmin = new ApiHost("SubAdmin"))
        using (var processor = new ApiHost("ExternalProcessing"))
        {
            // The ExternalProcessing role may not edit the server list; SubAdmin may.
            Body(Send(processor, "POST", "ESP/ExternalServers", "ExternalServer_Type_0", "BackEnd", "ExternalServer_URL_0", "http://127.0.0.1:9/"), HttpStatusCode.Forbidden);
            // Servers are indexed form pairs: _Type_0 and _URL_0.
            Body(Send(subAdmin, "POST", "ESP/ExternalServers", "ExternalServer_Type_0", "BackEnd", "ExternalServer_URL_0", "http://127.0.0.1:9/"));
            Assert.Contains("<URL>http://127.0.0.1:9/</URL>", Body(Send(subAdmin, "GET", "ESP/ExternalServers")));

            // The receive route answers with the new model's id as its whole body, and the file is
            // kept under VRData/{id}.
            string modelId = Body(PostFile(processor, "ESP/Receive", "part.bin", "DataType", "BIN"));
            Assert.True(File.Exists(Path.Combine("DraroTraTestData", "VRData", modelId, "part.bin")));
            var chunk = new MultipartFormDataContent { { new StringContent("BIN"), "DataType" }, { new StringContent(Guid.NewGuid().ToString()), "StartTime" },
                { new ByteArrayContent(new byte[] { 7, 7 }), "file", "chunk.bin" } };
            // A range of 0–1 out of 2 means this one chunk is the whole file, so it is stored at
            // once.
            chunk.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(0, 1, 2); // one chunk, no outer Content-Disposition
            string chunkedId = Body(processor.Client.PostAsync("ESP/Receive", chunk).Result);
            Assert.True(File.Exists(Path.Combine("DraroTraTestData", "VRData", chunkedId, "chunk.bin")));
            // With the model id in the path, the received file becomes an experience of that
            // model, named from the Experience_ fields.
            Body(PostFile(processor, "ESP/Receive/" + modelId, "walk.exp", "DataType", "Experience", "Experience_Name", "Walk", "Experience_Type", "DesignReview", "Experience_Desc", "d"));
            using (var context = new ApplicationDbContext())
                Assert.Equal("Walk", context.ModelExperiences.Where(m => m.ModelId == modelId).Join(context.ExperienceFiles, m => m.ExperienceId, e => e.Id, (m, e) => e.Name).Single());
            // An experience sent without a model id in the path is refused with 400.
            Body(PostFile(processor, "ESP/Receive", "walk.exp", "DataType", "Experience"), HttpStatusCode.BadRequest);
            // Sending a model that does not exist is answered 404.
            Body(Send(subAdmin, "POST", "ESP/Send/not-a-model", "DataType", "BIN"), HttpStatusCode.NotFound);
        }
    }

    // Application_Start sets these from its settings (Ford_TeamcenterApiAvailable with a TC API server URL, ServerUrlForTpm).
    internal static void SetStarted(string field, object value)
    {
        // GetField returns null for an unknown name, so a misspelt field throws
        // NullReferenceException here instead of being ignored. The null target means static.
        typeof(DraroTra.Global).GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, value);
    }

    // Teamcenter site definitions and their root nodes (listed searched, sorted and paged), kept by a Teamcenter admin who
    // has a Teamcenter user id; 404 while no Teamcenter API is configured, 403 for other roles or without a Teamcenter user id.
    [Fact]
    public void TeamcenterServersAndRootNodes()
    {
        using (var tcAdmin = new ApiHost("TeamcenterAdmin"))
        using (var noId = new ApiHost("TeamcenterAdmin"))
        using (var uploader = new ApiHost("CadFileUploader"))
        {
            // With the flag false, the Teamcenter routes answer 404.
            SetStarted("_TeamcenterApiAvailable", false);
            Body(Send(tcAdmin, "GET", "Teamcenter/Servers"), HttpStatusCode.NotFound);
            SetStarted("_TeamcenterApiAvailable", true);
            using (var context = new ApplicationDbContext())
            {
                // Only tcAdmin gets a Teamcenter user id, so noId stays without one, though it has
                // the same role.
                context.TeamcenterUserIds.Add(new DraroTra.EFModels.Teamcenter.TeamcenterUserId { UserId = tcAdmin.UserId, TcUserId = "tcadm" });
                context.SaveChanges();
            }
            // The "N" format gives the Guid without hyphens, which keeps the site URL unique in
            // this run.
            string site = "http://127.0.0.1:7001/tc" + Guid.NewGuid().ToString("N");
            Body(Send(uploader, "POST", "Teamcenter/Servers", "Name", "S", "SiteUrl", site), HttpStatusCode.Forbidden);
            // A TeamcenterAdmin with no Teamcenter user id is refused with this message.
            Assert.Contains("No CDSID", Body(Send(noId, "POST", "Teamcenter/Servers", "Name", "S", "SiteUrl", site), HttpStatusCode.Forbidden));
            Body(Send(tcAdmin, "POST", "Teamcenter/Servers", "Name", site, "SiteUrl", site));
            // Adding the same site again is answered 409 Conflict.
            Body(Send(tcAdmin, "POST", "Teamcenter/Servers", "Name", site, "SiteUrl", site), HttpStatusCode.Conflict);
            string serverId;
            using (var context = new ApplicationDbContext())
                serverId = context.TeamcenterServerDefinitions.Single(d => d.SiteUrl == site).Id;
            Assert.Contains(site, Body(Send(tcAdmin, "GET", "Teamcenter/Servers")));
            // A search that matches nothing must leave the site out.
            Assert.DoesNotContain(site, Body(Send(tcAdmin, "GET", "Teamcenter/Servers?search=no-such-server")));
            Body(Send(tcAdmin, "PUT", "Teamcenter/Servers/" + serverId, "Name", site, "Description", "edited", "SiteUrl", site));
            // Root nodes are kept under the server's id in the path.
            Body(Send(tcAdmin, "POST", "Teamcenter/Servers/" + serverId + "/RootNodes", "Name", "Root", "Uid", "uidA"));
            Assert.Contains("uidA", Body(Send(tcAdmin, "GET", "Teamcenter/Servers/" + serverId + "/RootNodes")));
            Body(Send(tcAdmin, "POST", "Teamcenter/Servers/" + serverId + "/RootNodes", "Name", "Spare", "Uid", "uidS"));
            // Sorted by Uid, uidA comes before uidS, so offset 1 with limit 1 leaves only uidS. A
            // search for "spare" matches the node named Spare, which shows the search ignores
            // case.
            foreach (string query in new[] { "?sort=Uid&order=asc&offset=1&limit=1", "?search=spare" })
            {
                string roots = Body(Send(tcAdmin, "GET", "Teamcenter/Servers/" + serverId + "/RootNodes" + query));
                Assert.True(roots.Contains("uidS") && !roots.Contains("uidA"), query + " " + roots);
            }
            string rootId;
            using (var context = new ApplicationDbContext())
                rootId = context.TeamcenterServerRootUids.Single(r => r.Uid == "uidA").Id;
            // The edit changes both the name and the Uid of the root node.
            Body(Send(tcAdmin, "PUT", "Teamcenter/Servers/" + serverId + "/RootNodes/" + rootId, "Name", "Root2", "Uid", "uidB"));
            Body(Send(tcAdmin, "DELETE", "Teamcenter/Servers/" + serverId + "/RootNodes/" + rootId));
            // A second delete of the same root node is answered 404.
            Body(Send(tcAdmin, "DELETE", "Teamcenter/Servers/" + serverId + "/RootNodes/" + rootId), HttpStatusCode.NotFound);
            // The delete reports how many of the named servers were removed.
            Assert.Contains("Deleted 1 of 1", Body(Send(tcAdmin, "POST", "Teamcenter/DeleteServers", "Id", serverId)));
        }
    }

    // Advanced processing setting files: uploaded by Admin/SubAdmin, listed and downloaded by uploaders too, renamed and
    // deleted by Admin/SubAdmin; an unknown id is 404.
    [Fact]
    public void AdvProcSettingFilesUploadDownloadEditDelete()
    {
        using (var subAdmin = new ApiHost("SubAdmin"))
        using (var uploader = new ApiHost("CadFileUploader"))
        {
            // Uploaders may not upload setting files.
            Body(PostFile(uploader, "AdvProcSetting/upload", "mat.xml", "DataType", "MaterialMapping"), HttpStatusCode.Forbidden);
            Body(PostFile(subAdmin, "AdvProcSetting/upload", "mat.xml", "DataType", "MaterialMapping"));
            string id;
            using (var context = new ApplicationDbContext())
                id = context.AdvProcSettingFiles.Where(f => f.Name == "mat.xml").OrderByDescending(f => f.CreatedDate).First().Id;
            Assert.Contains(id, Body(Send(uploader, "GET", "AdvProcSetting")));
            // The download returns PostFile's bytes 7,7.
            Assert.Equal(new byte[] { 7, 7 }, uploader.Client.GetByteArrayAsync("AdvProcSetting/" + id).Result);
            Body(Send(uploader, "GET", "AdvProcSetting/" + Guid.NewGuid()), HttpStatusCode.NotFound);
            // Uploaders may list and download but not rename.
            Body(Send(uploader, "PUT", "AdvProcSetting/" + id, "Name", "x.xml"), HttpStatusCode.Forbidden);
            Body(Send(subAdmin, "PUT", "AdvProcSetting/" + id, "Name", "mat2.xml", "Type", "MaterialMapping"));
            Body(Send(subAdmin, "DELETE", "AdvProcSetting", "Id", id));
            using (var context = new ApplicationDbContext())
                Assert.False(context.AdvProcSettingFiles.Any(f => f.Id == id));
        }
    }

    // Command files: the commands offered are read from the TPM's option definitions (COLLAPSE left out), and a model's
    // product structure is answered as a jsTree (parts with geometry, assemblies); a model without one is 404.
    [Fact]
    public void CommandFileCommandsAndProductStructure()
    {
        using (var uploader = new ApiHost("CadFileUploader"))
        {
            // The server reads option definitions from TPM/Utilities/DR under the install folder.
            string dr = Path.Combine("DraroTraTestInst", "TPM", "Utilities", "DR");
            Directory.CreateDirectory(dr);
            File.WriteAllText(Path.Combine(dr, "all_command_file_options.xml"),
                "<options><option name=\"HIDE\" category=\"View\" targetType=\"2\" /><option name=\"COLLAPSE\" /></options>");
            var commands = JArray.Parse(Body(Send(uploader, "GET", "CommandFile/AvailableCommands")));
            Assert.Equal("HIDE", (string)commands.Single()["Name"]);
            // The numeric targetType 2 comes back as the name "Part".
            Assert.Equal("Part", (string)commands.Single()["TargetTypes"][0]);

            string modelId = Guid.NewGuid().ToString();
            // Before the model has a ProductStructure.xml, the route answers 404.
            Body(Send(uploader, "GET", "CommandFile/" + modelId), HttpStatusCode.NotFound);
            Directory.CreateDirectory(Path.Combine("DraroTraTestData", "VRData", modelId));
            File.WriteAllText(Path.Combine("DraroTraTestData", "VRData", modelId, "ProductStructure.xml"),
                "<Root><Part tag=\"Car\" id=\"1\"><Part tag=\"Wheel\" id=\"2\" has_geom=\"1\" /></Part></Root>");
            var tree = JArray.Parse(Body(Send(uploader, "GET", "CommandFile/" + modelId)));
            // Each jsTree node carries its XML tag as text and its kind as type.
            Assert.Equal("Assy", (string)tree[0]["type"]);
            Assert.Equal("Wheel", (string)tree[0]["children"][0]["text"]);
            Assert.Equal("Part", (string)tree[0]["children"][0]["type"]);
        }
    }

    // Azure: the remote-rendering conversion log is listed for Admin/SubAdmin from the database; the actions that talk to
    // Azure answer 501 while no Azure account is configured (the test settings name none).
    [Fact]
    public void AzureConversionLogListedAndAzureCallsNotImplementedWithoutAccount()
    {
        using (var admin = new ApiHost("Admin"))
        using (var uploader = new ApiHost("CadFileUploader"))
        {
            using (var context = new ApplicationDbContext())
            {
                // Two log rows for one model, so the paging check below has two rows to find.
                foreach (var blob in new[] { "car.fbx", "van.fbx" })
                    context.RemoteRendererConversionLogs.Add(new DraroTra.EFModels.Azure.RemoteRendererConversionLog { ModelId = "m1", BlobName = blob, ArrSubmitDateTime = DateTime.Now });
                context.SaveChanges();
            }
            Assert.Contains("<BlobName>car.fbx</BlobName>", Body(Send(admin, "GET", "AzureRemoteRendering/ConversionLogs")));
            string page = Body(Send(admin, "GET", "AzureRemoteRendering/ConversionLogs?offset=0&limit=2"));
            // Counts the ArrConversionLog elements in the paged answer; a limit of 2 gives exactly
            // two.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(page, "<ArrConversionLog>").Count);
            Body(Send(uploader, "GET", "AzureRemoteRendering/ConversionLogs"), HttpStatusCode.Forbidden);
            // Without an Azure account, calls that would reach the service answer 501.
            Body(Send(admin, "GET", "AzureRemoteRendering/Sessions"), HttpStatusCode.NotImplemented);
            Body(Send(admin, "GET", "AzureSpatialAnchors/AsaAccessToken"), HttpStatusCode.NotImplemented);
        }
    }

    // With a storage account key set, a model's blob SAS URL made again lasts the default 7 days when no ExpiresIn is given,
    // and the expiry recorded for the model is the shorter one asked for.
    [Fact]
    public void ModelSasUrlRegeneratedForRequestedTime()
    {
        // The controller type holds the static flags set by reflection below.
        var controller = typeof(DraroTra.Controllers.AzureRemoteRenderingController);
        // Runs the static constructor now, so its own set-up of the static fields cannot come
        // after, and undo, the values set below.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(controller.TypeHandle);
        string modelId = Guid.NewGuid().ToString();
        string[] keys = { "AzureStorageAccountName", "AzureStorageAccountKey", "RemoteRendererOutputBlobContainerName" }, flags = { "_haveArrStorageAccountInfo", "_canMakeSasUrls" };
        Setting(keys[0], "account");
        Setting(keys[1], Convert.ToBase64String(new byte[64]));
        Setting(keys[2], "output");
        // Both private static flags are turned on, as they would be once the storage settings were
        // read.
        foreach (string flag in flags)
            controller.GetField(flag, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, true);
        // The try is nested inside the host's using, so the flags and settings are put back even
        // if an assertion fails.
        using (var user = new ApiHost("CadFileUploader"))
        try
        {
            using (var context = new ApplicationDbContext())
            {
                // The model's remote-renderable row gives the route a blob name to sign.
                context.RemoteRenderableModels.Add(new DraroTra.EFModels.Azure.RemoteRenderableModel { Id = Guid.NewGuid().ToString(), ModelId = modelId, BlobName = "car.arrAsset" });
                context.SaveChanges();
            }
            // No ExpiresIn is sent; x,y only gives the POST a body.
            string url = Body(Send(user, "POST", "AzureRemoteRendering/RegenerateBlobSas/" + modelId, "x", "y"));
            // Reads the SAS query parameter se, which holds the expiry time, and unescapes it
            // before parsing.
            var expires = DateTimeOffset.Parse(Uri.UnescapeDataString(System.Text.RegularExpressions.Regex.Match(url, "[?&]se=([^&]+)").Groups[1].Value));
            // More than six days ahead fits the seven-day default.
            Assert.True(expires > DateTimeOffset.UtcNow.AddDays(6), url);
            using (var context = new ApplicationDbContext())
            {
                // The stored expiry is moved into the past, so the next regeneration must write a
                // new one.
                context.RemoteRenderableModels.Single(m => m.ModelId == modelId).SasUrlExpiryDate = DateTime.Now.AddMinutes(-1);
                context.SaveChanges();
            }
            // The expiry asked for is one hour.
            Body(Send(user, "POST", "AzureRemoteRendering/RegenerateBlobSas/" + modelId, "ExpiresIn", "01:00:00"));
            using (var context = new ApplicationDbContext())
                Assert.True(context.RemoteRenderableModels.Single(m => m.ModelId == modelId).SasUrlExpiryDate < DateTime.Now.AddHours(2));
        }
        finally
        {
            // Flags are cleared and settings emptied, so other tests see no storage account.
            foreach (string flag in flags)
                controller.GetField(flag, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
            foreach (string key in keys)
                Setting(key, "");
        }
    }

    // A Teamcenter item subscribed to by an uploader with a Teamcenter user id (node read from the Teamcenter API stand-in),
    // its node answered through the API, its schedule edited (not by another uploader), then checked for updates as 011's
    // timer does: the new file is downloaded and submitted to the TPM master (stand-in); then unsubscribed. Unknown id: 404.
    // The user's notification builds the site's address with VirtualPathUtility, so this runs in its own AppDomain
    // (see UsersApiTests.AdminCreatesAndEditsUser).
    [Fact]
    public void TeamcenterSubscribeCheckForUpdatesUnsubscribe()
    {
        // The new domain uses the same base directory and configuration file, so it loads the same
        // assemblies and settings.
        var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
        var domain = AppDomain.CreateDomain("Teamcenter", null, setup);
        // CreateInstanceAndUnwrap gives a proxy to the object in the other domain. Run returns
        // null on success or the exception text on failure, so the assertion runs here. The domain
        // is unloaded in finally even if creation throws.
        try { string failure = ((TeamcenterSubscribeRun)domain.CreateInstanceAndUnwrap(typeof(TeamcenterSubscribeRun).Assembly.FullName, typeof(TeamcenterSubscribeRun).FullName)).Run(); Assert.True(failure == null, failure); }
        finally { AppDomain.Unload(domain); }
    }

    // A Teamcenter item imported by an uploader with a Teamcenter user id, through the Teamcenter API stand-in on one site or, in
    // multi-site mode, on a defined site through a session; its model is listed and downloaded while the stand-in grants the
    // user read access to its file, hidden and refused once it does not. Unknown item: 500 with the API's answer.
    [Theory, InlineData(false), InlineData(true)]
    public void TeamcenterImportIsCheckedForAccess(bool multiSite)
    {
        // Set directly, since site start-up does not run here.
        SetStarted("_TeamcenterApiAvailable", true);
        SetStarted("_httpClient", new HttpClient());
        SetStarted("_ServerUrlForTpm", "http://127.0.0.1/");
        // fileUid is new in each run and names the file, the node and the server definition, so
        // both InlineData runs stay apart.
        string store = Path.GetFullPath(Path.Combine("DraroTraTestData", "Tc")), fileUid = Guid.NewGuid().ToString("N"), site = "http://tc.test/" + fileUid;
        Directory.CreateDirectory(Path.Combine(store, "files", fileUid));
        Directory.CreateDirectory(Path.Combine(store, "nodes"));
        Directory.CreateDirectory(Path.Combine(store, "access"));
        // The node file is named after the Uid that the import asks for, "item" + fileUid.
        File.WriteAllText(Path.Combine(store, "nodes", "item" + fileUid + ".json"), "{\"itemId\":\"P-2\",\"itemName\":\"Wheel\",\"itemRevUid\":\"rev2\",\"itemRevId\":\"B\",\"fileUid\":\"" + fileUid + "\"}");
        File.WriteAllBytes(Path.Combine(store, "files", fileUid, "wheel.jt"), new byte[] { 4, 5 });
        // The access file is named for the Teamcenter user id "tcr" and lists the file ids it may
        // read. Emptying it later takes the access away.
        File.WriteAllText(Path.Combine(store, "access", "tcr.txt"), fileUid);
        foreach (string key in new[] { "Lanromex_TeamcenterAccessCheckBeforeDownload", "Lanromex_TeamcenterAccessCheckBeforeListing" })
            Setting(key, "true");
        // The theory runs once with multi-site mode off and once with it on.
        Setting("Lanromex_TeamcenterApiSupportsMultiTcSites", multiSite.ToString());
        // The port matches the TeamcenterApiServer started below.
        Setting("Lanromex_TeamcenterApiServerUrl", "http://127.0.0.1:18761");
        DraroTra.Global.HealthAnalyser = new DraroTra.Logic.HealthAnalyser();
        using (var tpm = Tpm())
        using (new TeamcenterApi.TeamcenterApiServer("http://127.0.0.1:18761/", store))
        using (var uploader = new ApiHost("CadFileUploader"))
        try
        {
            using (var context = new ApplicationDbContext())
            {
                // The uploader's Teamcenter user id, matching the access file's name.
                context.TeamcenterUserIds.Add(new DraroTra.EFModels.Teamcenter.TeamcenterUserId { UserId = uploader.UserId, TcUserId = "tcr" });
                // A site definition with the same URL that the import passes, used in multi-site
                // mode.
                context.TeamcenterServerDefinitions.Add(new DraroTra.EFModels.Teamcenter.TeamcenterServerDefinition { Id = fileUid, Name = "Site", SiteUrl = site });
                context.SaveChanges();
            }
            Assert.Contains("Downloaded file 'wheel.jt'", Body(Send(uploader, "POST", "Teamcenter/ImportSubscribe", "SubmitAction", "Import", "Uid", "item" + fileUid, "Type", "Item", "SiteUrl", site, "UploadFolder", "Self")));
            // The downloaded file was submitted as the only TPM job.
            Assert.EndsWith("wheel.jt", tpm.Jobs.Single().FileName);
            string modelId;
            using (var context = new ApplicationDbContext())
            {
                // The import records the model against the file's Uid.
                modelId = context.TeamcenterModels.Single(m => m.ImanFileUID == fileUid).ModelId;
                // Seeded as a finished conversion would record it, so the model can be listed.
                context.ModelFiles.Add(new ModelFile { Id = modelId, Name = "wheel", FileSize = 2, CreatedDate = DateTime.Now, ModifiedDate = DateTime.Now });
                context.SaveChanges();
            }
            Directory.CreateDirectory(Path.Combine("DraroTraTestData", "VRData", modelId));
            // An output file, so the model can be downloaded.
            File.WriteAllBytes(Path.Combine("DraroTraTestData", "VRData", modelId, "wheel.bin"), new byte[] { 6 });
            Assert.Contains(modelId, Body(Send(uploader, "GET", "Models")));
            Body(Send(uploader, "GET", "Models/" + modelId));
            // With the access list emptied, the access checks now fail.
            File.WriteAllText(Path.Combine(store, "access", "tcr.txt"), "");
            // The check before listing hides the model.
            Assert.DoesNotContain(modelId, Body(Send(uploader, "GET", "Models")));
            // The check before download refuses it with 403.
            Body(Send(uploader, "GET", "Models/" + modelId), HttpStatusCode.Forbidden);
            // An unknown Uid is answered 500 carrying the API's "Not Found" text.
            Assert.Contains("Not Found", Body(Send(uploader, "POST", "Teamcenter/ImportSubscribe", "SubmitAction", "Import", "Uid", "none", "Type", "Item", "SiteUrl", site), HttpStatusCode.InternalServerError));
        }
        finally
        {
            // The three switches go back to false, so later tests run without access checks or
            // multi-site mode.
            foreach (string key in new[] { "Lanromex_TeamcenterAccessCheckBeforeDownload", "Lanromex_TeamcenterAccessCheckBeforeListing", "Lanromex_TeamcenterApiSupportsMultiTcSites" })
                Setting(key, "false");
        }
    }

    // An appSettings value of this process, as the site's Web.config gives it (Mono's configuration system keeps it).
    static void Setting(string key, string value)
    {
        // Reaches the private static configSystem of ConfigurationManager and, below, its
        // non-public Configuration property, whose AppSettings the running process reads.
        var system = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        var settings = ((System.Configuration.Configuration)system.GetType().GetProperty("Configuration", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(system)).AppSettings.Settings;
        // Removing first makes the update work the same whether or not the key was already there.
        settings.Remove(key);
        settings.Add(key, value);
    }
}

/// <summary>
/// A MarshalByRefObject, so the test's domain calls Run through a proxy and it executes in the new
/// domain, with that domain's static state.
/// </summary>
public class TeamcenterSubscribeRun : MarshalByRefObject
{
    /// <summary>
    /// Does the whole subscription run in this domain and returns null on success or the exception
    /// text. Nothing is thrown back across the domain boundary.
    /// </summary>
    public string Run()
    {
        try
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/"); // the site's virtual root
            SetStarted("_TeamcenterApiAvailable", true);
            SetStarted("_httpClient", new HttpClient());
            SetStarted("_ServerUrlForTpm", "http://127.0.0.1/");
            // The store lives under TcStore in the domain's base directory; fileUid is new in each
            // run.
            string store = Path.GetFullPath("TcStore"), fileUid = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(store, "nodes"));
            Directory.CreateDirectory(Path.Combine(store, "files", fileUid));
            // Node item1 points at the file through fileUid; the Api route and the subscription
            // both read it.
            File.WriteAllText(Path.Combine(store, "nodes", "item1.json"), "{\"itemId\":\"P-1\",\"itemName\":\"Bracket\",\"itemRevUid\":\"rev1\",\"itemRevId\":\"A\",\"fileUid\":\"" + fileUid + "\"}");
            File.WriteAllBytes(Path.Combine(store, "files", fileUid, "bracket.jt"), new byte[] { 1, 2, 3 });
            DraroTra.Global.HealthAnalyser = new DraroTra.Logic.HealthAnalyser();
            using (var tpm = Tpm())
            using (new TeamcenterApi.TeamcenterApiServer("http://127.0.0.1:18761/", store))
            using (var uploader = new ApiHost("CadFileUploader"))
            using (var other = new ApiHost("CadFileUploader"))
            {
                using (var context = new ApplicationDbContext())
                {
                    context.TeamcenterUserIds.Add(new DraroTra.EFModels.Teamcenter.TeamcenterUserId { UserId = uploader.UserId, TcUserId = "tcu" });
                    // Two processes with names that are new in this run, so at least one differs
                    // from the default process.
                    foreach (string name in new[] { "TcOne", "TcTwo" })
                        context.TpmProcesses.Add(new TpmProcess { Id = Guid.NewGuid().ToString(), Name = name + fileUid });
                    context.SaveChanges();
                }
                // With no alternate process the options are made for the default process, which the job is then run with.
                string defaultProcess = DraroTra.Logic.FileConversionHelper.DecideTpmProcess(), otherProcess;
                using (var context = new ApplicationDbContext())
                    otherProcess = context.TpmProcesses.Select(p => p.Name).ToList().First(n => n != defaultProcess);
                // The Api route answers the node read from the local store, which holds the item
                // name.
                Assert.Contains("Bracket", Body(Send(uploader, "GET", "Teamcenter/Api/ptme/item1")));
                string[] schedule = { "StartDate", "2020-01-01", "EndDate", "2099-01-01", "DateLocale", "en-US", "DateTimeZone", "UTC",
                    "WeeklySchedule_Period_0", "1", "WeeklySchedule_Days_0", "2", "WeeklySchedule_Times_0", "03:00" };
                // The subscription asks for otherProcess and sends its schedule in the same form.
                Body(Send(uploader, "POST", "Teamcenter/ImportSubscribe", new[] { "SubmitAction", "Subscribe", "Uid", "item1", "Type", "Item", "UploadFolder", "Self", "Process", otherProcess }.Concat(schedule).ToArray()));
                string id;
                using (var context = new ApplicationDbContext())
                    id = context.TeamcenterNodeSubscriptions.Single(s => s.AddedBy == uploader.UserId).Id;
                // Another uploader editing the subscription gets 404, not 403.
                Body(Send(other, "PUT", "Teamcenter/EditSubscription/" + id, schedule), HttpStatusCode.NotFound);
                Assert.Contains("Edited subscription", Body(Send(uploader, "PUT", "Teamcenter/EditSubscription/" + id, schedule)));
                // Checking for updates downloads the node's file and submits it, and the answer
                // lists the actions taken.
                string actions = Body(Send(uploader, "PUT", "Teamcenter/CheckForUpdates/" + id, "x", "y"));
                Assert.Contains("Downloaded file 'bracket.jt'", actions);
                Assert.EndsWith("bracket.jt", tpm.Jobs.Single().FileName);
                // The job ran with the default process, not the otherProcess named at
                // subscription.
                Assert.Equal(defaultProcess, tpm.Jobs.Single().Process);
                // An unknown subscription id is answered 404.
                Body(Send(uploader, "PUT", "Teamcenter/CheckForUpdates/" + Guid.NewGuid(), "x", "y"), HttpStatusCode.NotFound);
                Body(Send(uploader, "DELETE", "Teamcenter/Unsubscribe/" + id, "x", "y"));
                using (var context = new ApplicationDbContext())
                    Assert.False(context.TeamcenterNodeSubscriptions.Any(s => s.Id == id));
            }
            // Reaching here means every assertion held; null tells the caller there was no
            // failure.
            return null;
        }
        catch (Exception ex) { return ex.ToString(); }
    }
}
