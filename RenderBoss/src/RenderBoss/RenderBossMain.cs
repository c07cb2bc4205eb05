/*
 * Handles switching auto-start (watching the work folder) on and off, changing the work folder,
 * working out this machine's status, and reading packets that the After Effects render script
 * writes to ae*.out files. File paths go into aeCommsBuffer, and a single background worker drains
 * it. The worker collects the current job's pending packets, sorts them by timestamp and passes
 * them to processAECommPackets. That method updates thread state, output tracking, ETA and UI, and
 * runs actions the script asks for. Much of the work runs on short-lived threads, so effects may
 * land after a method returns. An online license refusal can call back into toggleAutoStart to
 * turn auto-start off.
 */
using DeviceId;
using QuaviBex;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace RenderBoss
{
    public partial class RenderBoss : SelfLogging
    {
        /// <summary>
        /// Returns a failed Result with num 1 when nothing would change. Turning on needs both a
        /// usable work folder and a license result that allows rendering. On failure,
        /// settings.watchWorkFolder is left untouched and the failing Result is returned. On
        /// success, the new state is committed and the status, tray, UI and online check are
        /// updated.
        /// </summary>
        internal Result toggleAutoStart(bool turnOn, string msg = null, bool affectUI = true, string reason = null)
        {
            // This runs before setBusy, so the early return never leaves the busy flag set.
            if (turnOn == settings.watchWorkFolder)
            {
                return new Result(false, "New state is the same as the current.") { num = 1 };
            }

            Log("Turning Auto-Start " + (turnOn ? "On" : "Off") + " " + (reason == null ? "" : "(" + reason + ")"));
            setBusy();

            // A license revalidation made here, when nothing is cached yet, is reused at the
            // turn-on step so the licenses aren't revalidated twice.
            ValidationResult validationResult = null;
            if (license.lastValidationResult == null)
            {
                UI.setWorkFolderCheckStatus(false);
                validationResult = license.revalidateAll(requestNewDemoLicenseOnNoLicensesFound: false);
            }

            if (turnOn)
            {
                Result r = ValidateWorkFolder();
                // If the folder check fails, r keeps that failure and the license is not consulted
                // at all.
                if (!r.result)
                {
                    ReportWorkFolderIssue("Invalid Work Folder - canTurnOn() | wf: " + settings?.workfolder);
                }
                else
                {
                    if (validationResult == null) validationResult = license.revalidateAll(requestNewDemoLicenseOnNoLicensesFound: false);
                    // If revalidateAll returns null, r keeps the successful folder result, so
                    // auto-start can still turn on.
                    if (validationResult != null) r = new Result(validationResult.canRender && validationResult.validLicense, validationResult.reason);
                }
                if (!r.result)
                {
                    if (affectUI)
                    {
                        UI.setWorkFolderCheckStatus(false);
                        string sentence = TextTools.Capitalize(r.reason);
                        trayMessage(sentence, RenderBoss.Info.Name + " can't turn on", ToolTipIcon.Warning, 25000);
                    }
                    // Runs the online check with action -1 on a background thread, so a refused
                    // turn-on is also confirmed as off remotely.
                    revalidateLicenseOnlineAndTakeAction(-1, showUI: true);
                    // Every return after setBusy() must clear the flag first, or toggleBusy stays
                    // true.
                    setBusy(false);
                    return r;
                }
            }

            renderLoopsLeft = 3;

            // The state is committed only after validation passes; autoSetMachineStatus and the
            // online check both read this flag.
            settings.watchWorkFolder = turnOn;

            trayActive.Checked = turnOn;
            // While this machine is rendering, its status and label are left alone here, and
            // autoSetMachineStatus below picks the status.
            bool thisMachineRendering = thisMachineIsRendering();

            if (turnOn)
            {
                addToRecentWorkFolders(settings.workfolder);
                if (!thisMachineRendering)
                {
                    setMachineStatus(RenderMachine.STATUS_READY, false, false, true);
                    if (null != msg) setUIStatusLabel(msg, 0, false);
                }
            }
            else if (!thisMachineRendering)
            {
                // Without a custom message, setMachineStatus may write its own UI text, matching
                // how autoSetMachineStatus passes autoSetUIText. With a message, that text is
                // shown instead.
                if (null == msg) setMachineStatus(RenderMachine.STATUS_PAUSED, true, false, true); else
                {
                    setMachineStatus(RenderMachine.STATUS_PAUSED, false, false, true);
                    setUIStatusLabel(msg, 0, false);
                }
            }

            // If the online check refuses while auto-start is on, it calls turnAutoStartOff, which
            // comes back into this method with false.
            revalidateLicenseOnlineAndTakeAction(turnOn ? 1 : -1, showUI: true);
            UI.setWorkFolderCheckStatus(turnOn, msg);

            autoSetMachineStatus();

            // Waits one second on its own thread before the recheck command and report update;
            // this method returns before they run.
            new Thread(() =>
            {
                System.Threading.Thread.Sleep(1000);
                sendLicenseRecheckCommand();
                updateReports();
            }).Start();
            setBusy(false);
            return new Result(true, null);
        }

        /// <summary>
        /// Writes the work folder path, in script form, to wf.dat in the app folder on a background
        /// thread. Errors are logged and not raised to the caller.
        /// </summary>
        public void updateAeWorkFolderFile()
        {
            new Thread(() =>
            {
                try
                {
                    string workfolderAePath = IO.WindowsPathToJsPath(settings.workfolder);
                    string filepath = IO.GetFilepathInAppFolder("wf.dat");
                    IO.WriteTextToFile(filepath, workfolderAePath);
                }
                catch (Exception e)
                {
                    Logger.Add(e, "Updating AE wf.dat");
                }
            }).Start();
        }

        /// <summary>
        /// Rejects a null old path or an empty new one, and does nothing if both resolve to the
        /// same full path. Otherwise it marks this machine offline in the old folder and saves
        /// state there. It then points settings and thisMachine at the new folder, clears the job
        /// queue and machine list, and rebuilds watchers and queue from files. Finally it caches
        /// the folder or, if it still doesn't exist, stops auto-start.
        /// </summary>
        private void changeWorkFolder(string old, string newWf)
        {

            if (old == null || string.IsNullOrEmpty(newWf))
            {
                Log("Can't change Work folder. Old:" + old + "  New:" + newWf);
                return;
            }
            DirectoryInfo diOld = new DirectoryInfo(old);
            DirectoryInfo diNew = new DirectoryInfo(newWf);
            Log(string.Format("Changing Work Folder from '{0}' to '{1}'", diOld, diNew));

            // Compares full paths ignoring case, so "D:\Renders" and "d:\renders" count as no
            // change.
            if (diOld.FullName.Equals(diNew.FullName, System.StringComparison.OrdinalIgnoreCase))
            {
                log.add("Work Folder didn't change");
                return;
            }

            try
            {
                // The root is checked first so an unreachable drive or share is skipped. Any
                // exception is logged so the switch goes ahead.
                if (diOld.Root.Exists) if (diOld.Exists) setMachineStatus(RenderMachine.STATUS_OFFLINE, true, true, true);
            }
            catch (Exception e)
            {
                LogError(e, "Setting status Offline in old work folder");
            }

            // These saves run before settings.workfolderInfo changes at the next steps, so
            // anything they take from the current settings still points at the old folder.
            FolderDictionary.save();
            license.saveSharedLicense(false);

            // The Result is ignored here. What matters is the side effect: the folder is created
            // when its root exists, and diNew is refreshed.
            validateFolder(diNew);
            settings.workfolderInfo = diNew;

            thisMachine.WorkFolderPath = diNew.FullName;
            // Queued jobs and known machines belonged to the old folder, so both are dropped
            // before being rebuilt from the new one.
            renderJobQueue.clear();

            license.saveSharedLicense();
            log.add("Updating File Watchers and File Queue", "FileWatchers");
            machineList.machines.Clear();
            updateAeWorkFolderFile();
            updateFileWatchers();
            updateJobQueueFromFiles(true, false);

            updateUI_WorkFolder();
            // Waits two seconds for the watchers and queue rebuilt above before it recomputes
            // status and redraws the job table.
            new Thread(() =>
            {
                System.Threading.Thread.Sleep(2000);
                autoSetMachineStatus();
                renderJobQueue.refreshWholeTableForUI();
            }).Start();

            machineList.updateAllPings(2500);
            thisMachine.writeInfo();

            UI.clearMachineList();
            // diNew.Exists reflects the Refresh done inside validateFolder, so a folder created
            // there counts as existing.
            if (diNew.Exists) addWorkFolderToCache(); else StopBecauseInvalidWorkFolderLocation();

            try
            {
                updateAeWorkFolderFile();
            }
            catch (Exception e)
            {
                log.add(e, "Error setting Script Settings");
            }
            // Loads the dictionary after the switch, pairing with the save done while the old
            // folder was current.
            FolderDictionary.load();
        }

        /// <summary>
        /// An empty string skips normalizing and is then rejected by changeWorkFolder. The path is
        /// still added to the recent list even when the change is rejected or is a no-op.
        /// </summary>
        public void setWorkFolder(string newFolder)
        {
            // normalize
            if (newFolder.Length > 0) newFolder = IO.NormalizeDir(newFolder);

            log.add("Setting Work Folder to '" + newFolder + "'");

            addToRecentWorkFolders(newFolder);

            changeWorkFolder(settings.workfolder, newFolder);
        }
        /// <summary>
        /// Each entry goes through addToRecentWorkFolders so the list keeps that method's rules
        /// rather than taking the array as-is.
        /// </summary>
        internal void setWorkFolderRecentList(string[] list)
        {
            settings.recentWorkFolders.Clear();
            foreach (string c in list) addToRecentWorkFolders(c);
        }
        /// <summary>
        /// Leaves the current work folder as the only entry and refreshes the work-folder UI.
        /// </summary>
        internal void clearWorkFolderRecentList()
        {
            settings.recentWorkFolders.Clear();
            settings.recentWorkFolders.Add(settings.workfolder);
            updateUI_WorkFolder();
        }


        /// <summary>
        /// Runs on its own thread and is not awaited, so callers go on before the cache holds the
        /// folder.
        /// </summary>
        private void addWorkFolderToCache()
        {
            new Thread(() =>
            {
                folderCache.addFolder(settings.workfolder);
            }).Start();
        }


        private Result ValidateWorkFolder()
        {
            return validateFolder(settings.workfolderInfo);
        }
        /// <summary>
        /// Null gives "Work Folder is not set", and an existing folder succeeds. Otherwise it tries
        /// to create the folder when its root exists, logging failures, then reports based on
        /// Exists. For example, a missing "E:\Jobs" on a mounted E: is created and returns true,
        /// while on an absent drive it returns false with "Folder not found".
        /// </summary>
        private Result validateFolder(DirectoryInfo di)
        {
            if (di == null)
            {
                return new Result(false, "Work Folder is not set", new string[] { "Work folder is null" });
            }
            try
            {
                if (di.Exists) return new Result(true);
                if (di.Root.Exists) { di.Create(); di.Refresh(); }
            }
            catch (Exception e)
            {
                log.add(e, "Creating Folder '" + di.FullName + "'");
            }
            return new Result(di.Exists, di.Exists ? "" : "Folder not found");
        }

        /// <summary>
        /// Only stores the flag; toggleAutoStart sets it on entry and clears it before each return
        /// after that point.
        /// </summary>
        internal void setBusy(bool busy = true)
        {
            toggleBusy = busy;
        }


        /// <summary>
        /// Revalidates all licenses and acts if needed
        /// </summary>
        /// <param name="action">0:none, 1: turn on, -1: turn off</param>
        /// <param name="attempt">leave default (0)</param>
        /// <param name="showUI">whether to inform the user about the status visually</param>
        public void revalidateLicenseOnlineAndTakeAction(int action = 0, int attempt = 0, bool showUI = true, Func<License, string, string> onValidation = null, [CallerMemberName()] string caller = "", [CallerLineNumber()] int callerLine = 0)
        {
            // Without an active license it returns at once, and testedOnline keeps its previous
            // value.
            if (license?.getActiveLicense() == null)
            {
                Log("Can't validate online. Licenses are null");
                return;
            }
            // Cleared before the background work so that, until a reply arrives, nothing reads an
            // older online test as current.
            license.testedOnline = false;
            new Thread(() =>
            {// This can take a while so we'll do it on another thread and notify whatever needed later
                // Action 0 is resolved when the thread runs, from the setting at that moment. A
                // retry passes the resolved value on, so it may no longer match the setting.
                if (action == 0 && settings != null) action = settings.watchWorkFolder ? 1 : -1; // this is included here so when it is called it checks the action to be taken now but if it fails and it repeats it may be inexact
                // A null reply counts as no answer. Each retry waits one second and starts a fresh
                // thread, for at most four attempts in all (attempts 0 to 3). Retries report this
                // method as the caller.
                var res = license.onlineAction(action, caller, callerLine);
                int maxTries = 3;
                if (res == null)
                {
                    if (attempt < maxTries)
                    {
                        System.Threading.Thread.Sleep(1000);
                        revalidateLicenseOnlineAndTakeAction(action, attempt + 1, showUI, onValidation);
                    }
                }
                else
                {
                    license.testedOnline = true;
                    // The callback gets the active license and refusal reason. Its return value is
                    // not used.
                    if (!res.allowed) onValidation?.Invoke(license.getActiveLicense(), res.reason);
                    // Only a turn-on or resolved check turns auto-start off, and only while it is
                    // still on. An explicit -1 never triggers turnAutoStartOff.
                    if (action >= 0 && settings.watchWorkFolder)
                        if (!res.allowed) turnAutoStartOff(res.reason, showUI);
                }
            }).Start();

        }
        /// <summary>
        /// changes records whether auto-start was on beforehand, so the tray notice appears only
        /// when this call actually turned it off.
        /// </summary>
        internal void turnAutoStartOff(string res, bool showUI = true)
        {
            if (settings == null) return;
            bool changes = settings.watchWorkFolder;
            toggleAutoStart(false, res, true, res);
            if (showUI & changes)
                trayMessage(TextTools.Capitalize(res), "Render Boss Turned Off", ToolTipIcon.Info, 15000);
        }



        /// <summary>
        /// Sets the machine status based on current condition. 
        /// This may or may not be called manually but it should be called as often as possible to keep the machine status updated for others
        /// </summary>
        /// <param name="autoSetUIText">Whether to change the UI text for the user in case something has changed.</param>
        /// <param name="forceToWriteInLocalNet">Whether to force to push the info to others</param>
        /// <returns></returns>
        public string autoSetMachineStatus(bool autoSetUIText = false, bool forceToWriteInLocalNet = false, bool forceStatusLabel = false)
        {
            // Order of precedence: rendering when a job exists and this machine renders it,
            // otherwise ready or paused from watchWorkFolder. No active license, or an active one
            // invalid and tested offline, gives unlicensed. Exiting overrides everything with
            // offline and returns without publishing. A publishing failure is logged and returns
            // null.
            if (settings == null) return RenderMachine.STATUS_PAUSED;
            string status = null;
            string statusText = null;
            if (currentJob != null) // This is rendering
                if (thisMachineIsRendering())
                {
                    status = RenderMachine.STATUS_RENDERING;
                }

            if (status == null)//Can't be rendering
            {
                status = RenderMachine.STATUS_PAUSED;
                if (settings.watchWorkFolder) status = RenderMachine.STATUS_READY;

                // check unlicensed
                if (getActiveLicense() == null) status = RenderMachine.STATUS_UNLICENSED;
                else
                    if (!getActiveLicense().valid && getActiveLicense().testedOffline)
                    status = RenderMachine.STATUS_UNLICENSED;
            }

            if (Exiting)
            {
                status = RenderMachine.STATUS_OFFLINE;
                statusText = thisMachine.getStatusForUI();
                return status;
            }

            try
            {
                setMachineStatus(status, autoSetUIText, forceToWriteInLocalNet, true);
            }
            catch (Exception e)
            {
                Logger.Add(e, "Setting machine status to " + status);
                return null;
            }

            statusText = thisMachine.getStatusForUI();

            // Set UI status text
            if (thisMachine.Status != RenderMachine.STATUS_RENDERING)
                if (statusText != null) setUIStatusLabel(TextTools.Capitalize(statusText), 0, forceStatusLabel);

            return status;
            
        }
        /// <summary>
        /// Acts only when auto-start is on and this error hasn't been reported yet. The flag is set
        /// after the report, so repeated calls stay quiet until something clears it.
        /// </summary>
        private void StopBecauseInvalidWorkFolderLocation()
        {
            if (!settings.watchWorkFolder) return;
            if (alreadyNotifiedAboutWorkFolderError) return;
            string msg = "Work Folder is invalid.";
            try
            {
                // A path starting with two backslashes is a UNC share, so the hint points at
                // network access. A null path is caught below and keeps the generic text.
                if (settings.workfolder.StartsWith("\\\\"))
                    msg += " Make sure you have network access.";
                else
                    msg += " Check Folder Permissions.";
            }
            catch (NullReferenceException) { Log("Work Folder is null"); };

            toggleAutoStart(false, ("Paused. " + msg).Trim(), true, "Invalid Work Folder Location");
            trayMessage(msg, Info.Name + " stopped", ToolTipIcon.Error, 15000);

            alreadyNotifiedAboutWorkFolderError = true;
            ReportWorkFolderIssue("Invalid Work Folder - StopBecauseInvalidWorkFolderLocation()");
            UI.clearMachineList();
        }

        /// <summary>
        /// Thread 3 gives "ae3.out" in the app folder, and 0 or any negative other than -1 gives
        /// "ae.out" there. -1 gives the bare pattern "ae*.out" with no folder, suitable as a
        /// wildcard filter.
        /// </summary>
        public static string FileAeOut(int thread)
        {
            string threadText = "";
            if (thread > 0)
                threadText = thread.ToString();
            if (thread == -1) threadText = "*";

            string filename = "ae" + threadText + ".out";
            if (thread == -1)
                return filename;
            else
                return IO.GetFilepathInAppFolder(filename);
        }

        /// <summary>
        /// Queues every file and always returns null.
        /// </summary>
        private string processAECommsByFileInfo(List<FileInfo> fileList)
        {
            foreach (FileInfo fi in fileList)
                addAeCommBuffer(fi.FullName);
            return null;
        }
        internal void processAEComms(int thread = 1)
        {
            string filepath = FileAeOut(thread);
            addAeCommBuffer(filepath);
        }
        private void processAEComms(object sender, FileSystemEventArgs e)
        {
            addAeCommBuffer(e.FullPath);
        }

        /// <summary>
        /// A path equal to the last queued entry is skipped, which merges back-to-back events for
        /// one file. Only the last entry is checked, so the sequence ae1, ae2, ae1 keeps all three.
        /// Each added path also starts the worker if it is idle.
        /// </summary>
        private void addAeCommBuffer(string filepath)
        {
            try
            {
                if (aeCommsBuffer == null) return;

                if (aeCommsBuffer.Count > 0 && aeCommsBuffer[aeCommsBuffer.Count - 1].Equals(filepath))
                    return;//just avoiding concurrent events

                aeCommsBuffer.Add(filepath);
                processAeCommBuffer();
            }
            catch (Exception e)
            {
                LogError(e, "Add ae comm buffer from '" + filepath + "'");
            }
        }

        /// <summary>
        /// An exchange sort, ascending by timestamp: position j is swapped with each later k
        /// holding an earlier timestamp, so j ends up with the smallest remaining. Timestamps 5,3,4
        /// become 3,5,4 and then 3,4,5. Equal timestamps aren't swapped. Null input returns null.
        /// </summary>
        private AECommPacket[] sort(List<AECommPacket> packets)
        {
            if (packets == null) return null;
            Stopwatch sw = Stopwatch.StartNew();
            AECommPacket[] sortedPackets = packets.ToArray();


            if (sortedPackets.Length > 1)
            {
                for (int i = sortedPackets.Length - 1, j = 0; j < i; j++)
                {
                    for (int k = j + 1; k < sortedPackets.Length; k++)
                    {
                        AECommPacket pkt1 = sortedPackets[j];
                        AECommPacket pkt2 = sortedPackets[k];
                        if (pkt1.timestamp > pkt2.timestamp)
                        {
                            sortedPackets[j] = pkt2;
                            sortedPackets[k] = pkt1;
                        }
                    }
                }
            }
            Log($"Sorted {sortedPackets.Length} packets in {sw.ElapsedTicks} ticks", Logger.print_aeOutputInfo);
            return sortedPackets;
        }

        /// <summary>
        /// Unless forced, it returns while a worker is alive. The worker takes every queued path,
        /// gathers the current job's pending packets for each, sorts the batch and processes it. It
        /// loops again if more paths arrived meanwhile. With no current job the paths are consumed
        /// and yield no packets.
        /// </summary>
        internal void processAeCommBuffer(bool force = false)
        {
            if (!force)
                if (AECommProcessingThread != null)
                    if (AECommProcessingThread.IsAlive)
                        return;

            AECommProcessingThread = new Thread(() =>
            {
                while (aeCommsBuffer.Count > 0)
                {
                    List<AECommPacket> allNewPackets = new List<AECommPacket>();
                    while (aeCommsBuffer.Count > 0)
                    {
                        string filepath = aeCommsBuffer[0];
                        aeCommsBuffer.RemoveAt(0);
                        AECommPacket[] newPackets = currentJob?.getPendingPackets(filepath) ?? new AECommPacket[0]; // no current job (a stop received while idle)
                        allNewPackets.AddRange(newPackets);
                    }
                    AECommPacket[] sortedPackets = sort(allNewPackets);
                    processAECommPackets(sortedPackets);
                }
                // Cleared when the buffer is empty so the next addAeCommBuffer call starts a new
                // worker.
                AECommProcessingThread = null;
            });
            AECommProcessingThread.Start();
        }

        /// <summary>
        /// Chart points are skipped only when the job is rendering videos and also has
        /// multimachinifyOnRender set. An average of 0.05 seconds per thread adds a thread-chart
        /// point but no machine-chart point, which needs more than 0.1.
        /// </summary>
        internal void updateUIFromSnapshot(FrameTelemetrySnapshot snap)
        {
            if (snap == null) return;
            StatsPanelInfo statGroup = renderProgress.GetInfoForUI(snap);
            if (!currentJob.isRenderingVideos || !currentJob.bossInfoLocal.multimachinifyOnRender)
            {
                double avgSecsPerThread = statGroup.averageSecsPerThread;
                bool addToMachinePerformanceChart = avgSecsPerThread > 0.1;
                bool addToThreadPerformanceChart = avgSecsPerThread > 0;
                UI.addPerformanceChartPoint(statGroup, currentJob.telemetry, addToThreadPerformanceChart, addToMachinePerformanceChart);
            }

            try
            {
                UpdateEtaInfoFromFrameSnapshot(snap);
            }
            catch (Exception e)
            {
                string m = "no additional info";
                // Reads the remaining millis in its own try, so a failure while building the log
                // text can't hide the original ETA error.
                try { m = $"Millis Remaining: {snap.EstimatedMillisRemaining}"; } catch (Exception ex) { m = "Error retrieving snap.EstimatedMillisRemaining: " + ex.Message; }
                Logger.LogError(e, "Updating ETA info from snapshot - " + m);
            }

            UIStatsInfo uiInfo = new UIStatsInfo()
            {
                secsPerFrameRaw = statGroup.LastFrameTime,
                secsPerFrameThisMachine = statGroup.AvgSecsPerFramePerThreadTime,
                frameCount = statGroup.FrameCount,
                invoke = true
            };

            // With a single rendering machine, the all-machines figure is this machine's
            // per-thread average; otherwise it is the overall rate.
            if (currentJob.getAllMachinesRendering().Count == 1)
                uiInfo.secsPerFrameAllMachines = statGroup.AvgSecsPerFramePerThreadTime;
            else
                uiInfo.secsPerFrameAllMachines = statGroup.OverallSecsPerFrame;

            UI.fillStatsPanel(uiInfo);
        }

        /// <summary>
        /// Packets are handled in timestamp order, each updating memory, closed-correctly state,
        /// the current output, thread and job boot flags, ETA, UI, and any script action. After the
        /// loop the thread count and render info are refreshed.
        /// </summary>
        internal void processAECommPackets(AECommPacket[] newEntries)
        {
            if (currentJob == null)
                return;
            foreach (AECommPacket newEntry in newEntries)
            {
                // True when the packet reports video or the job doesn't multimachinify, so
                // non-multimachinify jobs always count as video rendering.
                currentJob.isRenderingVideos = (newEntry.renderingVideo || !currentJob.bossInfoLocal.multimachinifyOnRender);

                if (newEntry.threadNumber > 0 && newEntry.memoryInUse > 0)
                {
                    threadManager.updateMemoryUsage(newEntry.threadNumber, newEntry.memoryInUse);
                }
                // A thread is marked closed correctly when its log line starts with any of the
                // CLOSED_CORRECTLY_FLAGS, ignoring case; the first match ends the check.
                if (newEntry.threadNumber > 0 && !string.IsNullOrWhiteSpace(newEntry.log))
                    foreach (string str in CLOSED_CORRECTLY_FLAGS)
                        if (newEntry.log.StartsWith(str, StringComparison.OrdinalIgnoreCase))
                        {
                            threadManager.setClosedCorrectly(newEntry.threadNumber, true); break;
                        }


                // With no running threads the whole method returns here. Remaining packets are
                // dropped, and the thread-count and render-info updates after the loop are
                // skipped.
                if (threadManager.getRunningThreadCount() == 0)
                    return;

                if (newEntry.outputIndex > 0)
                {
                    AERenderQueueItem rqi = currentJob.getRenderQueueItemByIndex(newEntry.outputIndex);

                    // The lookup falls back from index to file path. renderingVideo is copied only
                    // when the index lookup succeeds.
                    if (rqi == null)
                    {
                        rqi = currentJob.getRenderQueueItemByFilepath(newEntry.outputFile);
                        Logger.Add($"Current Output couldn't be found by index ({newEntry.outputIndex}). Searched by file ({newEntry.outputFile}). Found: {(rqi == null ? "no" : "yes")}", Logger.print_debug_ETA);
                    }
                    else
                        rqi.renderingVideo = newEntry.renderingVideo;

                    if (rqi != null)
                        if (rqi != currentJob.currentRqi)
                        {
                            // No current output yet means this is the job's first output packet,
                            // so its timestamp becomes the render start.
                            if (currentJob.currentRqi == null)
                            {
                                Log($"Render Start Timestamp: {newEntry.timestamp}{(newEntry.threadNumber > 1 ? $" (thread {newEntry.threadNumber})" : string.Empty)}");
                                renderProgress.setRenderStart(newEntry);
                            }

                            // Only thread 1 switches the current output, so packets from other
                            // threads don't move currentRqi.
                            if (newEntry.threadNumber == 1)
                            {
                                string friendlyOutputFileName = FriendlyOutputText(rqi.file);
                                // A "#" in the friendly name marks an image sequence. The console
                                // banner is suppressed only for a sequence while video is
                                // rendering; the labels are "Final Image Sequence", "Final Video"
                                // or "Temp. Frames".
                                bool isImageSequence = friendlyOutputFileName.Contains("#");

                                bool imageOrTemp = true;
                                string strImageOrTemp = string.Empty;
                                if (isImageSequence)
                                {
                                    if (newEntry.renderingVideo) imageOrTemp = false; else strImageOrTemp = " (Final Image Sequence)";
                                }
                                else
                                {
                                    if (newEntry.renderingVideo) strImageOrTemp = " (Final Video)";
                                    else
                                        strImageOrTemp = " (Temp. Frames)";
                                }
                                if (imageOrTemp)
                                    PrintToAEConsole("---------- New output: " + friendlyOutputFileName + " " + strImageOrTemp + " ---------");

                                currentJob.setCurrentOutput(rqi);
                                try
                                {
                                    if (currentJob.currentRqi.hasVideoOutputs)
                                    {
                                        // The temp frames folder is hidden. For a synced work
                                        // folder with multimachinify it is also excluded from
                                        // Dropbox and Resilio Sync, and errors in this block are
                                        // discarded so packet handling continues.
                                        DirectoryInfo tempFramesDir = currentJob.GetTempFramesDirForOutputPath(currentJob.currentRqi);
                                        if (tempFramesDir != null)
                                        {
                                            bool hidden = IO.SetDirHideState(tempFramesDir);
                                            Log("Hid temp files output dir " + tempFramesDir.FullName);
                                            if (settings.workFolderIsSyncedFolder && currentJob.bossInfoLocal.multimachinifyOnRender)
                                            {
                                                if (IO.IgnoreDropboxPath(tempFramesDir.FullName))
                                                    Log("Set temp dir to ignore in Dropbox '" + tempFramesDir.FullName + "'");
                                                if (IO.AddEntriesToResilioSyncIgnoreFile(tempFramesDir))
                                                    Log("Set temp dir to ignore in Resilio Sync '" + tempFramesDir.FullName + "'");
                                            }
                                        }
                                        else Log("WARNING: Temp Frames Dir For Output path is empty: " + currentJob.currentRqi.file);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                }
                // Marks the thread as having started AE, logging only on the first packet for that
                // thread. An unknown thread number dumps the thread table instead.
                RenderProcess thread = threadManager.GetThreadByNumber(newEntry.threadNumber);
                if (thread != null)
                {
                    if (!thread.aeExecuted)
                    {
                        Log($"Thread {newEntry.threadNumber}. AE Executed on line {newEntry.info}");
                    }
                    thread.aeExecuted = true;
                }
                else
                {
                    Log($"Thread {newEntry.threadNumber} not found . (Line: {newEntry.info})");
                    threadManager.printThreadInfo();
                }

                // The job's first packet measures AE boot time from the job start, then
                // renegotiates videos and writes machine info. The average halves toward each new
                // value: 20 then 30 gives 25, then 10 gives 17.5. A stored 0.0 is treated as
                // unset.
                if (!currentJob.aeExecuted)
                {

                    Log("AE Executed on line " + newEntry.info);
                    currentJob.aeExecuted = true;
                    threadAdvisor.aeBooted = true;
                    timeToStartAe = (DateTime.Now - currentJob.getTimeStarted()).TotalSeconds;
                    currentJob.sendActionRenegotiateVideos();
                    currentJob.writeMachinesInfo();
                    if (settings.workFolderIsSyncedFolder) currentJob.setOutputDirsToIgnoreInSyncServices();

                    if (settings.averageAeBootTime == 0.0)
                        settings.averageAeBootTime = timeToStartAe;
                    else
                        settings.averageAeBootTime = (timeToStartAe + settings.averageAeBootTime) / 2.0;
                    Log($"AE Start Time: {timeToStartAe} seconds. (average: {settings.averageAeBootTime})");
                }
                // The order matters: ETA data is updated from the packet first, so the snapshot
                // used for the UI reflects this packet.
                FrameTelemetrySnapshot snap = updateEtaDataFromAEPacket(newEntry);

                executeAELogAction(newEntry);
                updateUIFromSnapshot(snap);

                processAeInfoLine(newEntry.info, newEntry.threadNumber);
            }
            manageThreadCount_BossAI();
            updateRenderInfo();
        }

        /// <summary>
        /// The log is split on ';', and the first field must start with "=&gt;". It must then match
        /// a case exactly, spacing included; "=&gt;hide" has no space while the others do.
        /// Unmatched commands are only logged.
        /// </summary>
        internal void executeAELogAction(AECommPacket entry)
        {
            if (entry?.log == null) return;
            string[] logParts = entry.log.Split(';');
            if (!logParts[0].StartsWith("=>")) return;
            Log("Script-Demanded Action Received: " + entry.log);
            switch (logParts[0])
            {
                case "=> checkForMissingFrames()":
                    analyzeFramesAndRenderMissingFramesIfNecessary();
                    break;
                case "=> installRenderBossScriptOnAEStartup":
                    AdobeTools.InstallBossScriptToAEStartup(true);
                    break;
                case "=> sentToAme":
                    if (currentJob != null) currentJob.sentToAme = true;
                    break;
                case "=>hide":
                    aeCommand_hideDir(logParts);
                    break;
                case "=> stuckDetectionOff":
                    Log("Turning Off Stuck Thread Detection");
                    currentJob.canDetectStuckThread = false;
                    break;
                case "=> stuckDetectionOn":
                    Log("Turning On Stuck Thread Detection");
                    currentJob.canDetectStuckThread = true;
                    break;
                case "=> recountFrames":
                    updateThreadManagerFromFilesWithFramesToRender(false);
                    break;
                // Skipped for a stopped job. Otherwise other machines are told to yield this
                // render, and the thread manager is rebuilt from the frame files with its flag set
                // to true.
                case "=> killFrameThreads":
                    if (!currentJob.stopped)
                    {
                        sendActionToAllMachines("yield render:" + currentJob?.getName(), true, false, true);
                        updateThreadManagerFromFilesWithFramesToRender(true);
                    }
                    break;
                case "=> launchVideoThread":
                    threadManager.launchVideoThread(MAX_TCP_FAILS, false, false);
                    break;
                case "=> stopRender":
                    stopRender(false, false, false, false);
                    break;
                // Fields are label;millis;keepInSysTray. A negative millis becomes 20, while
                // unparsable millis become 0 and an unparsable flag becomes false. For example "=>
                // setStatusLabel;Done;5000;false" shows "Done" with 5000 and false.
                case "=> setStatusLabel":
                    try
                    {
                        string label = logParts[1];
                        int millisToStay = 20;
                        bool keepInSysTray = true;
                        if (logParts.Length > 2)
                        {
                            int.TryParse(logParts[2], out millisToStay);
                            if (millisToStay < 0) millisToStay = 20;
                        }
                        if (logParts.Length > 3) bool.TryParse(logParts[3].ToLower(), out keepInSysTray);
                        setUIStatusLabel(label, millisToStay, keepInSysTray);
                    }
                    catch (Exception e) { SelfLogging.LogError(e, "Trying to set Status Label from AE command"); }
                    break;
                case "=> missingFX":
                    try
                    {
                        // Field 1 holds comma-separated ID:NAME pairs, such as "a:A,b:B", with
                        // empty entries dropped. A pair without a colon throws, and the catch
                        // rethrows, so the error leaves this method.
                        string[] xFestThoseDamnMissingFXes = logParts[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                        List<AEEffect> newMissingEffects = new List<AEEffect>();

                        foreach (string strXFest in xFestThoseDamnMissingFXes)
                        {
                            string[] info = strXFest.Split(':'); // ID : NAME
                            AEEffect e = new AEEffect(info[0], info[1]);
                            newMissingEffects.Add(e);
                            currentJob.linesWithWarnings.Add("Missing Effect: " + e.name);
                        }

                        // The job's list is replaced, not merged, and the effects precheck runs
                        // again. Warning lines were already added for each effect above.
                        currentJob.missingEffects.Clear();
                        currentJob.missingEffects.AddRange(newMissingEffects);
                        currentJob.checkedMissingEffects = false;
                        precheck_EffectsOk(false);
                    }
                    catch (Exception) { throw; }
                    break;
                case "=> finishNow":
                    Log("Finishing Render due to request from AE Render Script");
                    threadManager.killRenderThreads(true);
                    finishRender(true);
                    break;
                case "=> notifyAeInstalledIsOlderVersion":
                    if (currentJob.aeInstallationIsTooOld) break;
                    currentJob.aeInstallationIsTooOld = true;
                    break;
                // The maximum becomes one less than the running count, never below 1. Four running
                // gives 3, and one running stays at 1.
                case "=> limitThreads":
                    {
                        int running = threadManager.getRunningThreadCount();
                        int restMax = running - 1;
                        if (restMax < 1) restMax = 1;
                        Log($"Limiting Max threads to {restMax}");
                        currentJob.bossAI.maxSafeThreads = restMax;
                        threadManager.requestNewThreadTarget(restMax);
                        UI.showThreadNotice($"Reducing threads to {restMax} because of GPU overload");
                        UI.showThreadCrashNotice("GPU Overload");
                        currentJob?.linesWithWarnings.Add($"GPU Overload warning at {running} threads. Will reduce threads to minimize crashes.");
                    }
                    break;
            }
        }

        /// <summary>
        /// parts[1] is the folder to hide, and sync-service exclusion follows the same rule as temp
        /// frame folders. On error, all parts are joined into the log text.
        /// </summary>
        internal void aeCommand_hideDir(string[] parts)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(parts[1]);
                bool hidden = IO.SetDirHideState(di);
                if (settings.workFolderIsSyncedFolder && currentJob.bossInfoLocal.multimachinifyOnRender)
                {
                    IO.IgnoreDropboxPath(parts[1]);
                    IO.AddEntriesToResilioSyncIgnoreFile(parts[1]);
                }
            }
            catch (Exception e)
            {
                string partsInfo = "-no info-";
                try
                {
                    partsInfo = string.Join(";", parts);
                }
                catch (Exception) { }
                LogError(e, "AE Requested to hide dir " + partsInfo);
            }
        }

        /// <summary>
        /// AE reads MissingFramesFile for the count. "0" is written when the check is off or a fix
        /// was already tried, the count on the first report, and 0 when nothing is wrong. In swap
        /// mode nothing is written here, and the main thread is swapped at most once per job.
        /// </summary>
        internal void analyzeFramesAndRenderMissingFramesIfNecessary()
        {
            if (!settings.checkForMissingFrames)
            {
                Log("Didn't check for Missing frames because of settings.");
                System.IO.File.WriteAllText(MissingFramesFile, "0");
                return;
            }
            Log("Starting Rendered Output File Checkup... (requested by AE)");
            RenderOutputAnalyzer roa = new RenderOutputAnalyzer(currentJob, false);
            OutputFileCountResult result = roa.analyze();
            List<AEFrame> framesWithErrors = result.framesWithErrors;
            if (framesWithErrors.Count > 0)
            {
                if (settings.swapThreadOnMissingFrames)
                {
                    if (currentJob.restartedForMissingFrames) return;
                    currentJob.restartedForMissingFrames = true;
                    Log($"Swapping Main Thread because of {framesWithErrors.Count} frames detected missing.");
                    threadManager.swapMainThread(MAX_TCP_FAILS);
                }
                else
                {
                    if (currentJob.restartedForMissingFrames)
                    {
                        Log($"Frames with errors found but not reported because it already tried to fix them once. (checked in {result._millisTakenToCalculate} millis) Missing:{string.Join("\n", result.framesMissing)}\n       Unfinished:{string.Join("\n", result.framesUnfinished)}");
                        System.IO.File.WriteAllText(MissingFramesFile, "0");
                    }
                    else
                    {
                        System.IO.File.WriteAllText(MissingFramesFile, framesWithErrors.Count.ToString());
                        Log($"Reported to AE. Frames with errors found (in {result._millisTakenToCalculate} millis) Missing:{string.Join("\n", result.framesMissing)}\n       Unfinished:{string.Join("\n", result.framesUnfinished)}");
                    }
                }
            }
            else
            {
                System.IO.File.WriteAllText(MissingFramesFile, framesWithErrors.Count.ToString());
                Log($"Reported to AE. Frames with errors NOT found (in {result._millisTakenToCalculate} millis)");
            }
        }

        /// <summary>
        /// Without "_BossTMP_" it returns the file name only. With the marker it returns "TEMP
        /// FILES - " plus the file name taken from the text before the marker, so
        /// "C:\out\shot_BossTMP_..." is named from "C:\out\shot".
        /// </summary>
        internal static string FriendlyOutputText(string file)
        {
            file = IO.UriToLocalPath(file);
            int pos = file.IndexOf("_BossTMP_");
            if (pos == -1)
                return IO.FilenameOnly(file);
            string fileSansKeyword = "TEMP FILES - " + IO.FilenameOnly(file.Substring(0, pos));
            return fileSansKeyword;
        }


        /// <summary>
        /// Only one update runs at a time, and a call during one is ignored. The timestamp is
        /// recorded before the update, so a failed update still counts as attempted. After success,
        /// each queued job rechecks its missing effects locally.
        /// </summary>
        public void updateAEEffects(bool announceResult, bool updateJobs = true)
        {
            if (updateAEEffectsTh != null) if (updateAEEffectsTh.IsAlive) return;
            updateAEEffectsTh = new Thread(() =>
            {
                try
                {
                    if (announceResult) trayMessage("Updating Effects definitions. This may take a minute or two, but feel free to keep doing what you were doing.", ToolTipIcon.Info);
                    settings.lastUpdatedAEEffects = DateTime.Now;
                    string res = AdobeTools.UpdateEffectsListAE();
                    if (announceResult) trayMessage("Definitions of Effects updated successfully (" + res + " found).", ToolTipIcon.Info);
                    if (updateJobs)
                    {
                        foreach (RenderJob rj in renderJobQueue.renderJobs)
                        {
                            rj.checkForMissingEffects(remote: false);
                        }
                    }

                }
                catch (Exception e)
                {
                    log.add(e, "Trying to update After Effects Effects List", true, true);
                    Logger.GetErrorReportThread("Trying to update After Effects Effects List", getActiveLicense(), e.StackTrace);
                    if (announceResult) trayMessage("There was an error updating Effects definitions. If the problem persists, use the 'Contact Us' button to ask for help.", ToolTipIcon.Error);
                }
                updateAEEffectsTh = null;
            });
            updateAEEffectsTh.Start();
        }

        private string workFolderJsPath()
        {
            return IO.WindowsPathToJsPath(settings.workfolder);
        }

        /// <summary>
        /// Each line is read as key;value, and the value of the first "scriptVersion" line is
        /// returned. A missing file or key gives an empty string.
        /// </summary>
        private string getAeScriptVersion()
        {
            string aeSettingsFile = getAeSettingsFile();
            if (File.Exists(aeSettingsFile))
            {
                string[] ls = File.ReadAllLines(aeSettingsFile);
                for (int i = 0; i < ls.Length; i++)
                {
                    string[] parts = ls[i].Split(';');
                    if (parts[0] == "scriptVersion" && parts.Length > 1)
                        return parts[1];
                }
            }
            return string.Empty;
        }

        public static string getAeSettingsFile()
        {
            return IO.NormalizeDir(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) + RenderBoss.Info.Name + "\\aesettings.json";
        }

        /// <summary>
        /// Installs or checks scripts in the user folder, then looks for copies under the AE
        /// program files. With admin rights it removes them directly. Otherwise, if askAdmin is
        /// set, it explains first and then launches the elevated removal; with neither, the copies
        /// stay.
        /// </summary>
        internal void CheckAeScriptInstallation(bool install = true, bool showResultMessage = true, bool askAdmin = true)
        {
            string AutoInstallAEScriptsInUserFolder_result = AdobeTools.AutoInstallAEScriptsInUserFolder(install, showResultMessage);
            if (AdobeTools.ScriptsInAEProgramFilesExist())
            {
                log.add("Detected Outdated versions of AE Extension. User Prompt: " + showResultMessage);
                if (isRunAsAdmin())
                {
                    AdobeTools.UninstallAEScriptsFromProgramFiles();
                }
                else if (askAdmin)
                {
                    RenderBossUI.MsgBox("Outdated versions of the AE Extension were found.\n\n" +
                        Info.Name + " will try to remove them now while keeping the latest version, but it needs Administrator privileges.\n\n" +
                        "Please select 'Yes' when prompted.\n\n" +
                        "Otherwise you can remove it manually by deleting the 'AE Render Boss' file from the '\\Support Files\\Scripts\\ScriptUI Panels\\' location inside the After Effects installation folder.",
                        "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    launchAdminRemoveScripts();
                }
            }
        }
    }
}
