/*
 * Runs the service's timed jobs (data retention, scheduled reprocessing, subscription checks and
 * job-status updates) against a data folder under the test binaries and checks files, rows and
 * logged service events afterwards. The static constructor runs once before any test: it empties
 * data, points TPM_PORT_SERVER at NoTpm before building the single BelraNor, and builds a Site
 * from App.config. Tests that need a job server start TpmMasterServer on port 0, point the
 * variable at its port and put NoTpm back in finally, so later tests again find none. Rows added
 * by one test remain for the others, hence the distinct ids.
 */
using System;
using System.IO;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.ScheduledReprocessing;
using DraroTra.EFModels.Teamcenter;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.EFModels.UsageLogging;
using WindowsService;
using Xunit;

// One class: the service sets EF's configuration once per process, and all jobs share the SQLite database.
public class ServiceJobTests
{
    /// <summary>
    /// Created once in the static constructor and shared by every test that runs a job.
    /// </summary>
    static readonly BelraNor service;
    static readonly Site site;
    /// <summary>
    /// Same port@host form the tests later build from tpm.Port.
    /// </summary>
    const string NoTpm = "1@127.0.0.1"; // no TPM master answers there: the tests never reach one on the default port

    static ServiceJobTests()
    {
        // Makes the relative data paths below resolve under the test binaries' folder.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        // Whatever an earlier run left under data is removed, so each process starts with an empty
        // folder.
        if (Directory.Exists("data")) Directory.Delete("data", true);
        Directory.CreateDirectory("data");
        // Set before BelraNor is built, so the service starts with no reachable job server.
        Environment.SetEnvironmentVariable("TPM_PORT_SERVER", NoTpm);
        service = new BelraNor();
        site = new Site(System.Configuration.ConfigurationManager.AppSettings["TesServerUrl"]);
    }

    static DateTime now = DateTime.Now;
    /// <summary>
    /// The current time rounded down to a quarter hour, for example 14:37 gives 14:30, worked out
    /// once so every schedule built here shares it.
    /// </summary>
    static TimeSpan slot = new TimeSpan(now.Hour, now.Minute - now.Minute % 15, 0);

    /// <summary>
    /// A weekly schedule set for today's weekday at that slot, every week, so its owner is due when
    /// a job runs now.
    /// </summary>
    static WeeklyScheduleTime DueNow(string scheduleId) =>
        new WeeklyScheduleTime { Id = scheduleId + "-w", ScheduleId = scheduleId, Period = 1, ArrayOfDays = new[] { now.DayOfWeek }, ArrayOfTimes = new[] { slot } };

    /// <summary>
    /// Service events are stored under the name prefixed with "[Service] "; only their supplied
    /// data is returned.
    /// </summary>
    static string[] ServiceEvents(string name) { using (var db = new ApplicationDbContext()) return db.LoggedEvents.Where(e => e.Name == "[Service] " + name).Select(e => e.SuppliedData).ToArray(); }

    /// <summary>
    /// Data("a", "b") gives data/a/b, relative to the current folder.
    /// </summary>
    static string Data(params string[] parts) => Path.Combine(new[] { "data" }.Concat(parts).ToArray());

    [Fact]
    public void DataDirPermissionCheckAnswersWithoutAcls()
    {
        // OnStart asks this of DataDir; under Mono there are no ACLs to read.
        Assert.True(new DirectoryInfo("data").IsReadable() && new DirectoryInfo("data").IsWriteable());
    }

