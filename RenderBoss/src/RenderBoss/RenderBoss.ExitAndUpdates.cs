/*
 * Shuts the app down or restarts it, sends Windows restart and shutdown commands, checks for and
 * stages updates, and runs user actions that clear render files. Every exit overload ends in the
 * five-argument exit, which runs only once. That exit publishes the offline status, saves state,
 * cleans files and closes connections, then starts a pending process or checks for updates before
 * restarting or quitting. checkKPUpdates downloads and validates an updater and stores it in
 * UpdateProcess; exit starts it when no other process is given. The delete actions first call
 * checkIfRendering through canDeleteFiles_withTrayMessage, and several then do their work on a
 * background thread.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

using System.Threading;

using System.Windows.Forms;

using QuaviBex;
using Render_Boss_Installer;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Management;
using System.Security.Principal;

namespace RenderBoss
{
    public partial class RenderBoss : SelfLogging
    {

        /// <summary>
        /// Starts the running executable again, elevated through the shell "runas" verb, with the
        /// removeProgFilesScripts argument. A verb is only honoured when UseShellExecute is true.
        /// If the user declines the elevation prompt or the start fails, the exception is logged
        /// and nothing else happens.
        /// </summary>
        private void launchAdminRemoveScripts()
            { 

            ProcessStartInfo proc = new ProcessStartInfo();
            proc.UseShellExecute = true;
            proc.WorkingDirectory = System.Environment.CurrentDirectory;
            proc.FileName = System.Reflection.Assembly.GetEntryAssembly().CodeBase;
            proc.Arguments = "removeProgFilesScripts";
            proc.Verb = "runas";

            try
            {
                Process.Start(proc);
            }
            catch (Exception ex)
            {
                log.add("This program must be run as an administrator! \n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Keeps a "key;value" per-line settings file for AE in step with the work folder. In an
        /// existing file only "folder" lines that already have a value are rewritten, and all other
        /// lines are written back unchanged. A missing file is created with the single line
        /// "folder;" followed by workFolderJsPath().
        /// </summary>
        internal void sendWorkFolderSettingToAE()
        {
            // A null work folder, or one shorter than 3 characters after trimming (for example
            // "C:"), counts as unset and leaves the file untouched.
            if (settings.workfolder == null){return;}
            if (settings.workfolder.Trim().Length < 3){return;}
            var aesettingsfile = getAeSettingsFile();

            string[] lines;

            if (File.Exists(aesettingsfile))
            {
                lines = File.ReadAllLines(aesettingsfile);

                for (int i = 0; i < lines.Length; i++)
                {
                    var details = lines[i].Split(';');
                    // A bare "folder" line with no semicolon splits into one element, so the
                    // length check below skips it.
                    if (details[0] == "folder")
                    {
                        if (details.Length > 1)
                        {
                            lines[i] = details[0] + ";" + workFolderJsPath();
                        }
                    }
                }
            }
            else
            {
                // Creates the app's folder under the roaming application data folder before the
                // new file is written.
                Directory.CreateDirectory(IO.NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), '|') + Info.Name + "\\");
                
                lines = new string[] { "folder;" + workFolderJsPath() };
            }
            File.WriteAllLines(aesettingsfile, lines);
        }

        /// <summary>
        /// Default exit: offline status, waits for frames unless forceStop is set, no restart, file
        /// cleanup on.
        /// </summary>
        internal void exit()
        {
            exit(RenderMachine.STATUS_OFFLINE, !forceStop, false, true);
        }
        internal void exit(bool waitForFramesToRender, bool startAgain, bool cleanupFiles)
        {
            exit(RenderMachine.STATUS_OFFLINE, waitForFramesToRender, startAgain, cleanupFiles);
        }
        internal void exit(string exitStatus, bool startAgain)
        {
            exit(exitStatus, !forceStop, startAgain, true);
        }
        internal void exit(string exitStatus, bool waitForFramesToRender, bool startAgain, bool cleanupFiles)
        {
            exit(exitStatus, waitForFramesToRender, startAgain, cleanupFiles, null);
        }
        /// <summary>
        /// Main exit path; all other overloads call it. doneExit is set before any work, so a
        /// second call, including one made from inside this method, returns at once. The order
        /// matters: status and broadcasts go out first, then state is saved and files cleaned, then
        /// networking is torn down, and last a process or update check runs before the restart or
        /// exit.
        /// </summary>
        internal void exit(string exitStatus, bool waitForFramesToRender, bool startAgain, bool cleanupFiles, Process ProcesstoRunBeforeExit)
        {
            if (doneExit) { return; }
            doneExit = true;

            // Each teardown step below sits in its own try block, so one failure does not stop the
            // steps after it.
            PerformanceData.Stop();
            try
            {
                UI.removeTrayIcon();
            }
            catch (Exception) { }


            
            // Telemetry is saved on its own thread so the rest of the shutdown does not wait for
            // it.
            new Thread(() => VideoTelemetry.save()).Start();
            
            try
            {
                Log("Exiting...");
            }
            catch (Exception) { }

            
            // Publishes the exit status and broadcasts it while connections are still open, so
            // other machines see this one going offline.
            setMachineStatus(exitStatus, true, true, false);
            thisMachine?.broadcastInfo(false);


            sendActionToAllMachines("close tcp connection", true);

            
            // SECS_BEFORE_DELETING is passed to Thread.Sleep, which takes milliseconds.
            Thread.Sleep(SECS_BEFORE_DELETING);
            
            // From here on, exitCheck (built in the constructor as () => Exiting) returns true.
            Exiting = true;

            
            renderJobQueue.saveAll();

            reports?.exit();

            new Thread(cleanupOldActionFiles).Start();

            

            try
            {
                // Only a restart that brings its own process resets FirstRun to DateTime.MinValue
                // and saves Info to its location.
                if (startAgain && ProcesstoRunBeforeExit != null)
                {
                    Info.FirstRun = DateTime.MinValue;
                    Info.Save(Info.location);
                }
            }
            catch (Exception) { }



            try
            {
                // Only the "Developer" release track, compared case-insensitively, dumps the
                // settings as JSON to test.json, on a background thread.
                if (Info?.ReleaseTrack != null)
                    if (Info.ReleaseTrack.Equals("Developer", StringComparison.OrdinalIgnoreCase))
                        new Thread(() =>
                        {
                            try
                            {
                                var stream = JsonConvert.SerializeObject(settings);
                                File.WriteAllText(IO.GetFilepathInAppFolder("test.json"), stream);
                            }
                            catch (Exception ex)
                            {
                                log.add(ex, "Couldn't save test Json Settings");
                            }
                        }).Start();
            }
            catch (Exception ex)
            {
                log.add(ex, "Couldn't save test Json Settings #2");
            }


            try
            {
                settings.save();

                license.saveAndExit();
            }
            catch (Exception) { }

            try
            {
                // Job files are cleaned only when cleanup was requested and the machine list holds
                // exactly one machine; in every other case JobCleaner.Clear() is called instead.
                if(cleanupFiles && machineList.machines.Count == 1) JobCleaner.clean(null, false);
                else JobCleaner.Clear();
                new Thread(() =>
                {
                    FolderDictionary.save();
                }).Start();

                if (settings.generateReports) updateReports();
                // A render running here is stopped with the caller's waitForFramesToRender choice
                // before writeInfo records the machine's final state.
                if (thisMachineIsRendering())
                {
                    stopRender(false, true, waitForFramesToRender);
                }
                
                
                thisMachine?.writeInfo();

                
                UI.HideWindow();
            }
            catch (Exception) { }


            try
            {
                // Open streams are flushed and closed first, because open handles can keep files
                // locked and stop the orphan and undeletable cleanup that follows.
                closeAllStreams();
                JobCleaner.cleanOrphanFiles();
                JobCleaner.tryDeleteUndeletables();
            }
            catch (Exception) { }


            try
            {
                // Sends the license recheck command; any failure is swallowed.
                sendLicenseRecheckCommand();
            }
            catch(Exception) { }

            // The network is torn down on a background thread after a 3-second wait, so messages
            // sent earlier have time to leave. The TCP server, the server client and the
            // machine-list connections are closed in that order, and errors in each are logged
            // separately.
            new Thread(() =>
            {
                try
                {
                    Thread.Sleep(3000);

                    stopTCPServer();
                    CommServerClient.disconnect("Exiting app", true);
                }
                catch (Exception ex)
                {
                    SelfLogging.LogError(ex, "Disconnecting TCPs");
                }
                try
                {
                    machineList.disconnectAll();
                }
                catch (Exception ex)
                {
                    SelfLogging.LogError(ex, "Disconnecting TCPs");
                }

            }).Start();


            // With no process passed in, the UpdateProcess staged by checkKPUpdates is used, so an
            // update downloaded earlier is installed as the app exits.
            if (ProcesstoRunBeforeExit == null) ProcesstoRunBeforeExit = UpdateProcess;
            if (ProcesstoRunBeforeExit != null)
            {
                try
                {
                    Log("Running " + ProcesstoRunBeforeExit.StartInfo.FileName + " " + ProcesstoRunBeforeExit.StartInfo.Arguments);
                    ProcesstoRunBeforeExit.Start();
                }
                catch (Exception ex) { Log("Error Running " + ProcesstoRunBeforeExit.StartInfo.FileName + ": " + ex.Message+"\n"+ex.StackTrace); }
            } else
            {
                try
                {
                    // Updates are checked only when CantCheckUpdatesBecause returns null. With
                    // every flag false, the time gate in checkUpdates applies and restart is off,
                    // so any update found is only staged.
                    var cantUpdate = CantCheckUpdatesBecause();
                    if (cantUpdate == null) checkUpdates(false, false, false, false);
                }
                catch (Exception ex) {
                    try
                    {
                        log.add(ex, "Checking for updates on exit");
                    }catch(Exception) { }
                }
            }

            

            // startAgain takes precedence; the closing log line and the log archive below run only
            // when the app quits for good.
            if (startAgain)
            {
                try
                {
                    Log("------------ Restarting app..." + exitStatus + "  waitForFrames:" + waitForFramesToRender.ToString() + "  cleanup:" + cleanupFiles.ToString());
                }
                catch (Exception) { }
                
                try
                {
                    stopTCPServer(); // now, not 3 s later: the new copy listens on the same port as it starts
                    Application.Restart();
                }
                catch (Exception) { }
            } else
            {
                Log("------------- Closing app..." + exitStatus + "  waitForFrames:" + waitForFramesToRender.ToString() + "  cleanup:" + cleanupFiles.ToString());
                // Logs are archived only after the final "Closing app" line has been written, so
                // that line is part of the archive.
                Logger.Archive(true, true);

                try
                {
                    Application.Exit();
                }
                catch(Exception) { }
            }

        }




        private void restartMachine()
        {
            restartMachine(null);
        }
        /// <summary>
        /// A null source restarts at once ("/g /t 0"; /g also restarts registered applications
        /// after boot). Any non-null source, including an empty one, is treated as remote: the
        /// window and its STOP SHUTDOWN button are shown, and a 20-second countdown carries a
        /// message. For example, "Studio 2" becomes "by Studio 2".
        /// </summary>
        private void restartMachine(string source)
        {
            Process proc = new Process();

            proc.StartInfo.FileName = "shutdown";

            setUIStatusLabel("Machine will restart...");

            

            if (source == null)
            {
                proc.StartInfo.Arguments = "/g /t 0";
            }
            else
            {
                UI.showMainWindow();
                UI.showStopShutdownButton();

                if (source.Trim().Length > 0) source = "by " + source;
                // Double quotes become single quotes so the source text cannot end the quoted /c
                // message early.
                source = source.Replace("\"", "'");

                proc.StartInfo.Arguments = "/g /t 20 /c \"Remote restart triggered " + source + " via Render Boss.\n\nTo stop it, click the STOP SHUTDOWN button in Render Boss.\n\nTo disable remote shutdowns in the future, uncheck 'System' in the Render Boss Options Panel.";
            }
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;


            proc.Start();
        }

        private void shutdownMachine()
        {
            shutdownMachine(null);
        }
        /// <summary>
        /// Same flow as restartMachine, but with /s to power off. A null source shuts down
        /// immediately; any other source gets a 20-second delay, a message and the stop button.
        /// </summary>
        private void shutdownMachine(string source)
        {
            Process proc = new Process();

            proc.StartInfo.FileName = "shutdown";

            setUIStatusLabel("Machine will shut down...");


            if (source == null)
            {
                proc.StartInfo.Arguments = "/s /t 0";
            }
            else
            {
                UI.showMainWindow();
                UI.showStopShutdownButton();

                if (source.Trim().Length > 0) source = "by " + source;
                source = source.Replace("\"", "'");

                proc.StartInfo.Arguments = "/s /t 20 /c \"Remote shutdown triggered " + source + " via Render Boss.\n\nTo stop it, click the STOP SHUTDOWN button in Render Boss.\n\nTo disable remote shutdowns in the future, uncheck 'System' in the Render Boss Options Panel.";
            }
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;


            proc.Start();
        }

        /// <summary>
        /// Os.StopShutdown cancels the pending shutdown, and then the machine status is worked out
        /// again from the current state.
        /// </summary>
        public void stopShutdown()
        {

            Os.StopShutdown();


            this.autoSetMachineStatus(false, false, false);
        }

        
        /// <summary>
        /// Builds a JSON snapshot of this computer: OS name, CPU names, total RAM, GPU list, app
        /// version and the installed AE version years.
        /// </summary>
        public static String GetComputerStats()
        {
            return JsonConvert.SerializeObject(new {
                sysName = Tools.GetOSFullName(),
                cpu = PerformanceData.GetCPUNames(),
                ram = PerformanceData.TotalRam,
                gpu = PerformanceData.GpuList,
                version = Info.Version,
                afterEffectsVersions = AdobeTools.InstalledAEVersionYears()
            });
        }



        /// <summary>
        /// Flushes and closes both the named streams and the orphan streams. Null entries are
        /// skipped, only writable streams are flushed, and each stream's exception is swallowed so
        /// the rest still close.
        /// </summary>
        private void closeAllStreams()
        {
            foreach (var stream in OpenedFileStreams)
            {
                if (stream.Value != null)
                {
                    try
                    {
                        if (stream.Value.CanWrite) stream.Value.Flush();
                        stream.Value.Close();
                    }
                    catch(Exception) { }
                }
            }

            foreach (var stream in OrphanFileStreams)
            {
                if (stream != null)
                {
                    try
                    {
                        if (stream.CanWrite) stream.Flush();
                        stream.Close();
                    }
                    catch (Exception) { }
                }
            }
        }


        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        public static bool isRunAsAdmin()
        {
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            WindowsPrincipal wp = new WindowsPrincipal(wi);

            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Gate in front of checkKPUpdates. A check already in progress returns false. Automatic
        /// checks are also refused too soon after install: hours since InstallDate must reach
        /// MinHoursBetweenUpdates unless the user asked, forceCheckUpdate is set, or a custom
        /// version is wanted. For example, installed 10 hours ago with a minimum of 24 means the
        /// call is logged and false is returned.
        /// </summary>
        public bool checkUpdates(bool requestedByUser = false, bool restart = false, bool customVersion = false, bool forceCheck = false)
        {
            if (checkingForUpdates) return false;
            // forceCheckUpdate stays set once forced; nothing in this method clears it, so later
            // calls skip the time gate too.
            if (forceCheck) forceCheckUpdate = true;
            var h = (DateTime.Now - Info.InstallDate).TotalHours;
            if (h < Info.MinHoursBetweenUpdates && !requestedByUser && !forceCheckUpdate && !customVersion)
            {
                log.add($"Was going to check for updates, but it's too soon. {h} hours since last update. Min between updates: {Info.MinHoursBetweenUpdates}");
                return false;
            }
            log.add($"Checking updates. Requested by User: {requestedByUser} | Restart:{restart} | ClickOnce:{Info.isClickOnce} | Already Checking for Updates:{checkingForUpdates} | Hours since last update: {h} | Min between updates: {Info.MinHoursBetweenUpdates} | Minutes Since Last User Interaction: {(DateTime.Now - lastUserInteraction).TotalMinutes}");
            checkingForUpdates = true;
            bool res = checkKPUpdates(requestedByUser, restart, customVersion);
            checkingForUpdates = false;
            lastCheckedForUpdate = DateTime.Now;
            return res;
        }


        /// <summary>
        /// Downloads go to a "Render Boss Updates" folder under the system temp path;
        /// checkKPUpdates runs the updater there.
        /// </summary>
        private DirectoryInfo GetUpdateDir() { return new DirectoryInfo(IO.FileInFolder(Path.GetTempPath(), @"Render Boss Updates\")); }

        /// <summary>
        /// Payload posted to the update service, serialized with Newtonsoft.Json.
        /// </summary>
        internal class UpdateRequest
        {
            public string email;
            public string key;
            public string track;
            public string currentVersion;
            public string machineName;
            internal bool isCustomVersion;
        }

        /// <summary>
        /// Asks the update service whether an update is allowed. The release track comes from the
        /// argument, then from the settings, and defaults to "stable". A null reply means not
        /// allowed, with the reason "No response from server". A reply starting with "::" carries
        /// the server's refusal: "::  License expired" becomes the reason "License expired".
        /// Anything else is parsed as an UpdateResult JSON, and a parse failure is turned into a
        /// refusal.
        /// </summary>
        internal UpdateResult checkKPUpdatesAzure(bool isCustomVersion = false, string releaseTrack = null)
        {
            var baseUrl = WebTools.WebAddress(@"https://updates.example/api/UpdateChecker?code=YOUR_FUNCTION_KEY");

            var lic = license?.getActiveLicense();

            if (releaseTrack == null) releaseTrack = settings?.releaseTrack;
            if (releaseTrack == null) releaseTrack = "stable";

            var request = JsonConvert.SerializeObject(new UpdateRequest
            {
                email = lic?.email,
                track = releaseTrack,
                currentVersion = Info.Version,
                isCustomVersion=isCustomVersion,
                key = lic?.key,
                machineName = System.Environment.MachineName,
            });


            string result = WebTools.Post(
                    baseUrl, request, 20000, false
                );

            if (result == null) return new UpdateResult { allowed=false, reason="No response from server"};
            else if (result.StartsWith("::")) return new UpdateResult { allowed = false, reason = result.TrimStart(':').Trim() };
            

            //result is Version response
            try
            {
                var info = JsonConvert.DeserializeObject<UpdateResult>(result);
                return info;
            } catch(Exception ex)
            {
                return new UpdateResult { allowed = false, reason = "Couldn't parse response: "+ex.Message};
            }
        }


        



        /// <summary>
        /// Downloads, unpacks and validates an update, then stages it in UpdateProcess. When
        /// restart is true it exits straight into the update, after a confirmation box if
        /// showMessages is set. Otherwise the staged process waits until exit() starts it. Returns
        /// false when the server refuses, or when a download or validation failure is shown to the
        /// user.
        /// </summary>
        public bool checkKPUpdates(bool showMessages, bool restart, bool checkCustomVersion = false)
        {
            var updateResult = checkKPUpdatesAzure(checkCustomVersion);

            if(updateResult.allowed)
            {
                var r = updateResult.version;

                var dir = GetUpdateDir();
                dir.Create();

                var updateFilepath = IO.FileInFolder(dir.FullName, "updater.exe");

                // The archive updater URL is tried before the plain one; empty URLs are skipped
                // and the first download that succeeds ends the loop.
                var updateUrls = new[] { updateResult.version.getUrl("archive_windows_updater"), updateResult.version.getUrl("windows_updater") };
                
                UI.setStatusLabel("Downloading update (" + r.version + ")...");

                using (WebClient Client = new WebClient())
                {
                    bool done = false;
                    string errorMessage = null;
                    foreach (var updateUrl in updateUrls)
                    {
                        if (string.IsNullOrEmpty(updateUrl))
                        {
                            continue;
                        }

                        try
                        {
                            //No timeout. Long download
                            Client.DownloadFile(updateUrl, updateFilepath);
                            Log("Downloaded " + updateUrl + " to " + updateFilepath);
                            done = true;
                            break;
                        } catch (Exception ex)
                        {
                            errorMessage = "Couldn't download " + updateUrl + ": " + ex.Message;
                            Log(errorMessage);
                        }
                    }

                    if (done)
                    {
                        UI.setStatusLabel("Unpacking update files (" + r.version + ")...");

                        // The downloaded updater is run inside the update folder to unpack the
                        // files; the loop below polls until it exits, sleeping
                        // SECS_BEFORE_DELETING milliseconds each time.
                        Process proc = new Process();
                        proc.StartInfo.FileName = updateFilepath;
                        proc.StartInfo.WorkingDirectory = dir.FullName;
                        proc.Start();

                        var t = DateTime.Now;

                        Log("Unzipping...");
                        while (!proc.HasExited) Thread.Sleep(SECS_BEFORE_DELETING);
                        Log($"Done Unzipping ({(DateTime.Now - t).TotalSeconds} secs)");

                        Log("Validating Folder...");
                        UI.setStatusLabel("Validating update files (" + r.version + ")...");
                        // The unpacked folder is checked as an installation package;
                        // GetUpdateProcessIfReady gives null when it is not ready to install.
                        var package = new InstallationPackage(dir.FullName, s => Log(s));

                        UpdateProcess = package.GetUpdateProcessIfReady(false);

                        if (UpdateProcess != null)
                        {
                            var separateUpdaterRequired = false;

                            // When PrepareUpdateProcess returns a process, that separate updater
                            // replaces the package's own process and keeps its own arguments.
                            // Otherwise the package process is given "delay update run" just
                            // before exit.
                            var p = UpdateManager.PrepareUpdateProcess(new FileInfo(updateFilepath), true, package?.Info?.Version);
                            if (p != null)
                            {
                                UpdateProcess = p;
                                separateUpdaterRequired = true;
                            }


                            if (restart)
                            {
                                var doIt = !showMessages;
                                if (!doIt)
                                    doIt = RenderBossUI.MsgBox(Info.Name + " will restart now to update.\n\n(If you press Cancel, the app will update when you close it)", Info.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;

                                if (doIt)
                                {
                                    
                                    Logger.GetEventReportThread("Updated to " + r.version + "  (previous: " + Info.Version + ")", getActiveLicense());

                                    if (!separateUpdaterRequired) UpdateProcess.StartInfo.Arguments = "delay update run";


                                    exit(RenderMachine.STATUS_OFFLINE, !forceStop, false, true, UpdateProcess);
                                }
                            }
                            
                        }
                        else
                        {
                            Logger.GetErrorReportThread("Couldn't download update " + r.version, getActiveLicense(), errorMessage);
                            // A package that fails validation counts as a failed download, so the
                            // dialog below can offer the installer.
                            done = false;
                        }
                    }
                    if(!done & showMessages)
                    {
                            if (RenderBossUI.MsgBox("It looks like there is a new version, but it could not be downloaded " +
                        "properly, you can use the installer to update the app.\n\nDo you want to " +
                        "visit the website to download the installer?"
                        , Info.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            QuaviBex.WebTools.OpenLink("Download");

                            return false;
                    }

                }
            }
            else
            {
                Log("Update not allowed: " + updateResult.reason);
                if (showMessages) RenderBossUI.MsgBox("No update found.", "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Information);

                return false;
            }
            return true;
        }



        /// <summary>
        /// Acts only when exactly one render is selected; its filepath must be a key of
        /// renderJobsByFilepath. In project mode it reveals the source project, converted from a
        /// URI when one is set, or else the local project file. Otherwise it reveals the output of
        /// the first render queue item that is not a multimachine sequence and has exactly one
        /// output, then returns. When the file is missing but its folder exists, the folder is
        /// opened instead.
        /// </summary>
        public void showRenderFileInExplorer(string[] selectedRenders, bool openProjectFolder=false)
        {
            if (selectedRenders == null) return;
            if (selectedRenders.Length == 0) return;

            if(selectedRenders.Length == 1)
            {

                RenderJob rItem = renderJobQueue.renderJobsByFilepath[selectedRenders[0]];

                List<AERenderQueueItem> renderQueueItems = rItem.renderQueueItems;

                if (openProjectFolder)
                {
                    var folder = new FileInfo(rItem.bossInfoLocal.aepFilepath);
                    if (!string.IsNullOrWhiteSpace(rItem?.bossInfoLocal?.sourceAepFilepath))
                        folder = new FileInfo(IO.UriToLocalPath(rItem.bossInfoLocal.sourceAepFilepath));

                    if (folder.Exists) IO.RevealFileInFolder(folder);
                    else if (folder.Directory.Exists) IO.OpenWithSystem(folder.Directory.FullName);
                } else
                {


                    foreach (AERenderQueueItem r in renderQueueItems)
                    {
                        if (!r.isMultimachineSeq)
                        {
                            if (r.outputs.Length == 1)
                            {
                                FileInfo folder = new FileInfo(IO.UriToLocalPath(r.outputs[0].filepath));

                                if (folder.Exists)
                                {
                                    IO.RevealFileInFolder(folder);
                                }
                                else if (folder.Directory.Exists)
                                {
                                    IO.OpenWithSystem(folder.Directory.FullName);
                                }
                                return;

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes jobs whose status is "Success". The rendering check runs first and shows a
        /// message box if it blocks the action. The clearing runs on a background thread and
        /// finishes by reloading the job queue from files.
        /// </summary>
        internal void user_clearSuccessfulRenders()
        {

            var rendersToClear = renderJobQueue.getAllRendersByStatus(
                new string[] { "Success" })
                .ToArray();

            if (!canDeleteFiles_withTrayMessage(rendersToClear)) return;

            if (rendersToClear.Length == 0) return;
            
            UI.trayMessage("Clearing temp files and removing successful renders from list...");

            new Thread(() =>
            {
                renderJobQueue.clearRenders(rendersToClear);
                updateJobQueueFromFiles(true, false);
            }).Start();
        }

        internal void user_clearTempImagesInSelectedJobs()
        {
            clearTempImages(renderJobQueue.renderJobs.ToArray());
        }
        /// <summary>
        /// Clears every job in the queue. The reload is passed as a callback to clearRenders; the
        /// callback returns null.
        /// </summary>
        internal void user_clearAllRenders()
        {
            var rendersToClear = renderJobQueue.renderJobs.ToArray();

            if (!canDeleteFiles_withTrayMessage(rendersToClear)) return;
                

            if (rendersToClear.Length == 0) return;

            UI.trayMessage("Clearing all temp files and removing from list...");


            new Thread(() =>
            {
                Func<String> callback = () =>
                {
                    updateJobQueueFromFiles(true, false);
                    return null;
                };
                renderJobQueue.clearRenders(rendersToClear,callback);
            }).Start();
        }

        internal void isRendering(out bool thisMachine, out bool otherMachines, RenderJob[] renderList = null)
        {
            var y = checkIfRendering(renderList);
            thisMachine = y.Item1;
            otherMachines = y.Item2;
        }
        /// <summary>
        /// Item1 is true when any given job is rendering on this machine; the loop stops at the
        /// first such job. Item2 is true when a machine's RenderName matches a job name, ignoring
        /// case, among the jobs checked before that stop; machines without a RenderName are
        /// skipped. For example, with jobs "A" and "B" and a machine rendering "b", the result is
        /// (false, true). A null list means the whole queue; an empty one gives (false, false).
        /// </summary>
        internal Tuple<bool,bool> checkIfRendering(RenderJob[] renderList = null)
        {
            if (renderList == null) renderList = renderJobQueue.renderJobs.ToArray();

            bool isRendering = false;
            bool otherMachineIsRendering = false;
           
            foreach (var renderItem in renderList)
            {
                if (renderItem.isRendering())
                {
                    isRendering = true;
                    break;
                }

                if (!otherMachineIsRendering)
                {
                    foreach (var m in machineList.machines)
                    {
                        if (m?.RenderName == null) continue;
                        if (m.RenderName.Equals(renderItem.getName(), StringComparison.OrdinalIgnoreCase))
                        {
                            otherMachineIsRendering = true;
                            break;
                        }
                    }
                }
            }

            return new Tuple<bool, bool>(isRendering, otherMachineIsRendering);
        }
        /// <summary>
        /// Shows a modal message box and returns false when a render is running on this machine or
        /// on another one; the local case is checked first. An empty list passes.
        /// </summary>
        internal bool canDeleteFiles_withTrayMessage(RenderJob[] renderList)
        {
            var y = checkIfRendering(renderList);
            var thisMachine = y.Item1;
            var otherMachines = y.Item2; 
            if (thisMachine)
            {
                RenderBossUI.MsgBox("Some files are being used by an ongoing render, so they can't be deleted right now.\n\nTry again after rendering is finished.", "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            } else if (otherMachines)
            {
                RenderBossUI.MsgBox("Some files are being used by an ongoing render in a different machine, so they can't be deleted right now.\n\nTry again after all machines are finished rendering.", "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Deletes the multimachine frames of every given job on a background thread, adds the
        /// per-job counts together, refreshes the temp-frames label and sends a tray summary. "No
        /// frames found." appears only when nothing was found and nothing was deleted.
        /// </summary>
        internal void clearTempImages(RenderJob[] jobList)
        {
            
            if (!canDeleteFiles_withTrayMessage(jobList)) return;

            if (jobList.Length == 0) return;


            UI.trayMessage("Clearing temp frames...");

            new Thread(() =>
            {
                var res = new OutputFileCountResult();
                foreach (var r in jobList)
                {
                    res.Add(r.deleteAllMMFrames(true));
                }
                updateTempFramesInfoLabel();

                if(res.framesFound == 0  && res.framesDeleted.Count == 0)
                {
                    UI.trayMessage("No frames found.",Info.Name);
                } else
                {
                    var s = "";

                    // One job names the job and its deleted count; several jobs report only how
                    // many items were processed, and the totals follow on separate lines.
                    if (jobList.Length == 1) s = "Deleted " + res.framesDeleted.Count + " frames for '" + jobList[0].getName() + "'";
                    else s = "Deleted frames for " + jobList.Length + " items.";
                    s += "\nTotal Frames in render" + (jobList.Length != 1 ? "s" : "")+ ": " + res.totalFrames + "\nTotal Frames Found: " + res.framesFound + "\nUnfinished Frames Found: " + res.framesUnfinished.Count + "\nTotal Frames Deleted: " + res.framesDeleted.Count;

                    trayMessage(s, Info.Name);
                }
            }).Start();
            
        }



        /// <summary>
        /// Unknown names are skipped. For each known machine its files are deleted and it is
        /// removed from the list; a failure is logged. The machine list is reloaded from files
        /// after every name, whether or not the removal worked.
        /// </summary>
        internal void removeMachines(string[] machines)
        {
            foreach (var machineName in machines)
            {
                var machine = machineList.getMachineByName(machineName);
                if (machine == null) continue;

                try
                {
                    machine.deleteFiles();
                    machineList.machines.Remove(machine);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Trying to delete Machine file "+machine.Filepath);
                }
                updateMachineListFromFiles(true, false);
            }
        }




        /// <summary>
        /// Test helper: recounts the frames of the first job in the queue.
        /// </summary>
        internal void TEST_CountFrames()
        {
            if (renderJobQueue?.renderJobs[0] != null)
            {
                var job = renderJobQueue.renderJobs[0];

                job.checkAllFrames(false, false, false, false, false, -1, -1, null, true);
            }

        }
        
        internal void TEST_FileAnalysis()
        {
            if (renderJobQueue?.renderJobs[0] != null)
            {
                var job = renderJobQueue.renderJobs[0];

                job.outputAnalysis.analyze();
            }
        }
        internal void TEST_SaveAnalysis()
        {
            if (renderJobQueue?.renderJobs[0] != null)
            {
                var job = renderJobQueue.renderJobs[0];

                job.outputAnalysis.save();
            }
        }
        /// <summary>
        /// Test helper: stages an update process from the given updater path, or from the built-in
        /// default path when none is given.
        /// </summary>
        internal void TEST_PrepUpdate(string p = "")
        {
            var filepath = @"K:\test\renderbossupdatefiles.exe";

            if (p != "") filepath = p;

            UpdateProcess = UpdateManager.PrepareUpdateProcess(new FileInfo(filepath));
        }

        /// <summary>
        /// Test helper: finds the job by name, then by treating the name as a queue index, and
        /// finally falls back to the first job. Bounds that are not numbers parse to 0. Returns the
        /// analysis summary, or the exception message if the analysis fails.
        /// </summary>
        internal string TEST_AnalizeRender(string name, string fromStr = null, string toStr = null)
        {
            RenderJob foundJob = null;

            int.TryParse(fromStr, out int from);
            int.TryParse(toStr, out int to);

            try
            {
                foundJob = renderJobQueue.renderJobsByName[name];
            }
            catch (Exception) { }

            if (foundJob == null)
            {
                try
                {
                    foundJob = renderJobQueue.renderJobs[int.Parse(name)];
                }
                catch (Exception) { }
            }

            try
            {
                if (foundJob == null) foundJob = renderJobQueue.renderJobs[0];

                var res = foundJob.outputAnalysis.analyze(from, to);

                return res.getSummary(true);
            } catch(Exception ex)
            {
                return ex.Message;
            }

        }

        internal LicenseManager getLic()
        {
            return license;
        }


        /// <summary>
        /// Refuses the whole action if any selected job is rendering on this machine. The
        /// confirmation defaults to No. The results of all jobs are added together, and the summary
        /// goes to a tray message, or "No frames found." when nothing was found.
        /// </summary>
        internal void deleteAllMMFrames_byUser(string[] selectedRenders)
        {
            var selectedJobs = renderJobQueue.searchJobByFilepath(selectedRenders);
            foreach (var r in selectedJobs)
            {
                if (r.isRendering())
                {
                    RenderBossUI.MsgBox("You can't delete the frames of an ongoing render.", "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
            }
            if (RenderBossUI.MsgBox("If another machines is currently working on this render, " +
                "deleting the files will cause it to produce an error and/or stop rendering." +
                "\n\nAre you sure you want to continue?",
                Info.Name,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Exclamation,
                MessageBoxDefaultButton.Button2) == DialogResult.No)
                return;

            var res = new OutputFileCountResult();
            foreach (var r in selectedJobs)
            {
                res.Add(r.deleteAllMMFrames(true));
            }

            if(res.framesFound == 0)
            {
                RenderBossUI.MsgBox("No frames found.", Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            } else
            {
                var s = "";

                if (selectedJobs.Length == 1) s = "Deleted frames in '" + selectedJobs[0].getName() + "'\n";
                else s = "Deleted frames in " + selectedJobs.Length + " items.\n";
                s += "\nTotal Frames in render" + (selectedJobs.Length != 1 ? "s" : "")+ ": " + res.totalFrames + "\nTotal Frames Found: " + res.framesFound + "\nUnfinished Frames Found: " + res.framesUnfinished.Count + "\nTotal Frames Deleted: " + res.framesDeleted.Count + "";

                trayMessage(s, Info.Name);
            }
        }

        /// <summary>
        /// Like deleteAllMMFrames_byUser, but calls checkAllFrames with the flags that remove only
        /// unfinished frames, and shows the summary in a message box instead of a tray message.
        /// </summary>
        internal void deleteUnfinishedMMFrames_viaUI(string[] selectedRenders)
        {
            var selectedJobs = renderJobQueue.searchJobByFilepath(selectedRenders);
            foreach (var r in selectedJobs)
            {
                if(r.isRendering())
                {
                    RenderBossUI.MsgBox("You can't delete the frames of an ongoing render.", Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;   
                }
            }
            if(RenderBossUI.MsgBox("If another machines is currently working on this render, " +
                "deleting the unfinished files will cause it to produce an error and/or stop rendering." +
                "\n\nAre you sure you want to continue?", 
                Info.Name, 
                MessageBoxButtons.YesNo, 
                MessageBoxIcon.Exclamation, 
                MessageBoxDefaultButton.Button2) == DialogResult.No)
                return;

            var res = new OutputFileCountResult();
            foreach (var r in selectedJobs)
            {
                res.Add(r.checkAllFrames(true, false, false, true, true, -1, -1, null, true));
            }

            if (res.framesFound == 0)
            {
                RenderBossUI.MsgBox("No temporary frames found.", Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                var s = "";

                if (selectedJobs.Length == 1) s = "Deleted unfinished frames in '" + selectedJobs[0].getName() + "'\n";
                else s = "Deleted unfinished frames in " + selectedJobs.Length + " items.\n";
                s += "\nTotal Frames in render" + (selectedJobs.Length != 1 ? "s" : "")+ ": " + res.totalFrames + "\nTotal Frames Found: " + res.framesFound + "\nUnfinished Frames Found: " + res.framesUnfinished.Count + "\nTotal Frames Deleted: " + res.framesDeleted.Count + "";

                RenderBossUI.MsgBox(s, Info.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

        }
    }

}
