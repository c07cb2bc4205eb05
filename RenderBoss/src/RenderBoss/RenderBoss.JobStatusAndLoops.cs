/*
 * Coordinates render job status across the farm's machines and runs the application's periodic
 * background work. A status change is applied to the local job queue, then sent as a
 * colon-separated "change render status" command to the chosen machines, usually from a background
 * thread that pauses between sends and follows each job with a "remove cleanup:" broadcast.
 * backgroundActions is the master loop: it wakes every MasterLoopPeriod, turns its cycle counter
 * into a running count of seconds, and runs each task only every N seconds. When the machine is
 * ready it starts renderLoop on its own thread, and while rendering it calls
 * loop_updateRenderInProgressInfo. Shared state such as masterLoopCycles, previousThreads,
 * renderLoopsLeft, RenderLoopThread and timestamps in settings throttles the timed work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Threading;
using System.Web.UI;
using System.Windows.Forms;
using QuaviBex;
using Logger = QuaviBex.Logger;
using Tools = QuaviBex.Tools;
using File = System.IO.File;
using System.Diagnostics;
using System.Linq;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.CSharp.RuntimeBinder;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using SystemIcons = System.Drawing.SystemIcons;
using ThreadState = System.Threading.ThreadState;
using Timer = System.Timers.Timer;
using WinForms = System.Windows.Forms;

namespace RenderBoss {
    public partial class RenderBoss : SelfLogging {

        /// <summary>
        /// Moves the frame files of the selected renders into their output folders, after checking
        /// that none of them is rendering here and after the user confirms.
        /// </summary>
        internal void exposeMMFrames(string[] selectedRenders) {
            var list = renderJobQueue.searchJobByFilepath(selectedRenders);

            // Every selected job is checked before any file is touched, so one job that is
            // rendering locally cancels the whole request and no frames are moved.
            foreach (var job in list) {
                if (job.isRendering()) {
                    RenderBossUI.MsgBox("You can't move the frames of an ongoing render.", Info.Name, MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    return;
                }
            }

            // MessageBoxDefaultButton.Button2 makes "No" the default answer, so pressing Enter
            // cancels rather than moving files another machine may still be writing.
            if (RenderBossUI.MsgBox(
                "If another machines is currently working on this render, moving the image files will cause it to produce an error and/or stop rendering.\n\nAre you sure you want to continue?",
                Info.Name,
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.No)
                return;

            bool exposedFrames = false;
            // Each filepath is looked up again one at a time; paths with no matching job are
            // skipped, and one successful job is enough for the success message.
            foreach (string filepath in selectedRenders) {
                var job = renderJobQueue.searchJobByFilepath(filepath);
                if (job != null)
                    if (job.makeFramesVisible()) {
                        Log("Frame Files were successfully copied to the output folder.");
                        exposedFrames = true;
                    }
            }

            // The final message only says whether at least one job exposed frames, not how many.
            if (exposedFrames)
                RenderBossUI.MsgBox("Existing frames were moved to its output folder.", Info.Name, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            else
                RenderBossUI.MsgBox(Info.Name + " didn't find frames that could be moved.", Info.Name, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
        }

        /// <summary>
        /// Sends a status change for each selected render to a filtered set of machines, with
        /// includeLocalNetwork fixed to false. The FilterMachines arguments are passed through
        /// unchanged to the machine list.
        /// </summary>
        internal void sendRenderStatusToLocalMachines(string[] selectedRenders, string status, string reason = null,
            bool deleteTempFramesOnRestart = false) {
            List<RenderMachine> targetMachines = machineList.FilterMachines(null, false, false, false, true, false, true);
            foreach (string filepath in selectedRenders) {
                // Filepaths that are not keys in renderJobsByFilepath are skipped without a
                // message.
                if (renderJobQueue.renderJobsByFilepath.TryGetValue(filepath, out RenderJob job)) {
                    changeJobStatusInMachines(job, targetMachines, false, status, reason, deleteTempFramesOnRestart);
                }
            }
        }

        /// <summary>
        /// Resolves jobs from strings that may be filepaths or job names, then hands them to the
        /// RenderJob[] overload, which does the sending on a background thread.
        /// </summary>
        internal void changeMultipleJobsStatusInMachine(string[] jobNamesOrFilepaths, string machine, bool includeLocalNetwork,
            string status, string reason = null, bool deleteTempFramesOnRestart = false) {
            try {
                // The name search runs only when no filepath matched at all; if even one string
                // matches a filepath, the strings that are really job names are not resolved.
                RenderJob[] list = renderJobQueue.searchJobByFilepath(jobNamesOrFilepaths);
                if (list == null || list.Length == 0)
                    list = renderJobQueue.searchJobsByName(jobNamesOrFilepaths);

                changeMultipleJobsStatusInMachine(list, machine, includeLocalNetwork, status, reason,
                    deleteTempFramesOnRestart);
            } catch (Exception ex) {
            }
        }

        /// <summary>
        /// Sends the status change for each job to a single named machine from a background thread,
        /// so the caller returns at once.
        /// </summary>
        internal void changeMultipleJobsStatusInMachine(RenderJob[] jobList, string machine, bool includeLocalNetwork,
            string status, string reason = null, bool deleteTempFramesOnRestart = false, int delay = SECS_BEFORE_DELETING) {
            // A null reason is replaced with a "Set by <this machine>" note, so receivers can see
            // where the change came from.
            if (reason == null)
                reason = "Set by " + QuaviBex.Tools.ThisMachineName(false);

            // Thread.Sleep reads delay as milliseconds. The first wait happens before any job is
            // sent; each job then takes another full delay, split around the cleanup broadcast.
            // Example: delay 2000 with three jobs gives 2000 ms up front plus 1000 + 1000 ms per
            // job, about 8 seconds in all.
            new Thread(() => {
                Thread.Sleep(delay);
                foreach (var job in jobList) {
                    changeJobStatusInMachines(job, new[] {machine}, includeLocalNetwork, status, reason,
                        deleteTempFramesOnRestart);
                    // The half delay separates the status command from the "remove cleanup:"
                    // broadcast that all machines receive for the same job.
                    Thread.Sleep(delay / 2);
                    sendActionToAllMachines("remove cleanup:" + job.getName());
                    Thread.Sleep(delay / 2);
                }
            }).Start();
        }

        /// <summary>
        /// Same as the RenderJob[] overload but for one job and several machines: after a single
        /// delay the status is sent, then "remove cleanup:" is broadcast at once with no second
        /// pause.
        /// </summary>
        internal void changeJobsStatusInMultipleMachines(RenderJob job, string[] machineNames, bool includeLocalNetwork,
            string status, string reason = null, bool deleteTempFramesOnRestart = false, int delay = SECS_BEFORE_DELETING) {
            if (reason == null)
                reason = "Set by " + QuaviBex.Tools.ThisMachineName(false);

            new Thread(() => {
                Thread.Sleep(delay);
                changeJobStatusInMachines(job, machineNames, includeLocalNetwork, status, reason,
                    deleteTempFramesOnRestart);
                sendActionToAllMachines("remove cleanup:" + job.getName());
            }).Start();
        }

        /// <summary>
        /// Turns machine names into RenderMachine objects and forwards to the list overload, where
        /// the command is built and sent.
        /// </summary>
        internal void changeJobStatusInMachines(RenderJob job, string[] machineNames, bool includeLocalNetwork,
            string status, string reason = null, bool deleteTempFramesOnRestart = false) {
            List<RenderMachine> targetMachines;
            // A null name array means "the default filtered set" rather than no machines.
            if (machineNames == null)
                targetMachines = machineList.FilterMachines(null, false, false, false, true);
            else
                targetMachines = GetMachines(machineNames);

            changeJobStatusInMachines(job, targetMachines, includeLocalNetwork, status, reason,
                deleteTempFramesOnRestart);
        }

        /// <summary>
        /// Builds the status command for one job and sends it to the target machines; a null target
        /// list falls back to the same filtered set used by the string[] overload.
        /// </summary>
        internal void changeJobStatusInMachines(RenderJob job, List<RenderMachine> targets, bool includeLocalNetwork,
            string status, string reason = null, bool deleteTempFramesOnRestart = false) {
            if (targets == null)
                targets = machineList.FilterMachines(null, false, false, false, true);

            // The fields are joined with colons in a fixed order: action, job name, status,
            // reason, includeLocalNetwork, deleteTempFramesOnRestart. A null reason formats as
            // empty and bools as True/False. Example: job "Shot1", status "Pending", reason null,
            // both flags false gives "change render status:Shot1:Pending::False:False".
            string command = string.Format("{0}:{1}:{2}:{3}:{4}:{5}", "change render status", job.getName(), status,
                reason, includeLocalNetwork, deleteTempFramesOnRestart);

            sendActionToMachines(command, targets);
        }

        /// <summary>
        /// Thin wrapper that applies the "Pending" status, optionally asking machines to delete
        /// temporary frames on restart.
        /// </summary>
        internal void setRendersAsPending(string[] selectedRenders, bool allMachines,
            bool deleteTempFramesOnRestart = false) {
            setStatusForSelectedJobs(selectedRenders, "Pending", allMachines, deleteTempFramesOnRestart);
        }

        /// <summary>
        /// Thin wrapper that applies the "Skipped" status; temp frames are always kept.
        /// </summary>
        internal void setSkipRenders(string[] selectedRenders, bool allMachines) {
            setStatusForSelectedJobs(selectedRenders, "Skipped", allMachines);
        }

        /// <summary>
        /// Applies a status to the selected jobs in the local queue first, then sends it to other
        /// machines on a background thread so the caller is not blocked by the pauses.
        /// </summary>
        internal void setStatusForSelectedJobs(string[] selectedRenders, string status, bool allMachines,
            bool deleteTempFramesOnRestart = false) {
            var renderList = renderJobQueue.searchJobByFilepath(selectedRenders);
            // allMachines is passed for two separate parameters of setRenderStatus, so both of
            // those options follow the same flag.
            renderJobQueue.setRenderStatus(renderList, status, allMachines, allMachines,
                deleteTempFramesOnRestart);

            var sendStatusToOtherMachines = new Thread(() => {
                List<RenderMachine> targets;
                string reason = string.Empty;
                // With allMachines the command goes to the filtered machine list and carries a
                // "Set by" reason; otherwise only this machine is targeted and the reason stays
                // empty.
                if (allMachines) {
                    reason = "Set by " + thisMachine.Name;
                    targets = machineList.FilterMachines(null, false, false, false, true);
                } else
                    targets = new List<RenderMachine>() {thisMachine};

                foreach (RenderJob job in renderList) {
                    changeJobStatusInMachines(job, targets, false, status, reason, deleteTempFramesOnRestart);
                    // A fixed 300 ms pause sits between each job's status command and its "remove
                    // cleanup:" broadcast, and no extra pause follows the broadcast.
                    Thread.Sleep(300);
                    sendActionToAllMachines("remove cleanup:" + job.getName());
                }
            });
            sendStatusToOtherMachines.Start();
        }

        /// <summary>
        /// Removes the selected renders from this machine's queue and, unless disabled, asks all
        /// machines to remove them as well.
        /// </summary>
        internal void removeRenders(string[] selectedRenders, bool sendCommandsToOtherMachines = true) {
            foreach (string filepath in selectedRenders) {
                var job = renderJobQueue.searchJobByFilepath(filepath);
                if (job != null) {
                    // The order matters: other machines are told to clean up the job now, local
                    // files are force-cleaned, and only then is the job taken out of the queue.
                    // The job object is still held, so getName keeps working for the later
                    // broadcast.
                    sendActionToAllMachines("cleanup now:" + job.getName());
                    JobCleaner.ForceCleanup(job);
                    renderJobQueue.Remove(job);
                    // Passing false only suppresses the "remove job:" broadcast; the "cleanup
                    // now:" broadcast above is still sent.
                    if (sendCommandsToOtherMachines)
                        sendActionToAllMachines("remove job:" + job.getName());
                    else
                        Log("Not sending 'Remove Job' command to all machines");
                }
            }
        }

        /// <summary>
        /// Running thread count seen on the previous pass of loop_updateRenderInProgressInfo;
        /// comparing against it is how thread starts and deaths are detected. It begins at 0.
        /// </summary>
        int previousThreads { get; set; }

        /// <summary>
        /// Master loop that runs until Exiting is set. Each cycle sleeps MasterLoopPeriod, then
        /// runs every section in turn; each section has its own try/catch so one failure does not
        /// stop the ones after it.
        /// </summary>
        private void backgroundActions() {
            while (!Exiting) {
                Thread.Sleep(MasterLoopPeriod);
                // No cycle is counted while initializing, so the seconds count starts only once
                // initialization ends.
                if (initializing) continue; // while initializing the app, don't execute anything here

                // checkpoint rises as sections complete and is written into error logs. Traced
                // with no failures it reaches 10 at the start of the auto-update block; if the
                // support-action step throws, its 0.1 is skipped and the later values end in .9
                // (for example 9.9 instead of 10).
                float checkpoint = 0; //record checkpoints reached in order to identify what failed in the feedback log
                try {
                    masterLoopCycles++;
                    // Cycles times period in ms, divided by 1000, gives seconds since the counter
                    // started. Example: at a 250 ms period, 400 cycles gives 400 * 250 / 1000 =
                    // 100 seconds.
                    int secondsInMinuteInterval =
                        masterLoopCycles * MasterLoopPeriod / 1000; //masterLoopCycles * 250ms;
                    // After a full day of seconds the cycle counter is wrapped with a modulus, so
                    // the multiplication above stays small; the every-N-seconds checks below
                    // depend only on this derived count.
                    if (
                        secondsInMinuteInterval > 24 * 60 * 60)
                        masterLoopCycles %=
                            24 *
                            60 * 60 *
                            MasterLoopPeriod / 1000; //we don't need to count past one full day. let's reset every 24 hours

                    checkpoint++;

                    // True on one cycle per second: at a 250 ms period, 1000 / 250 = 4, so every
                    // fourth cycle. Combined with "seconds % N == 0" below, a task fires once
                    // every N seconds; for example % 5 fires at seconds 5, 10, 15 and so on.
                    bool minuteInterval = masterLoopCycles % (1000 / MasterLoopPeriod) == 0; // once per second


                    if (minuteInterval) {
                        // Once a second the stored machine status is brought back in line with
                        // reality: it becomes rendering when a render is running, and a Paused
                        // status with folder watching on is recomputed by autoSetMachineStatus.
                        if (thisMachineIsRendering() && thisMachine.Status != RenderMachine.STATUS_RENDERING) {
                            log.add("Status Mismatch fixed. Rendering, but status was " + thisMachine.Status,
                                Logger.print_debug_masterLoop);
                            thisMachine.setStatus(RenderMachine.STATUS_RENDERING);
                        } else if (settings.watchWorkFolder && thisMachine.Status == RenderMachine.STATUS_PAUSED) {
                            Log("Status Mismatch fixed. Watch Work Folder was On, but status was Paused");
                            autoSetMachineStatus();
                        }
                    }

                    // !! A lot of the stuff that executes is based on the status of the current machine !!
                    //  ex. something will only execute if the current machine is rendering

                    if (machineList.refreshMachineFiles) {
                        // The flag is cleared only after the update returns; if
                        // updateMachineListFromFiles throws, the outer catch skips the reset and
                        // the refresh is tried again next cycle.
                        log.add("Refreshing MachineList from files", Logger.print_debug_masterLoop);
                        updateMachineListFromFiles(true);

                        machineList.refreshMachineFiles = false;
                    }


                    if (updateBossLogInUI) //logViewer Tick
                        if (Logger.CurrentLen > Logger.PreviousLen) {
                            log.add(string.Format("Updating Log (Len: {0} > {1})", Logger.CurrentLen, Logger.PreviousLen),
                                Logger.print_debug_masterLoop);
                            try {
                                string newTextAdded = Logger.ReadFromFile(false);
                                UI.addToRbLog(newTextAdded);
                                Logger.PreviousLen = Logger.CurrentLen;
                            } catch (Exception ex2) {
                                Console.WriteLine("Couldn't read from Log File: " + ex2.Message);
                            }
                        }

                    //check for custom actions (for support purposes)
                    try {
                        // Support actions are checked every 2 seconds, and only when fbErrorLog
                        // exists.
                        if (fbErrorLog != null)
                            if (minuteInterval && secondsInMinuteInterval % 2 == 0) {
                                log.add("Checking Support Actions", Logger.print_debug_masterLoop);
                                checkSupportActions();
                            }

                        checkpoint += 0.1f;
                    } catch (Exception ex) {
                        Logger.Add(ex, "Master Loop Part 1", true);
                    }

                    checkpoint += .1f;

                    // Rechecked every 5 seconds.
                    if (minuteInterval && secondsInMinuteInterval % 5 == 0) BGFileChecker.Recheck(Log); // background .bgboss files (AE extension) become jobs

                    if (pendingDictionarySave) {
                        try {
                            log.add("Saving Dictionary", Logger.print_debug_masterLoop);
                            // The flag is cleared before the save thread starts, so a save
                            // requested while this one runs sets it again and causes another save
                            // on a later cycle.
                            pendingDictionarySave = false;
                            new Thread(() => { FolderDictionary.save(); }).Start();
                        } catch (Exception ex) {
                            Logger.Add(ex, "Master Loop Part 1.2", true);
                        }
                    }
                    
                    checkpoint += .8f;

                    //if stuff requires reactivating online because of authentication, this is the flag that goes off with 30 minutes
                    if (minuteInterval && secondsInMinuteInterval % 1800 == 0) {
                        // Runs every 1800 seconds, that is every 30 minutes of loop time.
                        revalidateLicenseOnlineAndTakeAction();
                    }

                    // While rendering, only the status is corrected; the idle-time work below runs
                    // only when this machine is not rendering.
                    if (thisMachineIsRendering()) {
                        if (thisMachine.Status != RenderMachine.STATUS_RENDERING) {
                            autoSetMachineStatus();
                        }
                    } else {
                        try { //this doesn't need to run while it is rendering, since it'll be updated as it writes render files
                            bool renderedFramesAvailable, frameIsMissing;
                            // Only frameIsMissing is used from this call; it blocks the automatic
                            // cleanup below so files tied to a missing frame are not removed.
                            isRendering(out renderedFramesAvailable, out frameIsMissing);

                            //update UI in master loop when current job is not being rendered locally anymore

                            if (UI.getStatusLabelText().ToLower().Contains("rendering")) { // was rendering before, now it's not
                                // If the status label still mentions rendering after the render
                                // stopped, it is replaced with the machine's current UI status.
                                var newStatus = thisMachine.getStatusForUI();
                                setUIStatusLabel(newStatus);
                            }

                            //clean up tasks (this don't need to run while it is rendering)
                            if (minuteInterval && secondsInMinuteInterval % settings.secsBetweenAutoCleanups == 0 &&
                                !frameIsMissing) {
                                // Runs every secsBetweenAutoCleanups seconds: old action files,
                                // render files, files that failed to delete before, and old status
                                // files, in that order.
                                Log("Automatic Cleanup (master loop):");
                                Log("   Cleaning old action files");
                                cleanupOldActionFiles();
                                Log("   Cleaning render files");
                                JobCleaner.clean();
                                Log("   Cleaning previously undeletables");
                                JobCleaner.tryDeleteUndeletables();
                                Log("   Cleaning old status files");
                                cleanupOldStatusFiles();
                            }

                            // Hourly-style checks run every 60 seconds and use user idle time so
                            // heavier work waits until nobody is using the machine.
                            if (minuteInterval && secondsInMinuteInterval % 60 == 0) {
                                var idleMinutes = getIdleMinutes();

                                //check for update of aepanels and plugins. Only when idle 
                                if (idleMinutes > 10 && (DateTime.Now - settings.lastUpdatedAEEffects).TotalDays > 1) {
                                    // The AE effects list is refreshed only after more than 10
                                    // idle minutes and when the last refresh is more than one day
                                    // old.
                                    log.add($"Updating AE Effects List (idle time: {idleMinutes})");
                                    updateAEEffects(false, true);
                                }

                                // notify frame telemetry
                                if (settings.shareTelemetry && idleMinutes > 5) {
                                    // Telemetry is sent only when sharing is enabled, after more
                                    // than 5 idle minutes, and when the last report is more than 2
                                    // days old.
                                    var timeSinceLastReport =
                                        DateTime.Now - settings.lastUpdatedTelemetry;
                                    try {
                                        if (timeSinceLastReport.TotalDays > 2) //don't ping our server too many times
                                        {
                                            reportTelemetryData();
                                        }
                                    } catch (Exception ex) {
                                        SelfLogging.LogError(ex, "Reporting Telemetry Data");
                                    }
                                }
                            }
                        } catch (Exception ex) {
                            Logger.Add(ex, "Master Loop Part 2", true);
                        }
                    }

                    checkpoint++;


                    // A new render loop is started only when this machine is Ready and not
                    // rendering, and only if the previous render loop thread is gone, so at most
                    // one runs at a time.
                    if (thisMachine.getMachineStatus() == RenderMachine.STATUS_READY && !thisMachineIsRendering()) //we can't check files while we are rendering to files
                        try {
                            if (RenderLoopThread == null || RenderLoopThread.IsAlive == false) {
                                RenderLoopThread = new Thread(() => {
                                    try {
                                        if (Exiting) return;
                                        renderLoop();
                                        // The thread clears its own reference after a normal
                                        // return; if renderLoop throws, the reference stays but
                                        // IsAlive turns false, so the check above still allows a
                                        // restart.
                                        RenderLoopThread = null;
                                    } catch (Exception ex) {
                                        log.add(ex, "CheckNewRenders Tick ");
                                    }
                                });
                                RenderLoopThread.Start();
                            }
                        } catch (Exception ex) {
                            Logger.Add(ex, "Master Loop Part 3", true);
                        }

                    checkpoint++;

                    // Performance data is refreshed on every cycle unless the app is exiting.
                    try { if (!Exiting) UI.updatePerformanceData(); } catch (Exception ex) { Logger.Add(ex, "Master Loop Part 4 - Updating Performance Data", true); }



                    checkpoint++;

                    // 6
                    checkpoint++;
                    if (minuteInterval && secondsInMinuteInterval % 30 == 0) {
                        //update own machine info every 5 minutes
                        try {
                            // Checked every 30 seconds but broadcast only when the last update is
                            // at least 300 seconds old, so a broadcast can come up to 30 seconds
                            // after the five minutes have passed.
                            var timeSinceLastUpdate =
                                (DateTime.Now - thisMachine.LastUpdated).TotalSeconds;
                            if (timeSinceLastUpdate >= 300) { //60 * 5
                                Log("Broadcasting Machine Status (bg master loop)");
                                thisMachine.broadcastInfo();
                                if (settings.generateReports) updateReports();
                            }
                        } catch (Exception ex) {
                            Logger.Add(ex, "Master Loop Part 6.1 Update Local Info (machine)", true);
                        }
                    }
                    //Revalidate licenses on work folders
                    if (minuteInterval && secondsInMinuteInterval % 300 == 0 && settings.watchWorkFolder) {
                        try {
                            // This block runs every 300 seconds while the work folder is watched;
                            // on every 1800-second mark, that is every sixth run, the revalidation
                            // also goes online.
                            bool validateOnline = secondsInMinuteInterval % 1800 == 0;
                            log.add("Revalidating License. ## (timed)" + (validateOnline ? " - online too" : ""), Logger.print_debug_license);
                            license.revalidateAll(null,null, validateOnline);
                        } catch (Exception ex) {
                            Logger.Add(ex, "Master Loop Part 6.2", true);
                        }
                    }


                    checkpoint++;
                    //7
                    if (minuteInterval && secondsInMinuteInterval % 5 == 0 &&
                        thisMachine.getMachineStatus() ==
                        RenderMachine.STATUS_RENDERING) { // only if rendering
                        // Every 5 seconds while the machine status is Rendering: thread count
                        // management, the in-progress update, and report generation when the work
                        // folder is not a synced folder.
                        try {
                            manageThreadCount_old();
                        } catch (Exception ex) {
                            Logger.Add(ex, "Master Loop Part 7.1 - Manage Thread Count", true);
                        }

                        try {
                            loop_updateRenderInProgressInfo();
                        } catch (Exception ex) {
                            Logger.Add(ex, "Master Loop Part 7.2 - loop_updateRenderInProgressInfo", true);
                        }

                        if (settings.generateReports && !settings.workFolderIsSyncedFolder) {
                            try {
                                updateReports();
                            } catch (Exception ex) {
                                Logger.Add(ex, "Master Loop Part 7.2 - loop_updateRenderInProgressInfo", true);
                            }
                        }
                    }

                    checkpoint++;
                    //8
                    if (minuteInterval && secondsInMinuteInterval % 2 == 0) {
                        //Update Local Render list xml view and colors only every 2 secs
                        try {
                            // The job table is redrawn every 2 seconds, but only after all jobs
                            // have been initialized.
                            if (renderJobQueue.allJobsWereInitialized)
                                updateRenderJobTableWhenPossible();
                        } catch (Exception ex) {
                            Logger.Add(ex, "Master Loop Part 8 - updateJobQueueListView", true);
                        }
                    }


                    checkpoint += 0.5f;

                    checkpoint += 0.5f;
                    //10) AUTO-UPDATES
                    try {
                        // This block has no seconds gate and is evaluated on every cycle; whether
                        // a check may actually run is decided by CantCheckUpdatesBecause.
                        checkpoint++;
                        bool forceUpdate = false;
                        // A pending forced check or the autoUpdate setting asks for a check, but
                        // an active render always cancels it for this cycle.
                        if (forceCheckUpdate) forceUpdate = true;
                        if (settings.autoUpdate) forceUpdate = true;
                        if (thisMachineIsRendering()) forceUpdate = false;

                        checkpoint++;
                        if (forceUpdate) {
                            try {
                                checkpoint++;
                                var cantCheckBecause = CantCheckUpdatesBecause();
                                // A null reason means a check is allowed. forceCheckUpdate is
                                // cleared only after the check runs, so a blocked forced check is
                                // tried again on a later cycle.
                                if (cantCheckBecause == null) {
                                    Log("Checking for updates...");
                                    checkUpdates(false, true, false);
                                    forceCheckUpdate = false;
                                    lastCheckedForUpdate = DateTime.Now;
                                }
                            } catch (Exception ex) {
                                log.add(ex, "Timed update", true, false);
                            }
                        }

                        checkpoint++;
                    } catch (Exception ex) {
                        Logger.Add(ex, $"Master Loop Part 10 ({checkpoint})- Auto-Updates", true);
                    }
                } catch (InvalidOperationException) {
                } catch (Exception ex) {
                    // An InvalidOperationException ends the cycle without logging; any other
                    // exception is logged with the checkpoint reached, and the loop continues with
                    // the next cycle.
                    log.add(ex, $"backgroundActions Loop - Checkpoint {checkpoint}");
                }
            }
        }

        /// <summary>
        /// Sends gathered frame and video telemetry on two background threads, provided the
        /// telemetry folder exists and contains files.
        /// </summary>
        internal void reportTelemetryData() {
            // A missing folder is created and the call returns without reporting; the next call
            // finds an empty folder and also returns.
            if (!FrameTelemetry.Folder.Exists) {
                IO.CreateAllDirs(FrameTelemetry.Folder);
                return;
            }

            if (FrameTelemetry.Folder.GetFiles("*").Length == 0)
                return;

            // The timestamp is set before the threads start, so a send that fails is not retried
            // until the 2-day interval in the master loop passes again.
            settings.lastUpdatedTelemetry = DateTime.Now;

            //send video telemetry background thread
            new Thread(() => {
                // Video telemetry is saved to video.json inside the telemetry folder before the
                // folder is shared, so the shared data includes that file. The license key may be
                // null when there is no active license.
                var videoFile = IO.GetFileInDir(FrameTelemetry.Folder, "video.json");
                VideoTelemetry.save(videoFile.FullName);
                FrameTelemetry.Share(license?.getActiveLicense()?.key, true);
            }).Start();

            //send video telemetry to the web log
            new Thread(() => {
                try {
                    // The same VideoTelemetry object is sent as the content and as the value keyed
                    // by the machine name. A FileNotFoundException is ignored; other errors are
                    // logged.
                    var api=new WebLogSender() {
                        category = "Telemetry",
                        type = getActiveLicense()?.key,
                        notifyAdmin = 0,
                        LatestData = new Dictionary<string, object>() {{Environment.MachineName, VideoTelemetry}},
                        id = Environment.MachineName,
                        content = VideoTelemetry
                    };
                    var r = api.Send();
                    Log($"Video Telemetry: {r}");
                } catch (FileNotFoundException ex) {
                } catch (Exception ex) {
                    Logger.LogError(ex,  "Telemetry Report");
                }
            }).Start();
        }

        /// <summary>
        /// Looks for the next render in the work folder, but only on every sixth call. The skipped
        /// calls just count down renderLoopsLeft.
        /// </summary>
        private void renderLoop() {
            if (thisMachineIsRendering()) return;

            // Example: from 5, calls bring the counter to 4, 3, 2, 1 and 0 and return; the sixth
            // call reaches -1 and goes on to check the folder.
            renderLoopsLeft--;
            if (renderLoopsLeft >= 0)
                return;

            log.add($"Watch Folder Active: {settings.watchWorkFolder}", "Off");
            // On an invalid work folder the counter is not reset, so it stays negative and the
            // next call checks the folder again straight away.
            if (!ValidateWorkFolder().result) {
                StopBecauseInvalidWorkFolderLocation();
                return;
            }

            // Reset only after the folder is valid, so the next five calls are skipped again.
            renderLoopsLeft = 5;

            checkWorkFolderForNextRender(true);
        }

        /// <summary>
        /// Shorthand that passes 15 to the full CantCheckUpdatesBecause overload.
        /// </summary>
        private string CantCheckUpdatesBecause() {
            return CantCheckUpdatesBecause(15);
        }

        //render loop
        private void loop_updateRenderInProgressInfo() {
            // The whole update, including the next-render check below, is skipped while reports
            // are being generated.
            if (reports != null)
                if (reports.isBusy())
                    return;

            try {
                // refresh the render info on actual render thread count change
                int currentThreadCount = threadManager.getRunningThreadCount();

                // check render thread count from previous test
                int threadCountChange = 0; // will be positive if more threads are spawned, negative if threads died
                // Only the direction of a change is kept (+1 or -1), not its size. Any change is
                // logged, remembered in previousThreads, and the job's status is sent to the
                // machines.
                if (currentThreadCount != previousThreads) {
                    if (currentThreadCount < previousThreads)
                        threadCountChange = -1;
                    else
                        threadCountChange = 1;

                    Logger.Add(string.Format("Threads changed from {0} to {1}", previousThreads, currentThreadCount),
                        Logger.print_threadInfo);
                    previousThreads = currentThreadCount;

                    sendRenderJobStatusToMachines(currentJob);
                }

                // With zero threads running, the code decides whether the render has really
                // started and finished, or simply has not launched its first thread yet.
                if (currentThreadCount == 0) {
                    bool startedRender = currentJob == null;
                    if (currentJob.forcedToSkip) {
                        startedRender = true;
                    } else {
                        if (currentJob != null) {
                            // mainThreadLaunched separates "not started yet" from "all threads
                            // finished"; without it a render that is still initializing would be
                            // finished right away.
                            startedRender =
                                currentJob.mainThreadLaunched; //this value should be set to true as soon as it starts the first thread and after initializing the render
                            if (!startedRender)
                                Logger.Add("No threads yet. (main thread in render not launched)",
                                    Logger.print_threadInfo);
                        } else
                            Logger.Add("renderUpdateTimer_Tick() but currentRender is null", Logger.print_threadInfo);
                    }

                    try {
                        // A finished render clears the thread UI and progress bar; finishRender
                        // runs only when the job was not forced to skip.
                        if (startedRender) {
                            UI.setCurrentThreadsText("");
                            UI.setThreadButtonsEnabled(false);
                            UI.showCurrentOrInitialThreadButtonPanel(false);

                            UI.ProgressBarValue = 0;

                            if (!currentJob.forcedToSkip)
                                finishRender(false);
                        }

                        UI.setCurrentRenderTargetText("");
                    } catch (Exception ex) {
                        Logger.LogError(ex, "Updating UI in background loop (no threads rendering)");
                    }
                } else {
                    try {
                        UI.setCurrentThreadsText(currentThreadCount + "");

                        // The thread count flashes green when threads were added and salmon when
                        // threads died.
                        if (threadCountChange > 0) {
                            UI.flashThreadCountText(Color.YellowGreen);
                        } else if (threadCountChange < 0) {
                            UI.flashThreadCountText(Color.Salmon);
                            // When threads died and fewer are running than the UI target, the
                            // target is lowered to the running count, and the new target is
                            // applied on a separate thread.
                            if (currentThreadCount < UI.getCurrentTargetThreadsVal()) {
                                UI.setCurrentRenderTargetText(currentThreadCount + "");

                                new Thread(() => { setNewCurrentTargetThreads(currentThreadCount); }).Start();
                            }
                        }

                        if (currentJob != null)
                            if (currentJob.RenderedFrames >= currentJob.bossInfoLocal.totalFrames) {
                                UI.setThreadButtonsEnabled(false);
                                UI.setCurrentRenderTargetText("");
                            } else {
                                int targetThreads = threadManager.targetThreads;
                                UI.setCurrentRenderTargetText(targetThreads > 0 ? "" + targetThreads : "");
                            }
                    } catch (Exception ex) {
                        Logger.LogError(ex,
                            string.Format("Updating UI in background loop ({0} threads rendering)", currentThreadCount));
                    }
                }
            } catch (Exception ex) {
                log.add(ex, "loop_updateRenderInProgressInfo()");
            }

            // Runs even when the block above failed, so a new render can still be found and the
            // render info stays current.
            checkWorkFolderForNextRender(false);

            try {
                updateRenderInfo();
            } catch (Exception ex) {
                log.add(ex, " UpdateRenderInfo() -- ", true, false);
            }
        }

        /// <summary>
        /// Looks up a job by name and builds the HTML for its info window.
        /// </summary>
        internal string getInfoHtml(string name) {
            var job = renderJobQueue.searchJobByName(name);
            return getInfoHtml(job);
        }

        internal string getInfoHtml(RenderJob job) {
            return new RenderHtmlInfo(job).GetHtmlForInfoWindow();
        }

        /// <summary>
        /// Trims the path, normalizes it and capitalizes it so the same folder is stored in one
        /// form, then adds it only if it is not empty and not already in the list.
        /// </summary>
        internal void addToRecentWorkFolders(string add) {
            add = TextTools.Capitalize(IO.NormalizeDir(add.Trim(), '|'),
                false); //uppercase drive letter on path on windows
            if (!settings.recentWorkFolders.Contains(add) && add.Length > 0)
                settings.recentWorkFolders.Add(add);
        }

        /// <summary>
        /// Shows a Result as a tray message: the reason is the message, the icon comes from
        /// result.other when it holds a ToolTipIcon and is Error otherwise.
        /// </summary>
        internal void showResultInTrayMessage(Result result) {
            var caption = result.reason;
            string text = null;
            var icon = ToolTipIcon.Error;
            if (result.other != null) {
                if (result.other is ToolTipIcon from)
                    icon = from;
            }

            // When data is null or has fewer than two items, the exception is caught and the
            // message is shown with the default title instead.
            try {
                text = result.data[1];
            } catch (Exception ex) {
                text = null;
            }

            // With data present, data[1] is passed as the title of the tray message.
            if (text == null)
                trayMessage(caption, icon);
            else
                trayMessage(caption, text, icon);
        }

        /// <summary>
        /// Updates the status label unless an earlier call asked for its text to stay up. The
        /// caller's member name and position are filled in automatically and passed to the UI.
        /// </summary>
        public void setUIStatusLabel(string text, int timeoutSecs = 0, bool overrideTimeout = false,
                [CallerLineNumber] int callerLine = 0, [CallerMemberName] string caller = "") {
            // Example: a call with timeoutSecs 10 keeps its text for 10 seconds; calls without
            // overrideTimeout during that time are dropped, not queued. The default 0 holds the
            // text for no time.
            if (overrideTimeout || DateTime.Now.CompareTo(nextStatusChange) >= 0) {
                nextStatusChange = DateTime.Now.AddSeconds(timeoutSecs);
                UI.setStatusLabel(text, callerLine, caller);
            }
        }

        /// <summary>
        /// Returns the first row whose text in the given column equals data, ignoring case, or null
        /// when nothing matches or the input is unusable.
        /// </summary>
        private ListViewItem getItemFromListView(string data, ListView list, int columnToSearch) {
            if (list == null)
                return null;
            if (data == null)
                return null;
            if (list.Items.Count == 0)
                return null;

            // The column index is checked against the first row only; the loop below assumes every
            // row has as many sub-items.
            if (columnToSearch >= list.Items[0].SubItems.Count)
                return null;

            for (int i = 0; i < list.Items.Count; i++)
                if (list.Items[i].SubItems[columnToSearch].Text.Equals(data, StringComparison.OrdinalIgnoreCase))
                    return list.Items[i];


            return null;
        }

        /// <summary>
        /// Uses the application name as the tray message title.
        /// </summary>
        public void trayMessage(string msg, ToolTipIcon icon) {
            trayMessage(msg, Info.Name, icon);
        }

        /// <summary>
        /// Forwards to the UI with a default timeout of 15000, passed on unchanged.
        /// </summary>
        public void trayMessage(string msg, string title, ToolTipIcon icon = ToolTipIcon.Info, int timeout = 15000) {

            UI.trayMessage(msg, title, icon, timeout);
        }

        /// <summary>
        /// Writes the machine info file for AE on the calling thread, then refreshes the machine
        /// list view on a new thread.
        /// </summary>
        internal void updateMachineListInUI() {
             machineList.updateMachinesInfoFileForAe();            
             new Thread(() => {
                UI.updateMachineListView();
            }).Start();
        }
        internal void updateUI_WorkFolder() {
        }

        #region User Activity & other User Interaction

        /// <summary>
        /// Minutes since the last recorded user interaction; the master loop uses it to hold back
        /// effects updates and telemetry while the user is active.
        /// </summary>
        private double getIdleMinutes() {
            return (DateTime.Now - lastUserInteraction).TotalMinutes;
        }

        /// <summary>
        /// Marks now as the latest user interaction, which resets the idle time used by the master
        /// loop.
        /// </summary>
        internal void resetUserInteraction() {
            lastUserInteraction = DateTime.Now;
        }

        #endregion

        /// <summary>
        /// Stores the UI choice in settings.
        /// </summary>
        internal void updateSetting_ShowBottomPanel(bool shown) {
            settings.showBottomPanel = shown;
        }

        internal void updateSetting_IncludeThisPC(bool setting) {
            settings.includeThisPc = setting;
        }

        internal void updateSetting_ScrollToBottom(bool setting) {
            settings.scrollToBottom = setting;
        }
    }
}