    [Fact]
    public void PowerStatusChangeDoesNotStopTheService()
    {
        // A switch from battery to mains power (not a suspend query) leaves the service running.
        var other = new BelraNor();
        // OnPowerEvent is non-public and is invoked on a separate instance, leaving the shared
        // service untouched.
        typeof(BelraNor).GetMethod("OnPowerEvent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(other, new object[] { System.ServiceProcess.PowerBroadcastStatus.PowerStatusChange });
        Assert.False(other.IsStopping());
    }

    [Fact]
    public void RetentionDeletesOnlyWhatIsOlderThanItsRule()
    {
        using (var db = new ApplicationDbContext())
        {
            // Retention values in days: uploaded files older than 10 go, events older than 30 go.
            db.TesSettings.Add(new TesSetting { Id = "r1", Name = "DataRetention_UploadedFileOnNonProc", Value = "10" });
            db.TesSettings.Add(new TesSetting { Id = "r2", Name = "DataRetention_EventLog", Value = "30" });
            // Ages 20 and 1 days: only up-old passes the 10-day limit, so only its folder should
            // be removed.
            foreach (var (id, age) in new[] { ("up-old", 20), ("up-new", 1) })
            {
                db.UploadedFiles.Add(new UploadedFile { Id = id, UploadDateTime = now.AddDays(-age), FileName = "a.step" });
                Directory.CreateDirectory(Data("InputData", id));
            }
            // 40 days exceeds the 30-day event rule, 1 day does not.
            db.LoggedEvents.Add(new LoggedEvent { Name = "old", Category = "t", DateTime = now.AddDays(-40) });
            db.LoggedEvents.Add(new LoggedEvent { Name = "new", Category = "t", DateTime = now.AddDays(-1) });
            db.SaveChanges();
        }
        Directory.CreateDirectory(Data("Temp", "WebViewer", "new"));
        Directory.CreateDirectory(Data("Temp", "WebViewer", "old"));
        // No setting row is added for WebViewer temp folders, yet the 3-day-old one is expected to
        // go while the new one stays.
        Directory.SetLastWriteTime(Data("Temp", "WebViewer", "old"), now.AddDays(-3));

        service.RunDataRetentionRules(null);

        Assert.False(Directory.Exists(Data("InputData", "up-old")));
        Assert.True(Directory.Exists(Data("InputData", "up-new")));
        Assert.False(Directory.Exists(Data("Temp", "WebViewer", "old")));
        Assert.True(Directory.Exists(Data("Temp", "WebViewer", "new")));
        using (var db = new ApplicationDbContext())
            Assert.Equal(new[] { "new" }, db.LoggedEvents.Where(e => e.Category == "t").Select(e => e.Name).ToArray());
    }

    [Fact]
    public void RetentionHookWithoutSettingRowRunsLaterRules()
    {
        // No DataRetention_UploadedFileOnProcOk row: the web server's success hook skips that rule and still applies BellelinFile.
        using (var db = new ApplicationDbContext())
        {
            // Value Delete is expected to remove the model's .bellelin file once processing
            // succeeds.
            db.TesSettings.Add(new TesSetting { Id = "r3", Name = "DataRetention_BellelinFile", Value = "Delete" });
            db.SaveChanges();
        }
        Directory.CreateDirectory(Data("VRData", "hook-model"));
        File.WriteAllText(Data("VRData", "hook-model", "m.bellelin"), "x");

        // Reports success for upload hook-up and model hook-model; the call returns true even with
        // one rule's setting row absent.
        Assert.True(DraroTra.Logic.DataRetentionManager.OnDataProcessedSuccess("hook-up", "hook-model", 1));
        Assert.False(File.Exists(Data("VRData", "hook-model", "m.bellelin")));
    }

    [Fact]
    public void DueScheduleIsRunAndLogged()
    {
        Directory.CreateDirectory(Data("InputData", "frs-up"));
        File.WriteAllText(Data("InputData", "frs-up", "part.step"), "ISO-10303-21;");
        // Job id 7 is what must survive the failed resubmission.
        var log = new FileConversionLog { InputFileId = "frs-up", OutputFileId = "frs-model", TpmJobId = 7, TpmProcess = "Default", TpmStatus = "Ok" };
        using (var db = new ApplicationDbContext())
        {
            db.UploadedFiles.Add(new UploadedFile { Id = "frs-up", UploadDateTime = now, FileName = "part.step" });
            db.ConversionLogs.Add(log);
            db.TpmProcesses.Add(new TpmProcess { Id = "p", Name = "Default" });
            // frs started 8 days ago and last ran 7 days ago; frs-later starts tomorrow, so only
            // frs counts as active in the summary.
            db.FileReprocessingSchedules.Add(new FileReprocessingSchedule { Id = "frs", UploadedFileId = "frs-up", ModelId = "frs-model", StartDate = now.AddDays(-8), LatestRunStart = now.AddDays(-7), Enabled = true });
            db.FileReprocessingSchedules.Add(new FileReprocessingSchedule { Id = "frs-later", UploadedFileId = "frs-up", ModelId = "frs-model", StartDate = now.AddDays(1), Enabled = true });
            db.WeeklyScheduledTimes.Add(DueNow("frs"));
            db.WeeklyScheduledTimes.Add(DueNow("frs-later"));
            db.SaveChanges();
        }

        service.RunScheduledFileReprocessing(null);

        // The web server tried to resubmit the conversion (no TPM server here: refused, the job kept) and the service logged its summary.
        using (var db = new ApplicationDbContext())
            Assert.Equal(7, db.ConversionLogs.Find(log.Id).TpmJobId);
        Assert.Contains("Active=1, ToRun=1, SubmitOk=0, SubmitFail=1", ServiceEvents("Summary"));
    }

    // As Application_Start sets them with Ford_TeamcenterApiAvailable and a Teamcenter API URL (SelmeNiaApiServerUrl in App.config).
    static void SetStarted(string field, object value) =>
        typeof(DraroTra.Global).GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, value);

