/*
 * Waits for any running Render Boss to go away, then runs an installer that sits in this program's
 * folder, and can start an app afterwards. Main reads its settings from arguments matched by
 * prefix and finds the installer in the folder of the entry assembly. It sleeps the requested
 * delay and can empty a bin subfolder. It then checks for Render Boss processes through
 * RunningRenderBoss up to 30 times, ending them with KillTask when the kill argument is given.
 * Only when none remain does it run the installer and block until it exits; run: then names a file
 * under the same folder to launch after a further delay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace AutoUpdateRunner
{
    class Program
    {
        /// <summary>
        /// Printed in the first console line and nowhere else.
        /// </summary>
        private static string UpdaterVersion = "1.02";

        /// <summary>
        /// Ends the process with this id, and with /T the processes it started, forced by /F. The
        /// command is only started, not waited for, so the loop in Main has to look again to see
        /// whether it worked. The Win32Exception fallback kills just that one process, without its
        /// children; if it has already exited, GetProcessById throws, and the loop in Main catches
        /// that.
        /// </summary>
        internal static void KillTask(int id)
        {
            var processStartInfo = new ProcessStartInfo()
            {
                FileName = "cmd.exe",
                Arguments = "/c taskkill /F /PID " + id + " /T",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try { new Process { StartInfo = processStartInfo }.Start(); }
            catch (System.ComponentModel.Win32Exception) { Process.GetProcessById(id).Kill(); } // no cmd.exe (Mono): ended directly
        }

        // Under Mono the program is a process of mono's, known by the first .exe on its command line.
        internal static bool RunsRenderBoss(Process p)
        {
            // The NUL-separated arguments are read from /proc, and any failure, such as a process
            // that has exited or no /proc at all, gives false. Example: "mono\0/opt/rb/AE Render
            // Boss.exe\0-x" yields "/opt/rb/AE Render Boss.exe", which ends with the name, so
            // true. No .exe argument gives null, and null == true is false.
            try { return p.ProcessName.StartsWith("mono") && File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0').FirstOrDefault(a => a.EndsWith(".exe"))?.EndsWith("AE Render Boss.exe") == true; }
            catch (Exception) { return false; }
        }

        // The running program's processes: by its name, or under Mono by its command line.
        static Process[] RunningRenderBoss()
        {
            // The name lookup runs first; all processes are scanned through RunsRenderBoss only
            // when it finds nothing.
            var aeRb = Process.GetProcessesByName("AE Render Boss");
            return aeRb.Length > 0 ? aeRb : Process.GetProcesses().Where(RunsRenderBoss).ToArray();
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Seconds to wait before any work, from delay:N; TryParse leaves 0 when the number
            // doesn't parse, which skips the wait.
            int delayTime = 0;
            // Seconds to wait after installing before the run: app starts, from rundelay:N.
            int delayRunTime = 0;
            // File name of the installer, looked up in this program's folder; exe: replaces it.
            string startExeName = "renderbossupdatefiles.exe";
            bool deleteOldFiles = false;
            bool isDiag = false;
            // Set by kill: Render Boss is ended instead of waiting for the user to close it.
            bool stopBossBeforeInstalling = false;
            // Text added to the "Installing update" line, such as " (version 2.1)" from
            // version:2.1, or nothing.
            var version = string.Empty;

            Console.WriteLine("Render Boss Updater " + UpdaterVersion);
            Console.WriteLine("Preparing...");

            // Path, relative to this program's folder, of the app to start after installing; empty
            // means none.
            string runServerApp = string.Empty;

            if (args.Length > 0)
            {
                // Each argument is tested against the prefixes in this order, so a repeated
                // setting keeps its last value and unknown arguments are ignored. Because the test
                // is StartsWith, "killnow" also sets the kill flag.
                foreach (string item in args)
                {
                    if (item.StartsWith("delay:"))
                    {
                        int.TryParse(item.Replace("delay:", ""), out delayTime);
                    }
                    else if (item.StartsWith("rundelay:"))
                    {
                        int.TryParse(item.Replace("rundelay:", ""), out delayRunTime);
                    }
                    else if (item.StartsWith("version:"))
                    {
                        version = " (version " + item.Replace("version:", "") + ")";
                    }
                    else if (item.StartsWith("exe:"))
                    {
                        startExeName = item.Replace("exe:", "");
                    }
                    else if (item.StartsWith("kill"))
                    {
                        stopBossBeforeInstalling = true;
                    }
                    else if (item.StartsWith("diag"))
                    {
                        isDiag = true;
                    }
                    else if ((item.StartsWith("cleanbin") || item.StartsWith("clearbin")))
                    {
                        deleteOldFiles = true;
                    }
                    else if (item.StartsWith("run:"))
                    {
                        runServerApp = item.Replace("run:", "");
                    }
                }
            }

            // The installer, the bin folder and the run: app are all looked for in this folder.
            DirectoryInfo currentDir = new FileInfo(Assembly.GetEntryAssembly().Location).Directory;
            // GetFiles treats the name as a search pattern, so exe: may hold wildcards; the first
            // file returned is used.
            var startExe = currentDir.GetFiles(startExeName);

            FileInfo installerPath = null;
            if (startExe.Length > 0)
                installerPath = startExe[0];

            // Without an installer nothing is changed: the bin folder stays and Render Boss is
            // left running.
            if (installerPath == null)
            {
                if (isDiag)
                {
                    Console.WriteLine("Dir: " + currentDir.FullName);
                }

                Console.WriteLine("Update Files not found. Update cancelled.");

                return;
            }

            if (isDiag)
            {
                Console.WriteLine("File: " + installerPath.FullName);
            }

            // delay:5 waits 5000 ms before any file or process is touched.
            if (delayTime > 0) Thread.Sleep(delayTime * 1000);

            // This runs before the process check, so the bin folder is cleared even if the update
            // later stops because Render Boss stays open.
            if (deleteOldFiles)
            {
                try
                {
                    if (isDiag)
                    {
                        Console.WriteLine("Clearing Bin folder");
                    }

                    // Only a folder named bin directly under the program folder matches.
                    var binDirs = currentDir.GetDirectories("bin");

                    if (binDirs.Length > 0)
                    {
                        var rbbin = binDirs[0];
                        var oldFiles = rbbin.GetFiles("*", SearchOption.AllDirectories);

                        if (isDiag)
                        {
                            Console.WriteLine(string.Format("{0} found in {1}", oldFiles.Length, rbbin.FullName));
                        }

                        // Files are deleted one at a time so diag mode can list each one; the
                        // recursive Delete then removes the folders left. The first failure ends
                        // the whole step, and the catch lets the update go on.
                        foreach (var oldFile in oldFiles)
                        {
                            if (isDiag)
                            {
                                Console.WriteLine("Deleting " + oldFile.FullName);
                            }
                            oldFile.Delete();
                        }

                        rbbin.Delete(true);
                    }
                    else
                    {
                        if (isDiag)
                        {
                            Console.WriteLine("Bin folder not found");
                        }
                    }

                }
                catch (Exception e)
                {
                    if (isDiag)
                    {
                        Console.WriteLine("Error deleting Bin folder: " + e.Message);
                    }
                }
            }

            // A waiting pass sleeps one second, so the user gets about 29 seconds before the last
            // pass gives up; a kill pass sleeps two seconds.
            var maximumTries = 30;

            for (int i = 1; i <= maximumTries; i++)
            {
                // The list is taken afresh on each pass, so processes that have exited drop out
                // and new ones are found.
                var aeRb = RunningRenderBoss();
                if (aeRb.Length == 0)
                {
                    break;
                }
                else if (stopBossBeforeInstalling)
                {
                    // Messages print only on the first pass so the console isn't repeated 30
                    // times.
                    if (i == 1)
                    {
                        Console.WriteLine("Render Boss is still running. Trying to close... ");
                    }

                    // Every match is ended, not just the first; a failure on one is shown in diag
                    // mode and the others are still tried.
                    foreach (var r in aeRb)
                    {
                        try
                        {
                            KillTask(r.Id);

                            if (isDiag)
                            {
                                Console.WriteLine(string.Format("Killed thread {0}", r.Id));
                            }
                        }
                        catch (Exception e)
                        {
                            if (isDiag)
                            {
                                Console.WriteLine(string.Format("Error killing {0}: {1}", r.Id, e.Message));
                            }
                        }
                    }

                    // Gives taskkill, which isn't awaited, time to finish before the next pass
                    // looks again.
                    Thread.Sleep(1000);
                }
                else
                {
                    // When waiting, the last pass gives up after a pause so the message can be
                    // read; the kill branch never gives up inside the loop and relies on the check
                    // after it.
                    if (i == maximumTries)
                    {
                        Console.WriteLine("Couldn't update because the app is still open. Close Render Boss and try again.");
                        Thread.Sleep(5000);
                        return;
                    }
                    else if (i == 1)
                    {
                        Console.WriteLine("Render Boss is still running. Waiting for it to close...");
                    }
                }

                Thread.Sleep(1000);
            }

            // Needed because the kill branch can use up all 30 passes with processes still there,
            // and nothing else would stop the install then.
            if (RunningRenderBoss().Length > 0)
            {
                Console.WriteLine("Couldn't update because the app is still open. Close Render Boss and try again.");
                Thread.Sleep(5000);
                return;
            }

            Console.WriteLine("Installing update" + version + "...");

            // The installer runs in the program folder without a window, and WaitForExit blocks
            // until it ends so the run: app starts from the installed files. Its exit code isn't
            // read, so "Installation Finished." prints either way.
            var process = new Process();
            process.StartInfo.FileName = installerPath.FullName;
            process.StartInfo.WorkingDirectory = currentDir.FullName;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            process.WaitForExit();

            Console.WriteLine("Installation Finished.");

            if (!string.IsNullOrEmpty(runServerApp))
            {
                // Backslashes are used on every platform: run:bin/app.exe in C:\RB gives
                // C:\RB\bin\app.exe.
                var serverPath = currentDir.FullName + "\\" + runServerApp.Replace("/", "\\");
                if (isDiag) { Console.WriteLine("Sleeping before post-install run"); }

                Console.WriteLine("Starting updated app...");
                // rundelay:3 waits 3000 ms, and the wait happens even when the file then proves to
                // be missing.
                Thread.Sleep(delayRunTime * 1000);

                if (File.Exists(serverPath))
                {
                    if (isDiag) { Console.WriteLine("Running " + serverPath); }


                    var processStartInfo = new ProcessStartInfo()
                    {
                        FileName = serverPath,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };

                    // The app is started and left running; the updater doesn't wait for it and
                    // ends soon after.
                    new Process { StartInfo = processStartInfo }.Start();
                }
                else
                {
                    // Diag mode shows the full path that was tried; otherwise the user is sent to
                    // the download page.
                    if (isDiag)
                    {
                        Console.WriteLine("Error. " + serverPath + " doesn't exist.");
                    }
                    else
                    {
                        Console.WriteLine("Error. Main Executable not found. Try downloading the latest installer from");
                        Console.WriteLine("https://www.vendor-portal.example/downloads/");
                    }
                }
            }

            if (isDiag)
            {
                Console.WriteLine("Finished");
            }
        }
    }
}
