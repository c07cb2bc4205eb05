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

        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "upd" + Guid.NewGuid())).FullName;

        // The runner beside an update exe that records that it ran and a run: program that records what it found.
        public UpdaterTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdateRunner.exe"), Path.Combine(dir, "AutoUpdateRunner.exe"));
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            Script(Path.Combine(dir, "update.sh"), $"echo updated > \"{dir}/updated.txt\"");
            Script(Path.Combine(dir, "bin", "AE Render Boss.exe"), $"cat \"{dir}/updated.txt\" > \"{dir}/started.txt\"");
        }

        // Started as UpdateManager.PrepareUpdateProcess starts it.
        Process Runner(string kill) => Process.Start(new ProcessStartInfo("mono", $"\"{dir}/AutoUpdateRunner.exe\" exe:update.sh delay:0 {kill} rundelay:0 run:\"bin\\AE Render Boss.exe\" version:2.0") { UseShellExecute = false });

        // Runs the update exe beside it, then the run: program.
        [Fact]
        public void RunsTheUpdateThenStartsTheProgram()
        {
            var runner = Runner("kill");
            Assert.True(runner.WaitForExit(30000));
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "started.txt")); i++) Thread.Sleep(100);

            Assert.Equal("updated", File.ReadAllText(Path.Combine(dir, "started.txt")).Trim());
        }

        // An update exe that runs longer than a minute is waited for before the program starts.
        [Fact]
        public void StartsTheProgramOnlyAfterALongUpdateEnds()
        {
            Script(Path.Combine(dir, "update.sh"), $"sleep 70; echo updated > \"{dir}/updated.txt\"");
            var runner = Runner("kill");
            Assert.True(runner.WaitForExit(100000));
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "started.txt")); i++) Thread.Sleep(100);

            Assert.Equal("updated", File.ReadAllText(Path.Combine(dir, "started.txt")).Trim());
        }

        // With the program running (started as the README starts it), the update waits for it to end; with kill, it ends it.
        [Fact]
        public void WaitsForTheRunningProgramAndWithKillEndsIt()
        {
            var web = new WebStandIn.WebServer(7471, dir, dir);
            web.Start();
            try
            {
                var program = StartTests.Run(dir, 7471, "onTray");
                Assert.True(Boss.WaitFor(() => File.Exists(Path.Combine(dir, "Render Boss", "log.txt"))));
                var waiting = Runner("");
                Assert.False(waiting.WaitForExit(5000));
                Assert.False(File.Exists(Path.Combine(dir, "updated.txt")));
                waiting.Kill();

                Assert.True(Runner("kill").WaitForExit(30000));
                Assert.True(program.WaitForExit(5000));
                Assert.True(File.Exists(Path.Combine(dir, "updated.txt")));
            }
            finally
            {
                StartTests.Kill(dir);
                web.Stop();
            }
        }
    }
}