    [Fact]
    public void DueSubscriptionsCheckedResultSavedOrFailureLogged()
    {
        // "item1" is served by the Teamcenter API stand-in with a new file; "gone" is unknown there (010 answers 500).
        Directory.CreateDirectory(Data("tc", "files", "f1"));
        Directory.CreateDirectory(Data("tc", "nodes"));
        // The node's fileUid f1 names the folder holding bracket.jt, the file expected to be
        // submitted.
        File.WriteAllText(Data("tc", "nodes", "item1.json"), "{\"itemId\":\"P-1\",\"itemName\":\"Bracket\",\"itemRevUid\":\"rev1\",\"itemRevId\":\"A\",\"fileUid\":\"f1\"}");
        File.WriteAllBytes(Data("tc", "files", "f1", "bracket.jt"), new byte[] { 1, 2, 3 });
        using (var db = new ApplicationDbContext())
        {
            foreach (var (id, uid) in new[] { ("tc", "item1"), ("tc-gone", "gone") })
            {
                // tc was last checked 7 days ago, tc-gone never; both are due at today's slot.
                db.TeamcenterNodeSubscriptions.Add(new TeamcenterNodeSubscription { Id = id, UID = uid, ItemUID = uid, TcUserId = "tcu", ModelId = id + "-model", StartDate = now.AddDays(-8), LatestScheduledCheck = id == "tc" ? now.AddDays(-7) : (DateTime?)null, AddedDateTime = now, Enabled = true });
                db.WeeklyScheduledTimes.Add(DueNow(id));
                db.TeamcenterNodeSubscriptionFileProcessingSettings.Add(new TeamcenterNodeSubscriptionFileProcessingSettings { Id = id + "-p", SubscriptionId = id, TpmProcess = "Default" });
            }
            db.SaveChanges();
        }
        SetStarted("_TeamcenterApiAvailable", true);
        SetStarted("_httpClient", new System.Net.Http.HttpClient());
        DraroTra.Global.HealthAnalyser = new DraroTra.Logic.HealthAnalyser(); // as the start-up steps do
        // Port 0 lets the operating system choose a free port, read back through tpm.Port.
        using (var tpm = new TpmMaster.TpmMasterServer(0, "TpmJobs"))
        using (new TeamcenterApi.TeamcenterApiServer(System.Configuration.ConfigurationManager.AppSettings["SelmeNiaApiServerUrl"] + "/", Data("tc")))
        try
        {
            // Set only once the server exists, because its port is known only then.
            Environment.SetEnvironmentVariable("TPM_PORT_SERVER", tpm.Port + "@127.0.0.1");
            service.RunTeamcenterDataUpdates(null);
            // Exactly one job reaches the server, the one for tc's file.
            Assert.EndsWith("bracket.jt", tpm.Jobs.Single().FileName);
        }
        finally { Environment.SetEnvironmentVariable("TPM_PORT_SERVER", NoTpm); DraroTra.Global.HealthAnalyser = null; }

        using (var db = new ApplicationDbContext())
        {
            // The saved check result of tc records that its file was resubmitted.
            Assert.Contains("\"Resubmitted\":true", db.TeamcenterNodeSubscriptions.Find("tc").LatestScheduledCheckResult);
            // A failed check leaves LatestScheduledCheck unset.
            Assert.Null(db.TeamcenterNodeSubscriptions.Find("tc-gone").LatestScheduledCheck);
        }
        Assert.Contains("Error response or timeout when asking TVP to check subscription id=tc-gone.", ServiceEvents("Check Fail"));
        Assert.Contains("Active=2, ActiveNotChecked=2, ChecksDue=2, CheckOk=1, CheckFail=1, CheckOkUpdate=1", ServiceEvents("SubscriptionCheckSummary"));
    }

    [Fact]
    public void TpmJobStatusRecordsFinishedJobsAndLogsAnUnreachableMaster()
    {
        // No TPM master answering: the web server answers 503 and the service logs it.
        service.RunTpmJobStatusToTvpDatabaseUpdates(null);
        Assert.Contains(ServiceEvents("Check Fail"), e => e.EndsWith("The TPM master service is not reachable."));

        using (var tpm = new TpmMaster.TpmMasterServer(0, "TpmJobs"))
        try
        {
            Environment.SetEnvironmentVariable("TPM_PORT_SERVER", tpm.Port + "@127.0.0.1");
            var log = new FileConversionLog { InputFileId = "tpm-up", OutputFileId = "tpm-model", TpmProcess = "Default" };
            using (var socket = new DraroTra.Logic.TpmSocket.SocketConnectionToTpm())
                log.TpmJobId = socket.SubmitJobDirect("Default", "part.step", "", null);
            using (var db = new ApplicationDbContext()) { db.ConversionLogs.Add(log); db.SaveChanges(); }
            // Marks the job Completed on the server, so the next run copies that status into the
            // log row.
            tpm.Finish(log.TpmJobId, "Completed", "converted");

            service.RunTpmJobStatusToTvpDatabaseUpdates(null);

            using (var db = new ApplicationDbContext())
                Assert.Equal("Completed", db.ConversionLogs.Find(log.Id).TpmStatus);
        }
        finally { Environment.SetEnvironmentVariable("TPM_PORT_SERVER", NoTpm); }
    }
}
