/*
 * Runs the installer executable end to end and checks what it leaves in the user folder's bin
 * directory. Each test writes package folders with MakePackage and starts the installer on one
 * with Run. It then reads BinDir's files, app.info and app.files. BinDir is one fixed folder
 * shared by every test, so each test relies on the constructor wiping it first. The web test also
 * relies on the constructor and Dispose clearing the server variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuaviBex;
using Xunit;

namespace Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Static and fixed, so an install from one test is visible to the next unless the
        /// constructor removes it.
        /// </summary>
        static readonly string BinDir = Path.Combine(IO.GetFileInUserFolder("Render Boss"), "bin");
        /// <summary>
        /// Each test instance gets its own temp folder; the Guid keeps package folders of different
        /// runs apart.
        /// </summary>
        readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "inst" + Guid.NewGuid())).FullName;

        public InstallerTests()
        {
            // Starting with no installation makes the version and file assertions depend only on
            // this test's runs.
            if (Directory.Exists(BinDir)) Directory.Delete(BinDir, true);
            Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", null);
            Directory.SetCurrentDirectory(work);
        }

        public void Dispose() => Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", null);

        // A package folder as the build makes it: bin files, app.info and app.files written by AppInfo.Save.
        string MakePackage(string version, params string[] names)
        {
            // The Guid lets one test make two packages of the same version without their folders
            // colliding.
            var dir = Path.Combine(work, "pkg " + version + " " + Guid.NewGuid());
            var bin = Directory.CreateDirectory(Path.Combine(dir, "bin")).FullName;
            foreach (var name in names) File.WriteAllText(Path.Combine(bin, name), name + " of " + version);
            // The AppFile entries are built after the files are written, so the checksums saved to
            // app.files match this content; editing a file afterwards makes it mismatch.
            new AppInfo("Render Boss", version, dir) { files = names.Select(n => new AppFile(n, bin)).ToArray(), MainExe = "AE Render Boss.exe" }.Save(dir);
            return dir;
        }

        // Started as its users start it: "Render Boss Installer.exe update" in the package folder.
        static void Run(string localDir)
        {
            // The installer's path is quoted because it holds spaces; the working directory is the
            // package it reads, and an empty one leaves it only the web server.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Render Boss Installer.exe") + "\" update") { UseShellExecute = false, WorkingDirectory = localDir };
            // A hang fails after 60 seconds instead of blocking; the exit code is not checked, so
            // the outcome is judged from files alone.
            Assert.True(Process.Start(start).WaitForExit(60000));
        }

        [Fact]
        public void InstallsFromALocalPackageFolder()
        {
            var dir = MakePackage("2.0.0.1", "AE Render Boss.exe", "QuaviBex.dll");
            Run(dir);

            Assert.Equal("AE Render Boss.exe of 2.0.0.1", File.ReadAllText(Path.Combine(BinDir, "AE Render Boss.exe")));
            Assert.True(File.Exists(Path.Combine(BinDir, "QuaviBex.dll")));
            Assert.Equal("2.0.0.1", new AppInfo(BinDir).Version);
            // Two lines, one for each file named in the package.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(BinDir, "app.files")).Length);
            Assert.True(File.Exists(Path.Combine(dir, "log.html")));
        }

        [Fact]
        public void UpdatesFromTheWebOnlyToANewerVersion()
        {
            // An older installed version gives the web check something to compare against.
            Run(MakePackage("1.0.0.0", "AE Render Boss.exe"));
            var newer = MakePackage("1.2.0.0", "AE Render Boss.exe", "new.dll");
            var server = new WebStandIn.WebServer(7391, newer, Path.Combine(work, "records"));
            server.Start();
            try
            {
                Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", "http://127.0.0.1:7391");
                var empty = Directory.CreateDirectory(Path.Combine(work, "empty")).FullName;
                // Running in an empty folder means there is no local package, so the update can
                // only come from the server.
                Run(empty);
                Assert.Equal("1.2.0.0", new AppInfo(BinDir).Version);
                Assert.Equal("new.dll of 1.2.0.0", File.ReadAllText(Path.Combine(BinDir, "new.dll")));

                File.WriteAllText(Path.Combine(BinDir, "marker"), "left alone");
                Run(empty);
                Assert.True(File.Exists(Path.Combine(BinDir, "marker")));
            }
            finally { server.Stop(); }
        }

        // A refused package leaves the installed version as it was.
        [Fact]
        public void AFileWithAWrongChecksumStopsTheInstall()
        {
            Run(MakePackage("2.1.0.0", "AE Render Boss.exe"));
            var dir = MakePackage("3.0.0.0", "AE Render Boss.exe", "bad.dll");
            // Rewriting bad.dll after Save makes its content disagree with its recorded checksum.
            File.WriteAllText(Path.Combine(dir, "bin", "bad.dll"), "changed after packing");
            Run(dir);
            Assert.Equal("AE Render Boss.exe of 2.1.0.0", File.ReadAllText(Path.Combine(BinDir, "AE Render Boss.exe")));
            Assert.Equal("2.1.0.0", new AppInfo(BinDir).Version);
            Assert.False(File.Exists(Path.Combine(BinDir, "bad.dll")));
        }

        [Fact]
        public void AFileOutsideTheInstallFolderRollsBackWhatWasCopied()
        {
            var dir = MakePackage("3.0.0.1", "AE Render Boss.exe");
            File.WriteAllText(Path.Combine(dir, "evil.txt"), "outside bin");
            var info = new AppInfo(dir);
            // "../evil.txt" names a file that climbs out of bin; saving again writes app.info and
            // app.files with that entry.
            info.files = info.files.Concat(new[] { new AppFile("../evil.txt", Path.Combine(dir, "bin")) }).ToArray();
            info.Save(dir);

            Run(dir);
            // Nothing was installed before this run, so the exe copied ahead of the bad entry must
            // be gone after the rollback.
            Assert.False(File.Exists(Path.Combine(BinDir, "AE Render Boss.exe")));
            Assert.False(File.Exists(Path.Combine(BinDir, "..", "evil.txt")));
            Assert.Null(new AppInfo(BinDir).Version); // app.info names no version that was rolled back
        }

        // Installing the After Effects script starts the package's main program with "installscriptonly" and says
        // whether it started (the main program here: a script that notes its arguments).
        [Fact]
        public void InstallingTheScriptSaysWhetherTheProgramStarted()
        {
            var dir = MakePackage("2.0.0.2", "AE Render Boss.exe");
            string exe = Path.Combine(dir, "bin", "AE Render Boss.exe"), started = Path.Combine(work, "started");
            // The main program becomes a shell script that appends its arguments to the started
            // file.
            File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" >> '" + started + "'\n");
            // Without execute permission the program cannot start, and InstallAEScript must return
            // false.
            Process.Start("chmod", "-x \"" + exe + "\"").WaitForExit();
            Assert.False(new Render_Boss_Installer.InstallationPackage(dir).InstallAEScript());

            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            Assert.True(new Render_Boss_Installer.InstallationPackage(dir).InstallAEScript());
            // Exactly one line shows that the program started once, with one set of arguments.
            Assert.True(Boss.WaitFor(() => File.Exists(started) && File.ReadAllLines(started).Length == 1, 10));
            Assert.Equal("installscriptonly", File.ReadAllText(started).Trim());
        }
    }
}
