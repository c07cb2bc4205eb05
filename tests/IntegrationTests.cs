using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Microsoft.CSharp;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QuaviBex;
using RenderBoss;
using Xunit;

namespace Tests
{
    /// <summary>Updates, notifications, telemetry, support and the After Effects integration, against the web stand-in.</summary>
    public class IntegrationTests : IDisposable
    {
        readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "integ" + Guid.NewGuid())).FullName;
        readonly string records;
        WebStandIn.WebServer server;

        public IntegrationTests()
        {
            records = Path.Combine(work, "records");
            Directory.CreateDirectory(records);
        }

        public void Dispose()
        {
            server?.Stop();
            Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", null);
            Directory.SetCurrentDirectory(cwd);
            Registry.LocalMachine.DeleteSubKeyTree(AEKey, false);
        }

        string AEKey = @"SOFTWARE\Adobe\After Effects\18.0";
        readonly string cwd = Environment.CurrentDirectory;

        // After Effects 2021 as its installer leaves it: '<Program Files>/Adobe/Adobe After Effects 2021/Support Files' with
        // AfterFX (the stand-in), and the registry key with its InstallPath. Mono's Program Files folder is "" (relative
        // paths), so the folder holding 'Adobe' is the current one during the test.
        void InstallAE()
        {
            var support = Directory.CreateDirectory(Path.Combine(work, "Program Files", "Adobe", "Adobe After Effects 2021", "Support Files")).FullName;
            foreach (var f in Directory.GetFiles(Path.Combine(Boss.Stubs, "AfterEffects", "bin", "Debug", "net48")))
                File.Copy(f, Path.Combine(support, Path.GetFileName(f)));
            using (var key = Registry.LocalMachine.CreateSubKey(AEKey)) key.SetValue("InstallPath", support + Path.DirectorySeparatorChar);
            Directory.SetCurrentDirectory(Path.Combine(work, "Program Files"));
        }

        // A job as the AE extension describes it (tests/Boss.cs), using the given effects
        static BossFileInfo Job(string workFolder, string name, params string[] effects)
        {
            var info = Boss.JobInfo(workFolder, name, Boss.Item(1, name, Path.Combine(workFolder, "Out", name + "_[####].png"), 1));
            info.effectsUsed = effects.Select(e => new AEEffect(e, e)).ToArray();
            return info;
        }

        // The job in the work folder's Render Items, where the AE extension writes it
        static void DropJob(string workFolder, string name, params string[] effects) => Boss.WriteJob(workFolder, Job(workFolder, name, effects));

        void Serve(int port, string package)
        {
            server = new WebStandIn.WebServer(port, package ?? work, records);
            server.Start();
            Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", "http://127.0.0.1:" + port);
        }

        string[] Records(string name) => Directory.GetFiles(records).Where(f => f.Contains(name)).Select(File.ReadAllText).ToArray();

        static string AppFolder => IO.GetFilepathInAppFolder("");

        // A program compiled by the run; resources are embedded under their file names.
        static void Compile(string exe, string source, params string[] resources)
        {
            var options = new CompilerParameters(new[] { "System.dll", "System.IO.Compression.dll", "System.IO.Compression.FileSystem.dll" }, exe) { GenerateExecutable = true };
            options.EmbeddedResources.AddRange(resources);
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
        }

        // The update the stand-in offers: a package folder written with AppInfo.Save (bin/AE Render Boss.exe, a program that
        // records that it started; the installer beside it) and updater.exe, which unpacks that package into its working
        // folder as the self-unpacking updater does.
        string MakeUpdatePackage(string version)
        {
            var pkg = Path.Combine(work, "package");
            var bin = Directory.CreateDirectory(Path.Combine(pkg, "bin")).FullName;
            Compile(Path.Combine(bin, "AE Render Boss.exe"),
                "class P { static void Main() { System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(P).Assembly.Location.Replace('\\\\', '/')), \"started.txt\"), \"" + version + "\"); } }");
            var here = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var f in new[] { "Render Boss Installer.exe", "QuaviBex.dll", "Newtonsoft.Json.dll", "RestSharp.dll" })
                File.Copy(Path.Combine(here, f), Path.Combine(pkg, f));
            new AppInfo("Render Boss", version, pkg) { files = new[] { new AppFile("AE Render Boss.exe", bin) }, MainExe = "AE Render Boss.exe" }.Save(pkg);
            var zip = Path.Combine(work, "package.zip");
            ZipFile.CreateFromDirectory(pkg, zip);
            Compile(Path.Combine(pkg, "updater.exe"),
                "using System.IO; using System.IO.Compression; class U { static void Main() { " +
                "using (var a = new ZipArchive(typeof(U).Assembly.GetManifestResourceStream(\"package.zip\"))) foreach (var e in a.Entries) { " +
                "var f = Path.Combine(System.Environment.CurrentDirectory, e.FullName); Directory.CreateDirectory(Path.GetDirectoryName(f)); " +
                "if (e.Name != \"\") e.ExtractToFile(f, true); } } }", zip);
            return pkg;
        }

        // Update as the remote action / timed check asks it (restart, no messages): the newer package is downloaded,
        // unpacked and checked; PrepareUpdateProcess readies AutoUpdateRunner (beside the entry program) in the app folder
        // and the program exits running it; the runner runs the updater there, which lays the package over the app folder,
        // and starts bin/AE Render Boss.exe: the new version, which records its version.
        [Fact]
        public void UpdateToANewerVersionInstallsItAndStartsIt()
        {
            Serve(7461, MakeUpdatePackage("9.2.0.0"));
            var installed = Path.Combine(AppFolder, "bin", "started.txt");
            if (Directory.Exists(Path.Combine(AppFolder, "bin"))) Directory.Delete(Path.Combine(AppFolder, "bin"), true);
            using (var b = new Boss(s => s.autoUpdate = false))
            {
                Assert.True(b.boss.checkUpdates(false, true, false, true));
                Assert.True(Boss.WaitFor(() => File.Exists(installed), 60));
                Assert.Equal("9.2.0.0", File.ReadAllText(installed));
                Assert.Equal("9.2.0.0", new AppInfo(AppFolder).Version); // laid there by the runner's updater
            }
        }

        // The program takes its version from the app.info installed beside it: the same version as the server's is refused
        // (allowed:false); another release track gets a "::reason" refusal, whose reason reaches the program without its colons.
        [Fact]
        public void NoUpdateForTheInstalledVersionAndARefusalKeepsItsReason()
        {
            var pkg = Directory.CreateDirectory(Path.Combine(work, "same")).FullName;
            var info = new AppInfo("Render Boss", "1.0.0.0", pkg) { files = new AppFile[0] };
            info.Save(pkg);
            string installed = System.Windows.Forms.Application.StartupPath; // the program's folder, where the installer leaves app.info
            info.Save(installed);
            Serve(7462, pkg);
            try
            {
                using (var b = new Boss(s => s.autoUpdate = false))
                {
                    var updates = Path.Combine(Path.GetTempPath(), "Render Boss Updates");
                    if (Directory.Exists(updates)) Directory.Delete(updates, true);
                    Assert.False(b.boss.checkUpdates(false, false, false, true));
                    Assert.False(Directory.Exists(updates));
                    var refusal = b.boss.checkKPUpdatesAzure(false, "beta");
                    Assert.False(refusal.allowed);
                    Assert.Equal("No version on the beta track", refusal.reason);
                }
            }
            finally
            {
                File.Delete(Path.Combine(installed, "app.info"));
                File.Delete(Path.Combine(installed, "app.files"));
            }
        }

        // With sharing on, the frame telemetry exported at the end of a render is posted to the web log and its file
        // deleted; with sharing off (exportPrivately) it stays on this machine and nothing is sent.
        [Fact]
        public void TelemetryIsPostedOnlyWhenShared()
        {
            Serve(7463, null);
            var telemetry = new FrameTelemetry(null);
            telemetry.AddSnapshot_SortedByThreadCount(new FrameTelemetrySnapshot { RenderingThreadCount = 2, MillisPerFrame = 1500 });
            telemetry.exportPrivately();
            Assert.Empty(Records("DataLogger"));
            telemetry.exportAndShare();
            var sent = Records("DataLogger");
            Assert.Single(sent);
            Assert.Contains("Frame Telemetry", sent[0]);
            Assert.Contains("Category=Stats", sent[0]);
            Assert.Empty(FrameTelemetry.Folder.GetFiles("*.json"));
        }

        // An unhandled error is reported (web log and issue report) only with crash reports shared.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnUnhandledErrorIsReportedOnlyWhenShared(bool share)
        {
            Serve(share ? 7464 : 7465, null);
            using (var b = new Boss(s => s.shareCrashReports = share))
            {
                typeof(RenderBoss.RenderBoss).GetField("criticalErrorShown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(b.boss, true);
                b.boss.ManageUnhandledException(this, new UnhandledExceptionEventArgs(new InvalidOperationException("boom in a test"), false));
                Boss.WaitFor(() => Records("AutoReportedIssue").Length > 0 && Records("DataLogger").Length > 0, 8);
                Assert.Equal(share ? 1 : 0, Records("DataLogger").Count(r => r.Contains("boom in a test") && r.Contains("Exceptions")));
                Assert.Equal(share ? 1 : 0, Records("AutoReportedIssue").Count(r => r.Contains("boom in a test")));
            }
        }

        // The e-mail notification needs the licence's address: unlicensed, nothing is sent; past that check the text
        // reaches the e-mail service. The Pushbullet test reaches its service with the token.
        [Fact]
        public void EmailAndPushbulletNotificationsReachTheService()
        {
            Serve(7466, null);
            using (var b = new Boss())
            {
                Assert.Null(b.boss.RequestEmailNotification("Your multi-machine render is done:\n\nshot_010: Success", "Render Boss: Multi-Machine Render Done"));
                Assert.Empty(Records("EmailNotification"));
                WebTools.RequestEmailNotification("user@example.com", "Render Boss: Multi-Machine Render Done", "Your multi-machine render is done:\n\nshot_010: Success");
                var mail = Records("EmailNotification").Single();
                Assert.Contains("user@example.com", mail);
                Assert.Contains("shot_010: Success", mail);

                WebTools.SendPushbulletPush("Render Boss", "This is a test of a mobile notification from Render Boss", "token123");
                var push = Records("pushes").Single();
                Assert.Contains("This is a test of a mobile notification", push);
            }
        }

        // A notification from another machine ('notification;msg;title;icon') shows as a tray balloon; the post-render
        // program runs with its arguments.
        [Fact]
        public void RemoteNotificationShowsAndThePostRenderProgramRuns()
        {
            var done = Path.Combine(work, "after render.txt");
            using (var b = new Boss(s => { s.executeAfterRender = "/bin/sh"; s.executeAfterRenderArgs = "-c \"echo ran > '" + done + "'\""; }))
            {
                b.boss.executeLegacyCommand(new[] { "source;OTHER", "notification;shot_010 finished;Render Boss;1" });
                Assert.True(Boss.WaitFor(() => File.ReadAllText(IO.GetFilepathInAppFolder("log.txt")).Contains("Tray Message: shot_010 finished  -  Render Boss"), 10));
                b.boss.executePostRenderAction();
                Assert.True(Boss.WaitFor(() => File.Exists(done), 10));
            }
        }

        // "Send latest logs" (past its licence check) zips this machine's logs and posts them with the request.
        [Fact]
        public void SupportRequestPostsTheZippedLogs()
        {
            Serve(7467, null);
            using (var b = new Boss())
            {
                var sender = new SupportRequestSender("", b.boss);
                var sent = System.Threading.Tasks.Task.Run(() => sender.Send("Ann", "ann@example.com", null, null, null, true, null, true)).Result;
                Assert.True(sent);
                var request = Newtonsoft.Json.Linq.JObject.Parse(Records("SupportRequest").Single().Split(new[] { '\n' }, 2)[1]);
                using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)request["file"]))))
                    Assert.Contains(zip.Entries, e => e.FullName == "log.txt");
                Assert.Equal("ann@example.com", (string)request["email"]);
            }
        }

        // The support-actions poll reads the action served for this machine, runs it and clears it.
        [Fact]
        public void SupportActionPollRunsTheActionAndClearsIt()
        {
            File.WriteAllText(Path.Combine(work, "support.json"), "{\"_action\":\"notification;from support;Support\",\"_execute\":\"y\"}");
            Serve(7468, null);
            var saved = RenderBoss.RenderBoss.fbErrorLog;
            RenderBoss.RenderBoss.fbErrorLog = "http://127.0.0.1:7468/downloads/support.json";
            try
            {
                using (var b = new Boss())
                {
                    typeof(RenderBoss.RenderBoss).GetMethod("checkSupportActions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(b.boss, null);
                    Assert.True(Boss.WaitFor(() => File.ReadAllText(IO.GetFilepathInAppFolder("log.txt")).Contains("Tray Message: from support"), 10));
                    Assert.Contains("\"_execute\":\"n\"", Records("support").Single());
                }
            }
            finally { RenderBoss.RenderBoss.fbErrorLog = saved; }
        }

        // The AE extension (checked at the program's start, installed and removed from the menu) is copied into the Scripts
        // folders of the After Effects versions found under the user profile, and removed from them again.
        [Fact]
        public void AEExtensionInstallsAndRemovesInTheUserProfile()
        {
            var adobe = IO.GetFilepathInUserAppDataFolder("Adobe");
            var existed = Directory.Exists(adobe);
            var scripts = Directory.CreateDirectory(Path.Combine(adobe, "After Effects", "18.0", "Scripts")).FullName;
            var log = IO.GetFilepathInAppFolder("log.txt");
            Func<int> checks = () => File.Exists(log) ? File.ReadAllText(log).Split('\n').Count(l => l.Contains("Finished Checking AE Extension installations.")) : 0;
            var before = checks();
            try
            {
                using (var b = new Boss())
                {
                    Assert.True(Boss.WaitFor(() => checks() > before, 20));
                    var panel = Path.Combine(scripts, "ScriptUI Panels", AdobeTools.ScriptFilename);
                    b.boss.CheckAeScriptInstallation(true, false);
                    Assert.True(File.Exists(panel));
                    Assert.Contains("Placeholder", File.ReadAllText(panel));
                    b.boss.CheckAeScriptInstallation(false, false);
                    Assert.False(File.Exists(panel));
                }
            }
            finally { if (!existed) Directory.Delete(adobe, true); }
        }

        // The effects list update (menu "Update Installed Effects List"): each After Effects the registry names runs the
        // effects script, which writes its list; the queued jobs are then checked against it. (An older list present at the
        // start keeps the start's own update away.)
        [Fact]
        public void EffectsListUpdateWritesTheListAndChecksTheJobs()
        {
            AEKey = $@"SOFTWARE\Adobe\After Effects\{DateTime.Now.Year - 2000}.0"; // this year's: since 2022, the year less 2000
            InstallAE();
            File.WriteAllText(Path.Combine(AppFolder, "effects_98.0.aefx"), "ADBE Old;Old");
            File.Delete(Path.Combine(AppFolder, "effects_99.0.aefx"));
            using (var b = new Boss(s => DropJob(s.workfolder, "fx", "ADBE Glo2", "TEST Missing Plugin")))
            {
                Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue?.searchJobByName("fx") != null, 30));
                var job = b.boss.renderJobQueue.searchJobByName("fx");
                typeof(RenderBossUI).GetMethod("UpdateInstalledEffectsListToolStripMenuItem_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(RenderBoss.RenderBoss.UI, new object[] { null, EventArgs.Empty });
                Assert.True(Boss.WaitFor(() => job.checkedMissingEffects, 30));
                Assert.Contains("ADBE Glo2;Glow", AdobeTools.GetAEEffectsList("99.0"));
                Assert.Equal(new[] { "TEST Missing Plugin" }, job.missingEffects.Select(e => e.matchName));
            }
        }

        // A background render the AE extension leaves in 'BG Files' (a .bgboss file) is taken up by the master loop: the
        // program fills its send script with the file and After Effects runs it, which writes the job to the work folder.
        [Fact]
        public void ABackgroundBgbossFileBecomesAJob()
        {
            InstallAE();
            using (var b = new Boss())
            {
                var bg = JObject.FromObject(Job(b.workFolder, "bg shot"));
                bg["aepFile"] = bg["aepFilepath"];
                bg["AeVersion"] = "18.0";
                foreach (var key in new[] { "name", "aepFilepath", "aeVersion" }) bg.Remove(key);
                var file = Path.Combine(Directory.CreateDirectory(Path.Combine(AppFolder, "BG Files")).FullName, "bg shot.bgboss");
                File.WriteAllText(file, bg.ToString());
                Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue?.searchJobByName("bg shot") != null, 40));
                Assert.True(File.Exists(file + ".archive"));
            }
        }

        // At a render's end the job's source machine (this one here) shows the balloon: "Render Finished" and the job. The
        // render starts as the render loop starts it past the licence check (see RenderTests).
        [Fact]
        public void ARendersEndShowsTheTrayBalloon()
        {
            using (var b = new Boss(s => { s.aeInstallationPath = Path.Combine(Boss.Stubs, "AfterEffects"); DropJob(s.workfolder, "balloon"); }))
            {
                Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue?.searchJobByName("balloon") != null, 30));
                b.StartNextRender();
                var balloon = "Tray Message: " + b.boss.renderJobQueue.searchJobByName("balloon").getPrettyName() + "  -  Render Finished";
                Assert.True(Boss.WaitFor(() => File.ReadAllText(IO.GetFilepathInAppFolder("log.txt")).Contains(balloon), 60), balloon);
            }
        }

        // Before a render the AE preferences get the scripting permission; the restore puts back the value found.
        [Fact]
        public void AEPreferencesGetTheScriptingPermissionAndGetItBack()
        {
            var prefs = AEPreferencesModifiers.GetPreferencesFile("18.0", AEPreferencesModifiers.PreferenceFiles.Main);
            var existed = File.Exists(prefs);
            Directory.CreateDirectory(Path.GetDirectoryName(prefs));
            File.WriteAllText(prefs, "[\"Main Pref Section v2\"]\r\n\t\"Pref_SCRIPTING_FILE_NETWORK_SECURITY\" = \"0\"\r\n\t\"Other\" = \"1\"");
            try
            {
                Assert.True(AEPreferencesModifiers.AllowScripts("18.0").result);
                Assert.Contains("\"Pref_SCRIPTING_FILE_NETWORK_SECURITY\" = \"1\"", File.ReadAllText(prefs));
                Assert.True(AEPreferencesModifiers.RestoreAllowScriptsOption("18.0").result);
                Assert.Contains("\"Pref_SCRIPTING_FILE_NETWORK_SECURITY\" = \"0\"", File.ReadAllText(prefs));
            }
            finally { if (!existed) File.Delete(prefs); }
        }
    }
}
