/*
 * Ends a render job on this machine and chooses what runs next, and also reacts to lines that
 * After Effects writes to its console. finishRender works out whether After Effects actually ran
 * and whether this is the last machine on the job. It may then restart the job to recover missing
 * videos, or it records telemetry, computes the final status, notifies users and hands cleanup to
 * background threads. processAeInfoLine watches console lines for markers that trigger a skip, a
 * frame rerender, a thread kill or a stop. The remaining methods share the currentJob field and
 * the threadManager, and they feed status checks, queue selection and per-thread frame limits.
 */
using QuaviBex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace RenderBoss {
    public partial class RenderBoss : SelfLogging {

        /// <summary>
        /// The caller name and line come from the compiler attributes, so the log records which
        /// code path ended the render. The finishing flag is set early and checked again here, so
        /// concurrent or repeated calls return at once. The only exception is the missing-video
        /// branch: it clears the flag so that a later call can finish the job for real.
        /// </summary>
        internal void finishRender(bool forcedExit, [CallerMemberName] string caller = "", [CallerLineNumber] int callerLine = 0) {
            Log($"finishRender({forcedExit}) - {caller}(...):{callerLine}");
            if (currentJob == null) {
                Log("currentRender is null at finish.");
                return;
            }

            if (currentJob.finishing || currentJob.finished) {
                log.add("Stopping finishRender(" + forcedExit + "): finishing: " + currentJob.finishing + "" +
                    "  finished:" + currentJob.finished + " ", Logger.print_renderFinish);
                return;
            }

            // Thread state is recorded before anything else changes it, while the After Effects
            // threads still reflect the render that is ending.
            threadManager.recordAllAfterFXThreads();

            log.add("Finishing Render: " + currentJob.getName(), Logger.print_renderFinish);

            currentJob.finishing = true;

            // The video distributor is released before any counting. The missing-video branch
            // below still writes new assignments through currentJob.videoDistributor.
            currentJob.releaseVideoDistributor();


            OutputFileCountResult countedFiles = null;

            // When the flag is not already set, it is inferred from the console log. Any of these
            // progress markers, or a user stop, counts as After Effects having run. A stopped job
            // is never reported as a failed launch.
            if (!currentJob.aeExecuted)
                currentJob.aeExecuted = currentJob.aeConsoleLog.Contains("Starting composition") ||
                    currentJob.aeConsoleLog.Contains("Render Settings") ||
                    currentJob.aeConsoleLog.Contains("Finished composition") ||
                    currentJob.aeConsoleLog.Contains("Opening") ||
                    currentJob.aeConsoleLog.Contains("Render Boss Finished") ||
                    currentJob.stopped;


            try {
                // The result is inverted: when no other machine is rendering the same file, this
                // machine is the last one. If the check throws, the flag keeps whatever value it
                // had before.
                currentJob.isLastMachineRendering = !isRenderingInOtherMachines(true);
                log.add($"Is last machine: {currentJob.isLastMachineRendering}", Logger.print_renderFinish);
            } catch (Exception e) {
                log.add(e, "Checking for renders on other machines");
            }


            // This branch runs only on a real launch failure, not on a stop. The job is queued for
            // the AME check, which addToAMEChecker skips when finalVideoProcessing is 0.
            if (!currentJob.aeExecuted && !currentJob.stopped) {
                Log("ERROR. After Effects didn't execute correctly. (" + currentJob.bossInfoLocal.aeExeInUse + ")");
                addToAMEChecker();
                EndOfRender_AddNotesForReport();
            }

            // Breadcrumbs for the block below. When counting or reassignment throws, these entries
            // are appended to the logged error to show how far it got.
            List<string> writtenLog = new List<string>();

            if (currentJob == null) log.add("currentRender is null before counting files", Logger.print_renderFinish);
            else {
                try {

                    log.add("Counting Missing Files", Logger.print_renderFinish);
                    // Missing files are counted only by the last machine on a job that was not
                    // stopped, so machines still rendering do not judge output that is incomplete.
                    if (!currentJob.stopped && currentJob.isLastMachineRendering) {
                        countedFiles = EndOfRender_CountMissingFiles(currentJob.restartedForMissingVideos);
                        log.add(countedFiles.ToString(), Logger.print_renderFinish);
                        if (currentJob.bossInfoLocal.finalVideoProcessing == 0) {

                            // Only one retry for missing videos per job is allowed.
                            // restartedForMissingVideos is set before the retry, so a second
                            // finish with videos still missing goes on to the normal end of the
                            // render.
                            if (!currentJob.restartedForMissingVideos &&
                               countedFiles.videosMissing.Count > 0) {
                                currentJob.restartedForMissingVideos = true;
                                log.add("Missing Video Files found. Attempting to rerender...");

                                writtenLog.Add("Writing Vid Results");
                                try {
                                    // Builds a comma-wrapped list of queue indexes. For missing
                                    // videos whose parents have rqIndex 3 and 7, the result is
                                    // ",3,7,". Each index is enclosed in commas, which lets
                                    // updateMaxThAndRqiInfo match ",7," exactly. A null parent
                                    // contributes an empty slot.
                                    string videoIds = ",";
                                    foreach (var m in countedFiles.videosMissing) {
                                        videoIds += (m?.parent?.rqIndex) + ",";
                                    }
                                    log.add("Assigning new Video Results: " + videoIds);
                                    currentJob.videoDistributor.resultThisMachine = videoIds;
                                    currentJob.videoDistributor.writeResultsForThisMachine();
                                    writtenLog.Add("Write Vid Results Correctly");
                                } catch (Exception e) {
                                    Logger.LogError(e, "Attempting to write new video assignments (assigned to missing videos)");
                                }


                                writtenLog.Add("Swapping Main Thread");
                                // Swapping the main thread starts rendering again with the new
                                // assignments. Clearing finishing and returning leaves the job
                                // unfinished, so none of the end-of-render steps below run on this
                                // pass.
                                threadManager.swapMainThread(MAX_TCP_FAILS);
                                writtenLog.Add("Swapped Main Thread");
                                currentJob.finishing = false;
                                return;
                            }
                        } else {
                            Log($"Sent to AME: {currentJob?.sentToAme} Frames Missing: {countedFiles.framesMissing.Count}");
                        }
                    }

                } catch (Exception e) {
                    string writtenLogString = "";
                    try { writtenLogString = "\n\n" + string.Join("\n", writtenLog.ToArray()); } catch { }
                    log.add(e, "Counting Missing Files at end of render. Local Log:" + writtenLogString);
                }
            }


            // Telemetry is exported on its own thread so that finishing is not held up. The
            // setting decides whether it is shared or kept private.
            if (settings.shareTelemetry)
                new Thread(new ThreadStart(currentJob.telemetry.exportAndShare)).Start();
            else
                new Thread(new ThreadStart(currentJob.telemetry.exportPrivately)).Start();



            log.add("Updating Folder Cache", Logger.print_renderFinish);
            if (currentJob.aepFileExists) folderCache.addFromFile(currentJob.bossInfoLocal.aepFilepath);

            log.add("Marking as finished", Logger.print_renderFinish);
            // The job is marked finished before the status calculation and the UI updates.
            // updateRenderInfo reads isFinished to hand the job to the AME check.
            currentJob.setFinished(true);

            log.add("Writing TH NUM and Telemetry", Logger.print_renderFinish);
            threadManager.writeThreadNum(0);


            new Thread(new ThreadStart(VideoTelemetry.processRecentVideoTimeSamples)).Start();

            EndOfRender_Log(forcedExit);

            Log("Render Finished " + currentJob.getName());
            log.add("Updating UI", Logger.print_renderFinish);
            thisMachine.StatusUI = null;
            thisMachine.ShortStatusUI = null;
            UI.ProgressBarValue = 0;
            UI.setStopButtonsEnabled(false);
            UI.setCurrentThreadsText("");
            UI.setCurrentRenderTargetText("");
            UI.showCurrentOrInitialThreadButtonPanel(false);
            UI.setThreadButtonsEnabled(false);
            UI.setOutputLabel("");
            setUIStatusLabel(currentJob.getName() + " Finished.");

            log.add("Updating Machine Status", Logger.print_renderFinish);

            // With work-folder watching on, the machine reports ready for the next job. Otherwise
            // it reports paused.
            if (settings.watchWorkFolder)
                setMachineStatus(RenderMachine.STATUS_READY, true, true, true);
            else
                setMachineStatus(RenderMachine.STATUS_PAUSED, true, true, true);

            log.add("Marking time finished.", Logger.print_renderFinish);
            currentJob.setTimeFinished();

            // Only the last machine deletes the job's .va file from the machines subfolder,
            // because other machines may still be using it.
            if (currentJob.isLastMachineRendering)
                IO.TryDeleteFileAsync(GetMachinesSubFolder() + currentJob.getName() + ".va");

            log.add("Parsing errors.", Logger.print_renderFinish);
            EndOfRender_ParseErrors();
            log.add("Processing stats.", Logger.print_renderFinish);
            EndOfRender_ProcessStats();
            log.add("Calculating new status.", Logger.print_renderFinish);

            // A failure while building the analysis HTML is logged and does not block the status
            // calculation.
            try {
                EndOfRender_AddAnalysisDetailsHtml(currentJob);
            } catch (Exception e) {
                log.add(e, "END OF RENDER ADD ANALYSIS");
            }

            log.add("Analyzing outputs", Logger.print_debug_outputAnalysis);
            // Output analysis is skipped for stopped jobs. Its error count is still logged in the
            // final info below.
            if (!currentJob.stopped) {
                currentJob.outputAnalysis.analyze();
            }

            // The calculator returns the status, the reason, whether the status applies to all
            // machines, and an optional notification and sound action. These are applied here.
            EndOfRenderStatusCalculator calc = new EndOfRenderStatusCalculator(currentJob);
            EndOfRenderResult finalStatus = calc.calculateAll();

            currentJob.setStatus(finalStatus.status, finalStatus.reason, applyToAllMachines: finalStatus.applyToAllMachines);

            if (finalStatus?.notification != null) {

                // The Pushbullet push runs on its own thread, so network delays or failures only
                // reach LogError. Any option above 0 enables this path.
                if (settings.pushbulletOption > 0) new Thread(()=> {
                    try {
                        string message = finalStatus.notification.message;

                        // The pending-job count is appended to the message as context, for example
                        // " | 2 jobs pending".
                        var pendingRenders = renderJobQueue.getAllRendersByStatus(new string[] { "Pending" });

                        if (pendingRenders.Count > 1)
                            message += $" | {pendingRenders.Count} jobs pending";
                        else if (pendingRenders.Count == 1)
                            message += $" | One job pending";
                        else
                            message += $" | No jobs pending";

                        bool renderFinishedSuccessful = finalStatus.status == "Success" || finalStatus.status == "Stopped";

                        // A push is sent if option 2 or higher is selected, or if the queue is
                        // empty, or if the job did not end as Success or Stopped. For example,
                        // option 1 with a Success result and 2 pending jobs is skipped, but the
                        // same case with an Error result is sent.
                        if ((settings.pushbulletOption > 1 || pendingRenders.Count == 0) || !renderFinishedSuccessful) {
                            Log("Sending Pushbullet Notification");
                            WebTools.SendPushbulletPush("Render Boss: " + finalStatus.notification.title, message, settings.pushbulletToken);
                        } else {
                            Log("Skipping Pushbullet Notification. Option selected:"+settings.pushbulletOption+" Pending Jobs:"+pendingRenders.Count+" Job Successful/Stopped:"+renderFinishedSuccessful);
                        }
                    } catch (Exception e) {
                        LogError(e, "Sending Pushbullet Notification");
                    }
                }).Start();

                // The in-app notification and the sound action go out even when Pushbullet is
                // disabled. The sound action goes to the notification's target machine.
                sendNotification(finalStatus.notification);
                if (!string.IsNullOrWhiteSpace(finalStatus.soundAction))
                    sendActionToMachine(finalStatus.soundAction, finalStatus.notification.target);

            } 
            
            AdobeTools.PlaceAEEnglishFile(false);

            // The render-node file is placed only when this session ran as a render-only node and
            // the flag did not exist at startup.
            if (settings.renderAsRenderOnlyNode && !settings.renderOnlyNodeFlagExistedOnStart)
                AdobeTools.PlaceAERenderNodeFile(false);

            Log("*** Render Final Info *** " + currentJob?.getName(), Logger.print_renderFinish);
            Log("   AE Executed:" + currentJob.aeExecuted, Logger.print_renderFinish);
            Log("   Notify Errors:" + currentJob.bossInfoLocal.notifyErrors);
            Log("   Notify Finished:" + currentJob.bossInfoLocal.notifyRenderDone);
            Log("   Render Result: " + finalStatus.status + " reason: " + finalStatus.reason +
                "\n    Errors:" + currentJob.outputAnalysis.errorsReportedByAe +
                "\n    Warnings:" + currentJob.linesWithWarnings.Count +
                "\n    Is Last Machine:" + currentJob.isLastMachineRendering +
                "\n    Errors are flexible:" + currentJob.softErrors, Logger.print_renderFinish);
            

            // Only the last machine hands the job to JobCleaner and marks local progress finished,
            // because cleanup would remove files that other machines still need.
            if (currentJob.isLastMachineRendering) {
                log.add(
                    $"1 - Adding {currentJob.getName()} to cleanup list -  FinishRender(forcedExit: {forcedExit})",
                    Logger.print_debug_cleanup
                );
                JobCleaner.Add(currentJob);
                if (currentJob?.localProgress != null) currentJob.localProgress.finished = true;

                // On a hard stop, leftover frames are deleted when files were not counted above. A
                // soft stop keeps its partial frames.
                if (currentJob.stopped && !currentJob.softStopped) {
                    if (countedFiles == null) {
                        log.add("Counting Final Files and deleting unfinished frames");
                        countedFiles = currentJob.deleteUnfinishedMMFrames();
                    }
                }
            }

            setFileWatcherForAEOutEnabled(false);
            currentJob.updateProgress();


            if (settings.generateReports)
                new Thread(new ThreadStart(EndOfRender_TryUpdateWebReport)).Start();

            // The machine status is recalculated after a 2-second delay on a background thread, by
            // which time the status and UI changes above have been applied.
            new Thread(() => {
                Thread.Sleep(2000);
                autoSetMachineStatus();
            }).Start();

            if (currentJob != null) {
                bool amLastMachine = currentJob.isLastMachineRendering;
                // A machine that is not last asks the others to renegotiate videos. Every machine
                // then broadcasts its info, flagged with whether it is last.
                if (!amLastMachine)
                    currentJob.sendActionRenegotiateVideos();
                currentJob.broadcastInfo(amLastMachine);

                try {
                    // The Allow Scripts preference is restored for the After Effects version the
                    // job used. A failure is logged and the remaining steps continue.
                    AEPreferencesModifiers.RestoreAllowScriptsOption(currentJob.bossInfoLocal.aeVersion);
                
                } catch(Exception e) {
                    LogError(e, "Restoring Allow Scripts to Read/Write in AE Preferences");
                }

                // Files are archived when archiving is enabled for every job, or when the final
                // status is Error or Warning.
                if (settings.archiveAllRenderInfo ||
                    currentJob.currentStatus.status == "Error" ||
                    currentJob.currentStatus.status == "Warning")
                    currentJob.archiveFiles();

                new Thread(() => RenderJob.DeleteOldArchiveFiles()).Start();
            }

            threadManager.killSavedThreads(true);
            // renderLoopsLeft is set to 1 and saved threads are killed before the delayed
            // post-render action.
            renderLoopsLeft = 1;
            // After one second, the post-render action runs. The job is then removed from the
            // queue if successful jobs are set to be removed. currentJob is read when the thread
            // runs, not when it is created.
            new Thread(() => {
                Thread.Sleep(1000);
                executePostRenderAction();
                if(settings.removeSuccessfulJobs && currentJob.currentStatus.status == "Success")
                    renderJobQueue.clearRenders(new RenderJob[] { currentJob });
            }).Start();
        }

        /// <summary>
        /// Tries updateReports up to MAX_TCP_FAILS times and returns on the first success. Each
        /// failure is logged with its attempt number and followed by a 2-second pause. The runs
        /// counter goes back to zero after each attempt, so every pass through the loop tries the
        /// update.
        /// </summary>
        private void EndOfRender_TryUpdateWebReport() {
            int runs = 0;
            for (int t = 0; t < MAX_TCP_FAILS; t++) {
                try {
                    runs++;
                    if (runs == 1) {
                        updateReports();
                        runs--;
                        return;
                    }
                } catch (Exception e) {
                    runs--;
                    log.add(e, t + ". Error updating web after finishRender() ");
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Input is trimmed, and null or blank lines are ignored, as is everything when there is no
        /// job or the app is exiting. The marker checks form one if/else chain, so only the first
        /// match acts. The skip, corrupt-frame and finished-on-this-machine branches return. Other
        /// matches fall through to warning and error parsing and then to the console.
        /// </summary>
        private void processAeInfoLine(string newLine, int threadNum)
        {
            if (currentJob == null) return;
            if (newLine == null) return;
            if (Exiting) return;
            newLine = newLine.Trim();
            if (newLine.Length == 0) return;

            if (newLine.Contains("Yielding for Video Thread"))
                currentJob.localProgress.HasYielded = true;

            if (newLine.Contains("------ Skipping Render:"))
            {
                // The reason is the text between the first and second colon. For "------ Skipping
                // Render: fonts" it is "fonts". Without a colon the reason is empty.
                var split = newLine.Split(':');
                string reason = split.Length > 1 ? split[1]?.Trim() : "";
                forceCurrentRenderToSkipped(reason);
                Log("  Forcing to set as skipped because of mising fonts.| "+currentJob.getName());
                string target = "this machine";
                // The source machine is told that the skip happened on "this machine" when it is
                // the local host. Otherwise the message names this machine.
                if (!currentJob.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) target = Environment.MachineName;
                sendNotification(currentJob.bossInfoLocal.sourceMachine, "Render was skipped on " + target + " due to missing font(s).");
                return;
            } else if (lineHasReadWriteErrorFlags(newLine) && currentJob.localProgress.isRenderingFinalVideo)
            {

                // Recovery from corrupt frames is limited by comparing the main thread's swap
                // count with the most threads used on all machines. For example, with 4 threads at
                // most 4 swaps trigger a rerender. After that, the else branch only warns, and the
                // line goes on to normal error parsing.
                if (threadManager.getMainRenderThread().swapNumber < currentJob.maxThreadsUsedInAllMachines) {
                    Log("Frames with errors found. Killing threads in all machines and trying again. Line: " + newLine + " ");
                    sendActionToAllMachines("kill render:" + currentJob.getName());

                    // When Item2 is true, the extracted path is taken as relative to a _BossTMP_
                    // folder beside the project file. It is rebuilt as the project's full path
                    // plus "_BossTMP_\" plus the name. If rebuilding throws, the extracted path is
                    // used unchanged.
                    var filepath = AdobeTools.ExtractFilepathFromReadError(newLine);
                    string readFilepath = null;
                    if (filepath != null) {
                        readFilepath = filepath.Item1;
                        if (filepath.Item2) {
                            try {
                                var originalaeFile = new FileInfo(currentJob.currentRqi?.file);
                                readFilepath = originalaeFile.FullName + "_BossTMP_\\" + filepath.Item1;
                            } catch (Exception e) {
                                Log("Couldn't find correct filepath. Result: " + readFilepath + " (" + currentJob.currentRqi?.file + " | " + filepath.Item1 + ") ::  "+e.Message+" ");
                            }
                        }

                        IO.TryDeleteFile(readFilepath, 3, 100);
                        Log("Deleted problematic frame: " + readFilepath);
                    }

                    // Unfinished frames are deleted before the main thread swap, so the new thread
                    // renders them again instead of treating them as done.
                    currentJob.deleteUnfinishedMMFrames();
                    threadManager.swapMainThread(MAX_TCP_FAILS);
                    PrintToAEConsole("AE detected a corrupt frame"+(!string.IsNullOrWhiteSpace(readFilepath)?" ("+IO.FilenameOnly(readFilepath, false)+")":"") + ". Deleting and rerendering frame...", threadNum);
                    return;

                } else {
                    PrintToAEConsole("Error: Too many corrupt frames detected by AE. Please make sure there are no other programs deleting files in the output folder (e.g. Dropbox, Google Drive, etc)", threadNum);
                    Log("Too many corrupt frames (frames fixed: "+ currentJob.maxThreadsUsedInAllMachines +")");
                }
            } else if (newLine.Contains("Main thread detected a write-permissions problem") && threadNum == 1) {

                Log("Detected an AE permissions error. Swapping main thread. Line: " + newLine + " ");
                threadManager.swapMainThread(MAX_TCP_FAILS);

            } else if (newLine.Contains("Closing Thread") && threadNum > 1) {
                // Secondary threads that announce closing get 5 seconds to exit by themselves.
                // They are killed only if they still run after that. A thread that is not found or
                // has already exited is only logged.
                new Thread(new ThreadStart(() => {
                    var t = threadManager.GetThreadByNumber(threadNum);
                    Log($"{newLine} - Killing thread {threadNum} in 5 seconds");
                    Thread.Sleep(5000);
                    if (t == null) Log($"{newLine} - No need. Thread {threadNum} is null.");
                    else if (t.HasExited) Log($"{newLine} - No need. Thread {threadNum} already exited.");
                    else {
                        try {
                            threadManager.killThread(t);
                            Log($"{newLine} - Killed Thread {threadNum}");
                        } catch (Exception e) {
                            Log($"{newLine} - Couldn't kill Thread {threadNum}...{e.Message}");
                        }
                    }
                }
                )).Start();
            }

            else if (newLine.Contains("--- Frames Finished."))
            {
                // Frames are checked only when this machine has videos assigned and the main
                // thread has not been swapped yet. This stops the check from triggering more than
                // one swap.
                if (currentJob.videoDistributor?.videosForThisMachine != null)
                    if (currentJob.videoDistributor?.videosForThisMachine.Count > 0) {
                        var mainThread = threadManager.getMainRenderThread();
                        if (mainThread != null && mainThread.swapNumber == 0) {
                            Thread thread = new Thread(new ThreadStart(() => {
                                Log("Checking rendered frames...");
                                // Counting runs on a background thread so that line processing
                                // goes on. Any unfinished frame kills the job on all machines and
                                // swaps the main thread to rerender it.
                                var countResult = currentJob.countUnfinishedFramesForAssignedVideos();
                                Log(countResult.getSummary(false));

                                if (countResult.framesUnfinished != null)
                                    if (countResult.framesUnfinished.Count > 0) {
                                        PrintToAEConsole($"------ {countResult.framesUnfinished.Count} invalid frames. Rerendering missing frames.", 0);
                                        sendActionToAllMachines("kill render:" + currentJob.getName());
                                        Log("Found Missing Frames. Swapping main thread");
                                        threadManager.swapMainThread(MAX_TCP_FAILS);
                                    }
                            }));
                            thread.Start();
                        }
                    }
            } else if (newLine.Contains("Render Boss Finished on this Machine")) {

                Logger.Add($"Finished On this Machine Line Detected. AE Executed: {currentJob?.aeExecuted}");
                // This background thread waits 4 seconds and then logs the finished line. The
                // method returns right away, so this line is never passed to error parsing or the
                // console.
                new Thread(() => {
                    if (Exiting) {
                        return;
                    }

                    Thread.Sleep(4000);
                    int final_action = 0;
                    string logAppend = $"Finishing text found in AE Line (AE Executed: {currentJob?.aeExecuted})";
                    switch (final_action) {
                        case 0:
                            Log(logAppend + " - logging only.");
                            break;
                        case 1:
                            Log(logAppend + " - stopRender(...)");
                            stopRender();
                            break;
                        case 2:
                            Log(logAppend + " - finishRender(...)");
                            finishRender(false);
                            break;
                        case 3:
                            currentJob.localProgress.aeFinishedLineCount++;
                            RenderProcess mainThread = threadManager.getMainRenderThread();
                            try {
                                if (mainThread.threadNumber == 1 && currentJob.localProgress.aeFinishedLineCount > mainThread.swapNumber) {
                                    PrintToAEConsole(newLine, threadNum);
                                    Log($"{logAppend} - Killing main thread in 5 seconds | {mainThread.swapNumber}/{currentJob.localProgress.aeFinishedLineCount}");
                                    Thread.Sleep(5000);
                                    threadManager.killThread(mainThread);
                                    Log($"{logAppend} - Killed main thread | {currentJob.localProgress.aeFinishedLineCount}>{mainThread.swapNumber}");
                                } else {
                                    Log($"{logAppend} - Not Killing main thread because it was swapped ({currentJob.localProgress.aeFinishedLineCount}!>{mainThread.swapNumber})");
                                }
                            } catch (Exception e) {
                                Log(logAppend + " - Couldn't Kill main thread (" + e.Message + ")");
                            }
                            if (threadNum > 1)
                                return;
                            break;
                    }
                }).Start();
                return;
            }

            // A result of -1 drops the line entirely, without printing it. A result of 0 leads to
            // the missing-asset check below.
            int errorType = process_AELineWarningsAndErrors(newLine);
            if (errorType == -1) return;

            // When missing assets call for a stop, the message names them. If offline media exist,
            // it adds advice to sync them, or replaces the message when no asset names are listed.
            if (errorType == 0)
                if (currentJob.shouldStopBecauseOfMissingAssets()) {
                    string missing_assets = currentJob.getShortMissingAssetList();
                    string message = "Render Stopped because of missing " + missing_assets + ".";
                    if (currentJob.hasOfflineMediaFiles) {
                        if (string.IsNullOrWhiteSpace(missing_assets))
                            message = "Render Stopped because media files exist but are not synchronized to this machine. Synchronize all the media (set to Local), and try rendering again.";
                        else
                            message += " Some media files exist but are not synced to this machine. Synchronize all the media (set to Local), and try rendering again.";
                    }

                    // The message is added to linesWithErrors only once, however many lines
                    // trigger it. A job that is being forced to skip is not stopped.
                    if (!currentJob.linesWithErrors.Contains(message))
                        currentJob.linesWithErrors.Add(message);
                    Log(message);
                    if (!currentJob.forcedToSkip)
                        stopRender();
                }

            PrintToAEConsole(newLine, threadNum);
        }



        /// <summary>
        /// Maps each status entry of the job to a known machine by name. Names that are not in
        /// machineList are logged and dropped. A machine that is rendering but unknown therefore
        /// does not count as rendering.
        /// </summary>
        private List<RenderMachine> getAllMachinesRenderingSameFile(RenderJob render, bool updateFromFiles) {
            var allRenderingArray = render.getAllMachinesRendering(updateFromFiles);
            var renderingMachines = new List<RenderMachine>();
            Log($"{allRenderingArray.Count} machines found rendering same file:");
            foreach (var statusRender in allRenderingArray) {
                var m = machineList.getMachineByName(statusRender.machineName);
                if (m != null) {
                    renderingMachines.Add(m);
                    Log("      -" + statusRender.machineName);
                } else {
                    Log("      -" + statusRender.machineName + " NOT FOUND in machines");
                }
            }
            return renderingMachines;
        }

        /// <summary>
        /// Returns false when the list is empty or holds only this machine, compared by name
        /// without case. Any other machine in the list makes it true. Two entries that are both
        /// this machine would also give true.
        /// </summary>
        private bool isRenderingInOtherMachines(bool updateFromFiles) {
            
            var allFileRenders = getAllMachinesRenderingSameFile(currentJob, updateFromFiles);
            if (allFileRenders == null) return false;
            if (allFileRenders.Count == 0) return false;
            if (allFileRenders.Count == 1)
                if (allFileRenders[0].Name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    return false;

            return true;
        }

        /// <summary>
        /// Each file path is resolved to a queued job. Paths with no job or a blank name are
        /// skipped. The broadcast has the form "stop file:&lt;name&gt;:True" or ":False", using the
        /// default text of the bool.
        /// </summary>
        internal void sendStopAction(string[] selectedRenders, bool forceStop) {
            foreach (var r in selectedRenders) {
                var tmpRender = renderJobQueue.searchJobByFilepath(r);
                string renderName = tmpRender?.getName();
                if(!string.IsNullOrWhiteSpace(renderName))
                    sendActionToAllMachines("stop file" + ":" + renderName + ":" + forceStop);
            }
        }

        /// <summary>
        /// This machine counts as rendering while the thread manager reports any running thread,
        /// whatever job they belong to.
        /// </summary>
        public bool thisMachineIsRendering() {
            return threadManager.getRunningThreadCount() != 0;
        }

        /// <summary>
        /// newRender must not be null, because its name is read right after the assignments. The
        /// job is stored on this object, the machine record and the reports, so that all three stay
        /// in step.
        /// </summary>
        private void setCurrentRender(RenderJob newRender) {
            currentJob = newRender;
            thisMachine.currentRender = newRender;
            thisMachine.RenderName = currentJob.getName();

            reports.currentRender = newRender;

            // Slot 0 of the ignore list is rebuilt for each job, because the pattern contains that
            // job's logs folder path.
            warningsToIgnore[0] = new ErrorOrWarningToIgnore("Could not create the file '" + AdobeTools.GetLogsFolderPath(newRender), null, true, true);
            log.add($"warningsToIgnore[0] is now '{warningsToIgnore[0]}'", Logger.print_aeOutputInfo);
            currentJob?.loadIfNeeded();
        }

        /// <summary>
        /// The default of -1 means the current running thread count is used. With 3 threads
        /// running, targetThreads becomes 3 and the notice reads "Thread 4 crashed", which takes
        /// the lost thread to be the next number after the survivors.
        /// </summary>
        internal void takeActionForUnsafelyClosedThread(int tcount = -1) {
            if (currentJob == null)
                return;
            if (tcount == -1) tcount = threadManager.getRunningThreadCount();

            currentJob.bossAI?.flagUnsafeClosedThread();
            currentJob.threadClosedIncorrectly = true;
            threadManager.targetThreads = tcount;
            UI.showThreadCrashNotice("Thread " + (tcount + 1) + " crashed");

            UI.setCurrentRenderTargetText(tcount.ToString());
        }

        internal RenderJob getCurrentJob() {
            return currentJob;
        }

        /// <summary>
        /// Deletes every .out and .in file in the app's user folder before a new job starts.
        /// Refresh updates Exists after the delete, so the log shows the real outcome. A failed
        /// delete is logged and the loop moves on.
        /// </summary>
        static void ClearAfterEffectsInOutFiles() {
            Logger.Add("Clearing AeOut Files", Logger.print_renderStartInfo);
            DirectoryInfo directoryInfo = IO.GetAppDirInUserFolder();

            var files = new List<FileInfo>();
            files.AddRange(directoryInfo.GetFiles("*.out"));
            files.AddRange(directoryInfo.GetFiles("*.in"));
            foreach (var outFile in files) {
                Logger.Add("   Deleting " + outFile.Name, Logger.print_renderStartInfo);
                var deleteError = "";
                try {
                    outFile.Delete();
                    outFile.Refresh();
                } catch (Exception e) {
                    deleteError = e.Message;
                }
                Logger.Add($"       Deleted: {!outFile.Exists} {deleteError}", Logger.print_renderStartInfo);
            }
        }


        /// <summary>
        /// A job is started only when the queue offers one and, if a license is active, that
        /// license has been tested online. Old in/out files are cleared before the job becomes
        /// current, and it starts only if every precheck passes.
        /// </summary>
        private void checkWorkFolderForNextRender(bool letRenderStart = true) {
            if (!letRenderStart) return;
            RenderJob nextRender = renderJobQueue.getNextRender();
            // see if the queue has anything to render
            if (nextRender != null) {
                Log("Next Render: " + nextRender.getName());
                if (getActiveLicense() != null) if (!license.testedOnline) {
                        Log("Not starting render of " + nextRender.getName() + " yet because has not been checked online.");
                        return;
                    }
                ClearAfterEffectsInOutFiles();
                setCurrentRender(nextRender);
                bool allValidationsPassed = runAllRenderPrechecks(nextRender);
                if (allValidationsPassed) {
                    Log("     Passed validations. Starting " + nextRender.getName());
                    startCurrentRender();
                    // Reports are refreshed half a second after the start on a background thread,
                    // so startup is not delayed.
                    if (settings.generateReports) new Thread(() => {
                        Thread.Sleep(500);
                        updateReports();
                    }).Start();
                }
            }
        }

        /// <summary>
        /// The job is added to the AME list only once, and only when finalVideoProcessing is not 0.
        /// </summary>
        private void addToAMEChecker() {
            if (currentJob == null) return;
            if (ameRenders.Contains(currentJob)) return;
            if (currentJob.bossInfoLocal.finalVideoProcessing == 0) return;
            ameRenders.Add(currentJob);
        }

        private void updateRenderInfo() {
            // While the project file is still unfound, the search has not finished and the job is
            // not stopped, only the searching message is shown. No other checks run until then.
            if (currentJob != null)
                if (!currentJob.aepFileExists)
                    if (!currentJob.fileSearched)
                        if (!currentJob.stopped)
                        {
                            setUIStatusLabel("Searching After Effects Project file...");
                            return;
                        }

            try {
                if (currentJob == null) {
                    log.add("rendering is  null");
                    autoSetMachineStatus();
                    return;
                }

                // After a soft stop, the label waits for After Effects threads to end. The thread
                // count is shown only when more than one is running.
                if (currentJob.stopped && currentJob.softStopped) {
                    int tcount = threadManager.getRunningThreadCount();
                    if (tcount > 1)
                        setUIStatusLabel("Waiting for After Effects (" + tcount + " threads left)...");
                    else
                        setUIStatusLabel("Waiting for After Effects...");
                    return;
                }
                // With no main thread after three times the average After Effects boot time, the
                // render is forced to finish. For example, a 20-second average gives up after 60
                // seconds. An empty console log is replaced with an error marker first.
                if (threadManager.getMainRenderThread() == null)
                    if ((DateTime.Now - currentJob.getTimeStarted()).TotalSeconds > (settings.averageAeBootTime * 3)) {
                        if (currentJob.stopped) setUIStatusLabel("Stopping...");
                        log.add("getMainRenderThread() is  null");
                        if (currentJob.aeConsoleLog.Trim().Length == 0)
                            UI.setAeLog("aerender version\nERROR");
                        finishRender(true);
                        return;
                    }

                // announcedThreadStuck makes a stuck thread trigger only one swap per job.
                if (!currentJob.announcedThreadStuck)
                    if (currentJob.isThreadStuck()) {
                        currentJob.announcedThreadStuck = true;
                        PrintToAEConsole("Video Thread seems stuck. Resetting (not really)...");
                        threadManager?.swapMainThread(MAX_TCP_FAILS);
                        return;
                    }

                // A finished job is handed to the AME checker and its timed check instead of
                // updating progress.
                if (currentJob.isFinished()) {
                    log.add("rendering object is marked as finished");
                    autoSetMachineStatus();
                    addToAMEChecker();
                    startTimedAMECheck();
                    return;
                }

            } catch (Exception e) {
                log.add(e, " FinishRender() ", true, true);
            }

            // Progress in the UI is updated only when none of the checks above returned early. A
            // caught exception still reaches this line.
            updateRenderProgressInUI();
        }

        /// <summary>
        /// Works out how far threads may write when the job uses multiple threads. The cutoff is
        /// totalFrames minus one frame per active thread minus 3. For example, 100 frames and 4
        /// threads give 93. A result of 0 or less caps both limits at 1.
        /// </summary>
        private void updateMaxThAndRqiInfo() {
            if (currentJob.FramesMM > 0) {
                int subtractFramesPerThread = 1;
                long lastFrameForMultiThreads = currentJob.bossInfoLocal.totalFrames - (currentJob.activeThreadsInAllMachines * subtractFramesPerThread) - 3;
                if (lastFrameForMultiThreads <= 0) {
                    Log(string.Format("\nWARNING: lastFrameForMultiThreads <= 0:  {0} - ({1} * {2}) - 3\n", currentJob.bossInfoLocal.totalFrames, currentJob.activeThreadsInAllMachines, subtractFramesPerThread));
                    threadManager.maxFrameToWrite = 1;
                    threadManager.maxRqiToWrite = 1;
                } else {
                    var lastRqis = currentJob.getRQIsUpToFrame(lastFrameForMultiThreads);
                    threadManager.maxRqiToWrite = 0;
                    threadManager.maxFrameToWrite = 0;
                    if (lastRqis != null)
                        if (lastRqis.Count > 0) {
                            AERenderQueueItem lastRqi = lastRqis[lastRqis.Count - 1];

                            // The item with the highest queue index among those up to the cutoff
                            // is chosen, whatever order the list has.
                            foreach(var tmp_rqi in lastRqis)
                                if (tmp_rqi.rqIndex > lastRqi.rqIndex) lastRqi = tmp_rqi;

                            int maxRqiToWrite = lastRqi.rqIndex;
                            // The last frame keeps a margin of active threads plus 2 before the
                            // item's end. For example, a 50-frame item with 4 threads gives 44,
                            // with negative values set to 0.
                            long maxFrameToWrite = lastRqi.durationFrames - currentJob.activeThreadsInAllMachines - 2;
                            if (maxFrameToWrite < 0) maxFrameToWrite = 0;
                            threadManager.maxRqiToWrite = maxRqiToWrite;
                            threadManager.maxFrameToWrite = (int)maxFrameToWrite;
                            threadManager.maxThreadToAffectByRqiLimit = 0;
                            // The RQI limit applies to thread 1 only when the item's video output
                            // is among the indexes this machine was assigned. The comma-wrapped
                            // lookup matches the format written in finishRender.
                            foreach (var o in lastRqi.outputs)
                                if(o.matchingVideoOutput?.parent != null)
                                    if (currentJob.videoDistributor.resultThisMachine.Contains("," + o.matchingVideoOutput.parent.rqIndex + ",")) {
                                        threadManager.maxThreadToAffectByRqiLimit = 1;
                                        break;
                                    }
                        }
                }
                Logger.Add($"Writing max.th file. Calculated RQI/Last Frame: {threadManager.maxRqiToWrite}/{threadManager.maxFrameToWrite} Threads in all machines:{currentJob.activeThreadsInAllMachines}", Logger.print_debug_threads);
            }
        }


        /// <summary>
        /// This runs only when the snapshot's item is not rendering video. It counts the items at
        /// or after the snapshot index that have no video outputs or still need temp frames. With
        /// more than one such item, nothing happens. Otherwise the frame files are checked on a
        /// background thread if asked.
        /// </summary>
        private void updateThreadManagerWithFramesToRender(FrameTelemetrySnapshot snap, bool checkFrameFiles = false) {
            if (!snap.Rqi.renderingVideo) {
                int rqiPendingWithVideo = 0;
                foreach (var rqi in currentJob.renderQueueItems) {
                    if(rqi.rqIndex < snap.RqIndex) { continue; }
                    if (rqi.hasVideoOutputs && rqi.NeedsTempFrames || !rqi.hasVideoOutputs)
                        rqiPendingWithVideo++;
                }

                if (rqiPendingWithVideo > 1) return;

                if (checkFrameFiles) { 
                    Thread t = new Thread(new ThreadStart(() => updateThreadManagerFromFilesWithFramesToRender()));
                    t.Start();
                }
                
            }
        }

        /// <summary>
        /// framesPending is set to the number of frames whose check reported errors. The check can
        /// also delete unfinished frames when deleteUnfinished is true.
        /// </summary>
        internal void updateThreadManagerFromFilesWithFramesToRender(bool deleteUnfinished = false) {

            if (currentJob == null || threadManager == null) return;
            var countResult = currentJob.checkAllFrames(deleteUnfinished);
            var framesWithIssues = countResult.framesWithErrors;
            threadManager.framesPending = framesWithIssues.Count;
        }
    }
}
