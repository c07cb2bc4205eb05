using System;
using System.IO;
using System.Linq;
using QuaviBex;
using Render_Boss_Installer;
using Xunit;

namespace Tests
{
    public class InstallerTests : IDisposable
    {
        static readonly string BinDir = Path.Combine(IO.GetFileInUserFolder("Render Boss"), "bin");
        readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "inst" + Guid.NewGuid())).FullName;

        public InstallerTests()
        {
            if (Directory.Exists(BinDir)) Directory.Delete(BinDir, true);
            Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", null);
            Directory.SetCurrentDirectory(work);
        }

        public void Dispose() => Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", null);

        // A package folder as the build makes it: bin files, app.info and app.files written by AppInfo.Save.
        string MakePackage(string version, params string[] names)
        {
            var dir = Path.Combine(work, "pkg " + version + " " + Guid.NewGuid());
            var bin = Directory.CreateDirectory(Path.Combine(dir, "bin")).FullName;
            foreach (var name in names) File.WriteAllText(Path.Combine(bin, name), name + " of " + version);
            new AppInfo("Render Boss", version, dir) { files = names.Select(n => new AppFile(n, bin)).ToArray(), MainExe = "AE Render Boss.exe" }.Save(dir);
            return dir;
        }

        static Installer Run(string localDir)
        {
            var installer = new Installer((p, s) => null, localDir);
            installer.Load();
            installer.InstallNewest();
            InstallationPackage.SaveLog(Installer.HtmlLog);
            return installer;
        }

        [Fact]
        public void InstallsFromALocalPackageFolder()
        {
            Run(MakePackage("2.0.0.1", "AE Render Boss.exe", "QuaviBex.dll"));

            Assert.Equal("AE Render Boss.exe of 2.0.0.1", File.ReadAllText(Path.Combine(BinDir, "AE Render Boss.exe")));
            Assert.True(File.Exists(Path.Combine(BinDir, "QuaviBex.dll")));
            Assert.Equal("2.0.0.1", new AppInfo(BinDir).Version);
            Assert.Equal(2, File.ReadAllLines(Path.Combine(BinDir, "app.files")).Length);
            Assert.True(File.Exists(Path.Combine(work, "log.html")));
        }

        [Fact]
        public void UpdatesFromTheWebOnlyToANewerVersion()
        {
            Run(MakePackage("1.0.0.0", "AE Render Boss.exe"));
            var newer = MakePackage("1.2.0.0", "AE Render Boss.exe", "new.dll");
            var server = new WebStandIn.WebServer(7391, newer, Path.Combine(work, "records"));
            server.Start();
            try
            {
                Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", "http://127.0.0.1:7391");
                var empty = Directory.CreateDirectory(Path.Combine(work, "empty")).FullName;
                Run(empty);
                Assert.Equal("1.2.0.0", new AppInfo(BinDir).Version);
                Assert.Equal("new.dll of 1.2.0.0", File.ReadAllText(Path.Combine(BinDir, "new.dll")));

                File.WriteAllText(Path.Combine(BinDir, "marker"), "left alone");
                Run(empty);
                Assert.True(File.Exists(Path.Combine(BinDir, "marker")));
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void AFileWithAWrongChecksumStopsTheInstall()
        {
            var dir = MakePackage("3.0.0.0", "AE Render Boss.exe", "bad.dll");
            File.WriteAllText(Path.Combine(dir, "bin", "bad.dll"), "changed after packing");
            Run(dir);
            Assert.False(File.Exists(Path.Combine(BinDir, "AE Render Boss.exe")));
            Assert.False(File.Exists(Path.Combine(BinDir, "bad.dll")));
        }

        [Fact]
        public void AFileOutsideTheInstallFolderRollsBackWhatWasCopied()
        {
            var dir = MakePackage("3.0.0.1", "AE Render Boss.exe");
            File.WriteAllText(Path.Combine(dir, "evil.txt"), "outside bin");
            var info = new AppInfo(dir);
            info.files = info.files.Concat(new[] { new AppFile("../evil.txt", Path.Combine(dir, "bin")) }).ToArray();
            info.Save(dir);

            Run(dir);
            Assert.False(File.Exists(Path.Combine(BinDir, "AE Render Boss.exe")));
            Assert.False(File.Exists(Path.Combine(BinDir, "..", "evil.txt")));
        }
    }
}
