using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        static void Script(string path, string line)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + line + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        // Started as UpdateManager.PrepareUpdateProcess starts it: runs the update exe beside it, then the run: program.
        [Fact]
        public void RunsTheUpdateThenStartsTheProgram()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "upd" + Guid.NewGuid())).FullName;
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdateRunner.exe"), Path.Combine(dir, "AutoUpdateRunner.exe"));
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            Script(Path.Combine(dir, "update.sh"), $"echo updated > \"{dir}/updated.txt\"");
            Script(Path.Combine(dir, "bin", "AE Render Boss.exe"), $"cat \"{dir}/updated.txt\" > \"{dir}/started.txt\"");

            var runner = Process.Start(new ProcessStartInfo("mono", $"\"{dir}/AutoUpdateRunner.exe\" exe:update.sh delay:0 kill rundelay:0 run:\"bin\\AE Render Boss.exe\" version:2.0") { UseShellExecute = false });
            Assert.True(runner.WaitForExit(30000));
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "started.txt")); i++) Thread.Sleep(100);

            Assert.Equal("updated", File.ReadAllText(Path.Combine(dir, "started.txt")).Trim());
        }
    }
}
