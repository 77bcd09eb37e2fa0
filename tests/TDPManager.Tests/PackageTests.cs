/*
 * Builds real package files in a temporary folder and checks PackageModel and MainWindowViewModel
 * against them. Each test instance makes its own source tree of small text files, each holding
 * "data of " plus its relative name, and Dispose removes the whole tree. PackageModel tests add
 * files and folders, set root and attach flags, save to a zip with a manifest.xml, reopen it and
 * extract it. View-model tests go through TDPModel with one of two dispatchers: one runs work at
 * once, and the other holds it until Run is called. A dialog service presses Cancel on any
 * progress dialog. Background commands are awaited through vm.IsReady, with a five-second limit.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using TDPManager.Experience;
using TDPManager.Model;
using TDPManager.Services;
using TDPManager.TDP;
using TDPManager.ViewModels;
using Xunit;

// One class, so the tests that share PackageModel's static events and TDP_PUBLISH_PATH run one after another.
public class PackageTests : IDisposable
{
    /// <summary>
    /// Runs each dispatched action at once on the calling thread, so model events reach the view
    /// model before the model call returns; the extra arguments are ignored.
    /// </summary>
    class Now : IDispatcherService { public void BeginInvoke(Action m, params object[] a) => m(); }

    // Queues work as WPF's dispatcher does for a worker thread; Run plays the UI thread getting to it.
    class Queued : IDispatcherService
    {
        /// <summary>
        /// Concurrent because BeginInvoke may be called from a background worker while the test
        /// thread drains the queue.
        /// </summary>
        readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        public void BeginInvoke(Action m, params object[] a) => queue.Enqueue(m);
        /// <summary>
        /// Keeps dequeuing until the queue is empty, so work queued by an action it runs is run in
        /// the same call.
        /// </summary>
        public void Run() { while (queue.TryDequeue(out var m)) m(); }
    }

    // The dialog service as the window's: the progress dialog's view model on the job's worker; its Cancel button,
    // pressed at once, runs only when the command allows it (as WPF's Button does); messages are kept.
    class Dialogs : IDialogService
    {
        /// <summary>
        /// Holds only the most recent error or plain message, which the upload test reads.
        /// </summary>
        public string Shown;
        public void ShowErrorMessage(string message, string title) => Shown = message;
        public void ShowMessage(string message, string title) => Shown = message;
        /// <summary>
        /// Every other dialog returns null, as if it were closed with no choice.
        /// </summary>
        public bool? ShowDialog(object viewModel, object ownerViewModel = null, bool isDialog = true) => null;
        public bool? ShowProgressDialog(object viewModel, string message, BackgroundWorker worker)
        {
            var dialog = new ProgressDialogViewModel(message, worker);
            // If the worker does not allow cancelling, CanExecute is false and nothing is pressed,
            // so the job runs to its end.
            if (dialog.CancelCommand.CanExecute(null)) dialog.CancelCommand.Execute(null);
            // Waits up to five seconds for the dialog to record a result; if none comes, null is
            // returned.
            SpinWait.SpinUntil(() => dialog.DialogResult != null, 5000);
            return dialog.DialogResult;
        }
        public bool? ShowOpenFileDialog(string title, string filter, ref string fileName) => null;
        public bool? ShowOpenFilesDialog(string title, string filter, ref string[] fileNames) => null;
        public bool? ShowBrowsePathDialog(string title, ref string pathName) => null;
        public bool? ShowSaveFileDialog(string title, ref string fileName, string filter = null) => null;
    }

    static PackageTests()
    {
        // Resolves every assembly whose name starts with "Presentation" to this test assembly, so
        // the System.Windows types defined in Wpf.cs are used when the package and view-model code
        // ask for those assemblies.
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) => e.Name.StartsWith("Presentation") ? typeof(PackageTests).Assembly : null;
    }

    /// <summary>
    /// A new Guid in "N" form gives each test instance its own folder. Files live in "src", and
    /// tests put siblings such as "out" and "publish" beside it, so that deleting the parent
    /// removes them all.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "tdp" + Guid.NewGuid().ToString("N"), "src");

    public PackageTests()
    {
        // Creating sub/deep also creates src and sub; the file names use '/' so Path.Combine
        // yields nested paths.
        Directory.CreateDirectory(Path.Combine(dir, "sub", "deep"));
        foreach (var f in new[] { "Part.plmxml", "notes.txt", "Other.plmxml", "sub/inner.plmxml", "sub/deep/d.txt" })
            File.WriteAllText(Path.Combine(dir, f), "data of " + f);
    }

    /// <summary>
    /// Recursive delete of the Guid folder, which takes src and any output folders made by a test.
    /// </summary>
    public void Dispose() => Directory.Delete(Path.GetDirectoryName(dir), true);

    string P(string name) => Path.Combine(dir, name);

    /// <summary>
    /// Ordinal sort puts uppercase before lowercase and '/' before letters, e.g. "Part.plmxml" &lt;
    /// "notes.txt" &lt; "sub/" &lt; "sub/deep/" &lt; "sub/deep/d.txt" &lt; "sub/inner.plmxml", so
    /// expected arrays can be written in a fixed order.
    /// </summary>
    static string[] Names(PackageModel p) => p.Contents.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// When no dispatcher is given, Now is used. dialogs may stay null, and the view model shares
    /// the ExperienceServerModel singleton.
    /// </summary>
    static MainWindowViewModel NewVm(out TDPModel model, IDispatcherService dispatcher = null, IDialogService dialogs = null)
    {
        dispatcher = dispatcher ?? new Now();
        model = new TDPModel(dispatcher);
        return new MainWindowViewModel(dialogs, dispatcher, model, ExperienceServerModel.Instance);
    }

    static void Save(MainWindowViewModel vm)
    {
        vm.SaveCommand.Execute(null);
        // The assertion makes a save that never finishes fail the test instead of letting it go on
        // with a half-written file.
        Assert.True(SpinWait.SpinUntil(() => vm.IsReady, 5000));
    }

    [Fact]
    public void NewPackage_AddSaveReopenExtract()
    {
        // An empty NewPackage.tdp already exists, so the new package is expected to take the next
        // free name, NewPackage1.tdp.
        File.WriteAllText(P("NewPackage.tdp"), "");
        var p = new PackageModel(P("NewPackage.tdp"), true);
        Assert.Equal(P("NewPackage1.tdp"), p.FileName);

        // Adding the folder "sub" brings in entries for the folder itself and its subfolder, each
        // ending in '/', as well as every file below them.
        Assert.True(p.AddFiles(new[] { P("Part.plmxml"), P("notes.txt"), P("sub") }));
        var expected = new[] { "Part.plmxml", "notes.txt", "sub/", "sub/deep/", "sub/deep/d.txt", "sub/inner.plmxml" };
        Assert.Equal(expected, Names(p));
        // Only top-level .plmxml files start as root.
        Assert.Equal(new[] { "Part.plmxml" }, p.GetRootFiles());
        // Each added entry remembers the disk path it was taken from.
        Assert.Equal(P("notes.txt"), p.GetFileOriginalPath("notes.txt"));
        p.SetAttached("notes.txt", true);
        // Changing a flag is expected to mark the package modified, which Save then clears.
        Assert.True(p.IsAttached("notes.txt") && p.IsModified);

        Assert.True(p.Save(p.FileName));
        Assert.False(p.IsModified);
        using (var zip = ZipFile.OpenRead(p.FileName))
        {
            // The archive holds exactly the added entries plus manifest.xml, folder entries
            // included.
            Assert.Equal(expected.Concat(new[] { "manifest.xml" }).OrderBy(n => n, StringComparer.Ordinal), zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
            // The manifest lists files only, in the order added, each with its RootFlag and
            // AttachFlag values.
            var manifest = XDocument.Load(zip.GetEntry("manifest.xml").Open()).Root;
            Assert.Equal("TDP_Contents", manifest.Name.LocalName);
            // Nested files are written with this platform's separator (Path.Combine): '/' here, '\' on Windows.
            Assert.Equal(new[] { "Part.plmxml true false", "notes.txt false true", "sub/inner.plmxml false false", "sub/deep/d.txt false false" },
                manifest.Elements("FileEntry").Select(e => $"{e.Attribute("Name").Value} {e.Attribute("RootFlag").Value} {e.Attribute("AttachFlag").Value}"));
        }

        // Reopened without the second argument, so the entries and flags are read back from the
        // saved archive.
        var again = new PackageModel(p.FileName);
        Assert.Equal(expected, Names(again));
        Assert.True(again.IsRoot("Part.plmxml") && again.IsAttached("notes.txt") && !again.IsRoot("notes.txt"));

        // "out" sits beside src, so Dispose removes it too.
        var outDir = Path.Combine(dir, "..", "out");
        again.ExtractFiles(outDir);
        Assert.Equal("data of Part.plmxml", File.ReadAllText(Path.Combine(outDir, "Part.plmxml")));
        // The manifest is package metadata and is not written out as a file.
        Assert.False(File.Exists(Path.Combine(outDir, "manifest.xml")));
        // Entry names are turned into Windows paths, so on this platform a nested entry lands as one name with backslashes.
        Assert.Equal("data of sub/deep/d.txt", File.ReadAllText(Path.Combine(outDir, "sub\\deep\\d.txt")));
    }

    [Fact]
    public void RenameEvents_FollowTheLastRootUntilSaved()
    {
        var vm = NewVm(out var model);
        Assert.True(model.AddFilesToContents(new[] { P("Part.plmxml") }));    // OnFirstFilesAdded
        // The first file added fixes the package folder, and the name follows that file.
        Assert.StartsWith(dir, vm.FileName);
        Assert.EndsWith("Part.tdp", vm.FileName);

        model.AddFilesToContents(new[] { P("Other.plmxml"), P("notes.txt") }); // OnFilesAdded
        // Adding a later root file moves the name to it.
        Assert.EndsWith("Other.tdp", vm.FileName);

        vm.PackageContents.Single(e => e.Name == "Other.plmxml").IsRoot = false; // OnAnyRootSet
        // Clearing the root flag on Other.plmxml moves the name back to the remaining root,
        // Part.plmxml.
        Assert.EndsWith("Part.tdp", vm.FileName);

        vm.SelectedEntry = vm.PackageContents.Single(e => e.Name == "Part.plmxml");
        vm.DeleteEntryCommand.Execute(null);                                       // OnEntryRemoved
        // Deleting runs in the background, so the name is checked only once the view model is
        // ready again.
        Assert.True(SpinWait.SpinUntil(() => vm.IsReady, 5000));
        // With no root file left, the name falls back to NewPackage.tdp.
        Assert.Equal("NewPackage.tdp", Path.GetFileName(vm.FileName));

        Save(vm);
        Assert.True(File.Exists(vm.FileName));
        model.AddFilesToContents(new[] { P("Part.plmxml") });
        // Once saved, adding a new root file no longer renames the package.
        Assert.Equal("NewPackage.tdp", Path.GetFileName(vm.FileName));
    }

    [Fact]
    public void PublishMode_DeletingTheRootMovesIt_ThenSaveAndPublish()
    {
        var publish = Path.Combine(dir, "..", "publish");
        Directory.CreateDirectory(publish);
        // Setting this variable puts the view model into publish mode; the finally block clears it
        // even when an assertion fails.
        Environment.SetEnvironmentVariable("TDP_PUBLISH_PATH", publish);
        try
        {
            var queued = new Queued();
            var vm = NewVm(out var model, queued);
            Assert.True(vm.IsPublishMode);
            model.AddFilesToContents(new[] { P("Part.plmxml"), P("notes.txt") });
            // Runs the queued events so PackageContents is filled before an entry is picked from
            // it.
            queued.Run();
            // Setting the name directly makes Save write Pub.tdp beside src.
            model.ActivePackage.FileName = Path.Combine(dir, "..", "Pub.tdp");
            Save(vm);

            // The first entry is Part.plmxml, the only root, since notes.txt is not a .plmxml
            // file.
            vm.SelectedEntry = vm.PackageContents[0];
            vm.DeleteEntryCommand.Execute(null);
            Assert.True(SpinWait.SpinUntil(() => vm.IsReady, 5000));
            // The deletion's queued updates must run before the view model's contents are read.
            queued.Run();
            Assert.Equal("notes.txt", vm.PackageContents.Single().Name);
            // With the root deleted, the one remaining entry is expected to become root.
            Assert.True(vm.PackageContents[0].IsRoot);

            Save(vm);
            var again = new PackageModel(model.ActivePackage.FileName);
            Assert.Equal(new[] { "notes.txt" }, Names(again));
            Assert.Equal(new[] { "notes.txt" }, again.GetRootFiles());

            // An empty string means publishing succeeded, and Pub.tdp is copied into the publish
            // folder.
            Assert.Equal("", model.PublishContents());
            Assert.True(File.Exists(Path.Combine(publish, "Pub.tdp")));
            // Publishing a second time returns a non-empty message because the file is already
            // there.
            Assert.NotEqual("", model.PublishContents()); // no overwrite
        }
        finally { Environment.SetEnvironmentVariable("TDP_PUBLISH_PATH", null); }
    }

    [Fact]
    public void Upload_CancelInTheProgressDialogRaisesNothing()
    {
        var dialogs = new Dialogs();
        var vm = NewVm(out var model, dialogs: dialogs);
        model.AddFilesToContents(new[] { P("Part.plmxml") });
        vm.UploadCommand.Execute(null);
        // The only message kept is the upload failure with no authenticated user; the cancel press
        // adds nothing after it.
        Assert.Equal("Failed to upload file.\nNo authenticated user", dialogs.Shown);
    }

    // A nested entry named with '/' (as Path.Combine names it here) takes its flag; a saved package saved as another file keeps its content.
    [Fact]
    public void SavedPackage_SavedAsAnotherFile_KeepsFlagsAndContent()
    {
        var p = new PackageModel(P("A.tdp"), true);
        Assert.True(p.AddFiles(new[] { P("notes.txt"), P("sub") }));
        // The flag is set under the '/' name that Path.Combine gave the nested file when it was
        // added.
        p.SetAttached("sub/inner.plmxml", true);
        Assert.True(p.Save(p.FileName));

        // The package is opened from A.tdp and saved as B.tdp; its flags and file contents must
        // carry over.
        Assert.True(new PackageModel(p.FileName).Save(P("B.tdp")));
        var again = new PackageModel(P("B.tdp"));
        Assert.True(again.IsAttached("sub/inner.plmxml"));
        using (var zip = ZipFile.OpenRead(P("B.tdp")))
            Assert.Equal("data of notes.txt", new StreamReader(zip.GetEntry("notes.txt").Open()).ReadToEnd());
    }

    [Fact]
    public void ErrorPaths()
    {
        var p = new PackageModel(P("E.tdp"), true);
        // A missing file makes AddFiles fail, and no entry is left behind.
        Assert.False(p.AddFiles(new[] { P("missing.plmxml") }));
        Assert.Empty(p.Contents);
        Assert.True(p.AddFiles(new[] { P("notes.txt") }));
        // Saving under a .zip name is expected to fail and write nothing.
        Assert.False(p.Save(P("E.zip")));
        Assert.False(File.Exists(P("E.zip")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not xml")]
    public void PackageWithoutReadableManifest_GetsOneFromItsEntries(string manifest)
    {
        var file = P("Bare.tdp");
        // The archive is built by hand. In the null case there is no manifest at all, and in the
        // other case the manifest is not XML.
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(P("Part.plmxml"), "Part.plmxml");
            zip.CreateEntryFromFile(P("notes.txt"), "notes.txt");
            if (manifest != null)
                using (var w = new StreamWriter(zip.CreateEntry("manifest.xml").Open())) w.Write(manifest);
        }
        var p = new PackageModel(file);
        Assert.Equal(new[] { "Part.plmxml", "notes.txt" }, Names(p));
        // With the manifest rebuilt from the entries, only the top-level .plmxml file starts as
        // root.
        Assert.Equal(new[] { "Part.plmxml" }, p.GetRootFiles());
    }
}
