/*
 * Turns render progress reports into ETA figures and status text, and stops renders. It also sorts
 * AE console lines into errors and warnings, keeps static registries of open file streams,
 * restarts unfinished AME video work, and builds queue context-menu options. An incoming packet is
 * handled by updateEtaDataFromAEPacket. That method saves a frame sample, updates the thread
 * manager and fills thread counts on the snapshot. It then has calculateAverageTimePerFrame write
 * the per-thread and global averages, which renderProgress.calculateETA reads next. stopRender
 * either writes a thread count of 0 so AE winds down by itself, or kills the threads and finishes
 * the render, and it can pass the stop on to other machines. Most members share currentJob,
 * threadManager, renderProgress and the static fields below.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using QuaviBex;
using static QuaviBex.TextTools;

namespace RenderBoss
{
    public partial class RenderBoss : SelfLogging
    {
        /// <summary>
        /// Subfolder names inside the work folder; getWorkFolderDir culture-normalizes them when
        /// the directories are resolved, so changing them affects later lookups.
        /// </summary>
        public static string SubfolderName_RenderItems { get; set; } = "Render Items";
        public static string SubfolderName_Actions { get; set; } = "Actions";
        public static string SubfolderName_Machines { get; set; } = "Nodes";
        public static string SubfolderName_Reports { get; set; } = "Reports";

        internal static BossCommClient CommServerClient = new BossCommClient("Web Communications Server");

        /// <summary>
        /// The chained assignment makes WebTools.Info and Info the same AppInfo instance, so
        /// whatever one side changes the other sees.
        /// </summary>
        internal static AppInfo Info = WebTools.Info = new AppInfo("Render Boss", "1.x.x.x", Environment.CurrentDirectory);
        internal static AppInfo AppLatestVersion = null;

        internal static FolderDictionary FolderDictionary = new FolderDictionary();
        internal static VideoTelemetry VideoTelemetry = new VideoTelemetry();

        internal static string CLEAR_LIST_TXT = "Clear List";

        internal static string link_Help = "Help";
        internal static string link_Buy = "Buy";
        internal static string link_YouTube = "YouTube";
        internal static string link_MoreSoftware = "MoreSoftware";

        internal static string fbErrorLog = null;

        /// <summary>
        /// These paths are resolved once inside the app folder when the type initializes.
        /// </summary>
        internal static string FileWithThreadNum = IO.GetFilepathInAppFolder("maxTh.in");
        internal static string FileVideosRqIndex = IO.GetFilepathInAppFolder("vidAgn.in");
        internal static string MissingFramesFile = IO.GetFilepathInAppFolder("missingFrames.in");
        internal static string MachineInfoFile = IO.GetFilepathInAppFolder("machines.in");
        internal static string FileToExecuteAfterFX = IO.GetFilepathInAppFolder("AfterFX.cmd");

        /// <summary>
        /// Forwards to WebTools.Exiting so both classes read one flag; the AME checker loop polls
        /// it to end early.
        /// </summary>
        public static bool Exiting { get => WebTools.Exiting; set => WebTools.Exiting = value; }

        public static FileInfo FileAeLog = new FileInfo(IO.GetFilepathInAppFolder("ae.log"));

        public static string AeScriptVersionCurrent = "1.1.45";
        public static string AeScriptVersionRequired = "1.1.45";
        private static readonly string[] CLOSED_CORRECTLY_FLAGS = new[] { "=> finishNow", "Closing", "Closed", "exiting" };
        /// <summary>
        /// Captured when the type initializes, not when a render starts.
        /// </summary>
        internal static DateTime StartTime = DateTime.Now;
        /// <summary>
        /// OpenedFileStreams maps a path to its current stream; OrphanFileStreams collects streams
        /// displaced by AddOpenedFileStream, and GetWritableStream falls back to them.
        /// </summary>
        internal static List<FileChangeDetector> FileChangeDetectorsOpened = new List<FileChangeDetector>();
        internal static Dictionary<string, FileStream> OpenedFileStreams = new Dictionary<string, FileStream>();
        internal static List<FileStream> OrphanFileStreams = new List<FileStream>();

        /// <summary>
        /// Writes the per-local-thread and global averages into snap and returns that same
        /// instance; it returns snap unchanged when no thread is rendering locally or none is
        /// active on any machine.
        /// </summary>
        private FrameTelemetrySnapshot calculateAverageTimePerFrame(FrameTelemetrySnapshot snap)
        {
            List<FrameTelemetrySnapshot> frameSamples = renderProgress.frameSamples;
            int activeThreadsInAllMachines = currentJob.activeThreadsInAllMachines;
            int threadCount = snap.RenderingThreadCount;

            if (threadCount == 0 || activeThreadsInAllMachines == 0)
                return snap;

            // The local window covers three samples per rendering thread, and the global window
            // steps back by the all-machine thread count up to three times.
            int numOfThreadsForAverage = 3;
            //calc ms per frame
            int sampleSize = 0;
            // local time
            if (threadCount > 0)
            {
                // Walks backwards from the newest sample and averages only samples taken with the
                // same rendering thread count. Example: 4 threads and 20 samples give endIndex 19
                // and startIndex 7, so indexes 19 down to 7 are checked; the i > 0 test means
                // index 0 is never read.
                int endIndex = frameSamples.Count - 1;
                long average = 0;
                int startIndex = endIndex - (snap.RenderingThreadCount * numOfThreadsForAverage);
                for (int i = endIndex; i > 0 && i >= startIndex && i < frameSamples.Count; i--)
                    try
                    {
                        var j = frameSamples[i];
                        if (j.RenderingThreadCount == threadCount)
                        {
                            sampleSize++;
                            average += j.FrameElapsedMillis;
                        }
                    }
                    catch (Exception e)
                    {
                        LogError(e, "Calculating Local times");
                    }

                if (sampleSize > 0)
                {
                    snap.SampleSizeUsedForLocalThread = sampleSize;
                    // Mean sample time divided by thread count, in whole milliseconds. Example:
                    // samples averaging 8000 ms with 4 threads give 2000 ms per frame per thread.
                    snap.AverageMillisPerFramePerLocalThread = (average / sampleSize) / threadCount;
                }
            } // end local time

            //converting frame rate to average ms
            long average2 = snap.FrameElapsedMillis;
            if (frameSamples.Count > 0)
            {
                // Moves the reference index back by activeThreadsInAllMachines up to three times
                // and stops before it would go negative. Example: 20 samples and 5 threads give
                // 19→14→9→4; with 12 threads it is 19→7, and the next step would be negative, so
                // it stays at 7.
                int fsAvgEnd0 = frameSamples.Count - 1;
                for (int i = 1; i <= numOfThreadsForAverage; i++)
                {
                    int startIndex = fsAvgEnd0 - activeThreadsInAllMachines;
                    if (startIndex < 0)
                    {
                        break;
                    }

                    fsAvgEnd0 = startIndex;
                }

                FrameTelemetrySnapshot fsAvgEnd = frameSamples[fsAvgEnd0];
                // Wall-clock time between the two samples divided by the frames completed between
                // them. Example: 60000 ms across 30 frames gives 2000 ms per frame. The zero-gap
                // guards keep the division from failing and from using a stale reference.
                long millisGap = snap.millisElapsedTotal - fsAvgEnd.millisElapsedTotal;
                int framesGap = snap.FrameNumber - fsAvgEnd.FrameNumber;
                if (millisGap > 0 && framesGap != 0)
                {
                    long avgMillis = millisGap / framesGap;
                    average2 = avgMillis; // not dividing bc millisGap isn't individual threads
                }
            }

            snap.AverageMillisPerFrameGlobal = average2;

            // calculating ETA to done - approximation
            var aTFramesDone = currentJob.bossInfoLocal.totalFrames - snap.FrameNumber;
            long aetaLocal = aTFramesDone * snap.AverageMillisPerFramePerLocalThread / 1000;
            long etaGlobal = aTFramesDone * snap.AverageMillisPerFrameGlobal / 1000;

            // These diagnostics are only written at the ETA-details logging level and do not
            // change snap.
            Logger.Add(String.Format("-- Current Frame {0}", snap.FrameNumber), Logger.print_etaDetails, false);
            Logger.Add(
                String.Format(
                    @"           Secs Per Frame per Thread: {0} secs / {1} threads ({2} samples). ETA:{3}",
                    (snap.AverageMillisPerFramePerLocalThread / 1000.0).ToString("0.00"), threadCount, sampleSize,
                    #pragma warning disable CS0618
                    DateTimeTools.SecondsToHumanReadable(aetaLocal)), Logger.print_etaDetails, false);
                    #pragma warning restore CS0618 
            Logger.Add(
                String.Format(@"           Global Secs per frame: {0} secs / {1} threads. ETA:{2}",
                    (snap.AverageMillisPerFrameGlobal / 1000.0).ToString("0.00"), activeThreadsInAllMachines, DateTimeTools.SecondsToHumanReadable(etaGlobal)), Logger.print_etaDetails, false);
            return snap;
        }

        /// <summary>
        /// Handles one progress packet: it builds a snapshot, records it and derives the averages,
        /// ETA and percentage. It returns null if no snapshot could be built or if the ETA step
        /// throws.
        /// </summary>
        private FrameTelemetrySnapshot updateEtaDataFromAEPacket(AECommPacket entry)
        {
            FrameTelemetrySnapshot snap = renderProgress.calculateCurrentFrameData(entry);
            if (snap == null)
                return null;
            // During multi-machine video rendering, frame times go into VideoTelemetry keyed by
            // frame width and height instead of the image frame-sample history, so the two kinds
            // of frame are not averaged together; any failure there is swallowed.
            if (currentJob.isRenderingVideos && currentJob.bossInfoLocal.multimachinifyOnRender)
            {
                try { VideoTelemetry.addVideoTimeSample(currentJob.currentRqi.frameWidth, currentJob.currentRqi.frameHeight, snap.MillisPerFrame); } catch (Exception) { }
            }
            else
                renderProgress.saveFrameSample(snap);

            // The thread manager is updated and its thread file written before the counts are read
            // back onto snap, so the averages below use the counts just set.
            updateMaxThAndRqiInfo();
            updateThreadManagerWithFramesToRender(snap, false);
            threadManager.writeThFile();

            snap.ActiveThreadCount = threadManager.getRunningThreadCount();
            snap.RenderingThreadCount = threadManager.countThreads(false, true);

            //calculate more accurate ETA using Average Time per frame
            calculateAverageTimePerFrame(snap);
            try
            {
                // calculateETA returns a pair of the snapshot to keep and the ETA text for the log
                // line, so snap is replaced with the first item.
                var statsrow = renderProgress.calculateETA(snap, settings.usePixelsToCalculateETA);
                snap = statsrow.Item1;
                var etaString = statsrow.Item2;
                renderProgress.calculatePercentageDone(snap);

                if (!currentJob.isRenderingVideos)
                {
                    // Only image-frame snapshots are added to the job's telemetry, sorted by
                    // thread count; video frames are left out.
                    currentJob.telemetry.AddSnapshot_SortedByThreadCount(snap);
                }

                Log(string.Format("{0}% - {1}", currentJob.localProgress.percentageDone, etaString),
                    Logger.print_RenderProgressSummary);

                return snap;
            }
            catch (Exception e)
            {
                LogError(e, "Calculating ETA");
                return null;
            }
        }

        /// <summary>
        /// Builds two status strings from the snapshot and stores them on thisMachine. One is
        /// detailed, with percent or frame plus time remaining or elapsed. The other is short, with
        /// percent or frame, a clock ETA and the output name. It also fills the stats panel.
        /// </summary>
        private void UpdateEtaInfoFromFrameSnapshot(FrameTelemetrySnapshot snap)
        {
            // Turns the remaining milliseconds into a local wall-clock finish time for display.
            DateTime etaTimestamp = DateTime.Now.AddMilliseconds(snap.EstimatedMillisRemaining);

            string outputStr = FriendlyOutputText(currentJob.currentRqi.file);

            long currentFrame = currentJob.RenderedFrames;
            // Truncated to whole seconds; it can be negative, which the check further down treats
            // as rendering not yet started.
            int secondsInQueue = (int)(snap.EstimatedMillisRemaining / 1000L);

            string str = "Rendering ";
            string friendlyEta = "Rendering ";

            currentJob.localProgress.etaInSeconds = secondsInQueue;
            currentJob.localProgress.etaUTC = DateTime.UtcNow.AddSeconds(secondsInQueue);

            // Percent is shown only for multi-frame jobs whose percentage is at most 100;
            // otherwise the frame count is shown, so a single-frame job reads "frame N".
            if ((currentJob.bossInfoLocal.totalFrames > 1 && currentJob.localProgress.percentageDone <= 100))
            {
                str += currentJob.localProgress.percentageDone + "% - ";
                friendlyEta += currentJob.localProgress.percentageDone + "% - ";
            }
            else
            {
                str += String.Format("frame {0} - ", currentFrame);
                friendlyEta += String.Format("frame {0} - ", currentFrame);
            }

            string timeStartedStr = "";
            try
            {
                // Defaults to now, so the elapsed time comes out as zero if the main thread's
                // start time cannot be read.
                DateTime timeStarted = DateTime.Now;
                try
                {
                    timeStarted = threadManager.getMainRenderThread().StartTime;
                }
                catch (InvalidOperationException e)
                {
                    // could be a user stop
                    log.add(e, "Getting main thread start time.");
                }

                // Elapsed time is measured from the main render thread's start, not from the job's
                // start.
                timeStartedStr = DateTimeTools.SecondsToHumanReadable((int)(DateTime.Now - timeStarted).TotalSeconds);
            }
            catch (Exception e)
            {
                timeStartedStr = "0:00";
                Logger.Add(e, "Getting Time Elapsed");
            }


            // A negative remaining time or total frame count means AE has not begun producing
            // frames, so only elapsed time is shown and the short string gets no ETA.
            if (secondsInQueue < 0 || currentJob.bossInfoLocal.totalFrames < 0)
            {
                // waiting for AE to start rendering, keeps showing time elapsed while AE hasn't started
                str += "Elapsed: " + timeStartedStr;
            }
            else
            {
                string etaString = DateTimeTools.GetStringFromSeconds(secondsInQueue);
                str += " Remaining: " + etaString;
                friendlyEta += " ETA: " + etaTimestamp.ToShortTimeString();
            }

            // The output name is appended only when it is not blank.
            if (outputStr.Trim().Length > 0)
            {
                friendlyEta += " (" + outputStr + ")";
            }

            // Both strings are filtered through RemoveNonAlphanumericAndSymbols before they are
            // stored on the machine.
            string prettyStatusEta = TextTools.RemoveNonAlphanumericAndSymbols(str);
            string friendlyStatusEta = TextTools.RemoveNonAlphanumericAndSymbols(friendlyEta);

            string estRemaining = DateTimeTools.SecondsToHumanReadable(secondsInQueue);

            UIStatsInfo uistats = new UIStatsInfo
            {
                timeElapsed = timeStartedStr,
                estimatedFinish = etaTimestamp.ToLongTimeString(),
                remaining = estRemaining,
                invoke = true
            };

            UI.fillStatsPanel(uistats);

            thisMachine.StatusUI = prettyStatusEta;
            thisMachine.ShortStatusUI = friendlyStatusEta;
        }

        /// <summary>
        /// Returns the friendly output name plus a type label, or null when there is no job or
        /// path. A '#' in the name marks an image sequence. Sequences get no label text at all
        /// while videos are rendering (null is returned), otherwise "Final Image Sequence".
        /// Non-sequences read "Final Video" while videos render and "Temp. Frames" otherwise.
        /// </summary>
        internal string getCurrentOutputInfo(string filepath, bool includeOutType = true)
        {
            if (currentJob == null || filepath == null)
                return null;
            string newStr = FriendlyOutputText(filepath);
            bool isImageSequence = newStr.Contains("#");
            string typeString = string.Empty;
            if (includeOutType)
            {
                if (isImageSequence)
                {
                    if (currentJob.isRenderingVideos)
                        return null;
                    typeString = " (Final Image Sequence)";
                }
                else
                {
                    if (currentJob.isRenderingVideos)
                        typeString = " (Final Video)";
                    else
                        typeString = " (Temp. Frames)";
                }
            }

            return newStr + typeString;
        }

        /// <summary>
        /// Pushes the machine status, the current job and output name, and the progress percentage
        /// to the UI.
        /// </summary>
        private void updateRenderProgressInUI()
        {
            setUIStatusLabel(thisMachine.StatusUI, callerLine: 870);
            string currentOutput = "Current Render: " + currentJob.getName();

            if (currentJob.currentRqi != null)
            {
                string currentOutputText = null;
                try
                {
                    // Errors while building the output text are swallowed so the output label is
                    // still set.
                    currentOutputText = getCurrentOutputInfo(currentJob.currentRqi.file);
                }
                catch (Exception)
                {
                }

                // currentRqi is read again with a null-conditional, and output text is added only
                // when both are present.
                if (currentOutputText != null && currentJob?.currentRqi != null)
                    currentOutput += String.Format("  |  Output #{0}: {1}", currentJob.currentRqi.rqIndex,
                        currentOutputText);
            }

            UI.setOutputLabel(currentOutput);
            // The progress bar is only moved once RenderedFrames is above -1.
            if (currentJob.RenderedFrames > -1)
                UI.ProgressBarValue = currentJob.localProgress.percentageDone;
        }

        /// <summary>
        /// Stops the AE render
        /// </summary>
        /// <param name="askConfirmation">show y/n message</param>
        public void stopRender(bool askConfirmation = false, bool cancelQueue = false, bool aeSelfStop = false, bool affectAllMachines = false, [System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0)

        {
            // Forwards with affectStoppedStatus set to true, so this overload always marks the job
            // as stopped.
            stopRender(askConfirmation, cancelQueue, aeSelfStop, affectAllMachines, true, caller, callerLine);
        }

        /// <summary>
        /// Stops the current render. With no running threads and a job present, it only sets the
        /// stop flags and returns. Otherwise it may ask for confirmation and broadcast the stop. It
        /// then either soft-stops by writing a zero thread count or kills the threads and finishes
        /// the render. Last, it updates queue and machine status.
        /// </summary>
        public void stopRender(bool askConfirmation, bool cancelQueue, bool aeSelfStop, bool affectAllMachines, bool affectStoppedStatus, [System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0)
        {
            bool stop = false;
            log.add(string.Format("Render Stopped by {0}():{1}. Stopped by user: {2} Soft Stop: {3} Stop whole queue: {4}", caller, callerLine, askConfirmation, aeSelfStop, cancelQueue), Logger.print_renderFinish);
            RenderProcess mainProcess = threadManager.getMainRenderThread();
            int threadCount = threadManager.getRunningThreadCount();
            if (threadCount == 0)
                if (currentJob != null)
                {
                    if (affectStoppedStatus)
                        currentJob.stopped = true;
                    currentJob.softStopped = aeSelfStop;
                    return;
                }

            // Asking for confirmation is treated as the sign that a user requested the stop.
            if (currentJob != null)
                currentJob.stoppedByUser = askConfirmation;
            if (askConfirmation)
            {
                // Stopping on every machine gets its own prompt naming the job; answering No
                // returns before anything changes.
                if (affectAllMachines && currentJob != null)
                {
                    string name = currentJob.getName();
                    stop = RenderBossUI.MsgBox("'" + name.ToUpper() + "' will stop on all the machines where it's rendering.\n\nAre you sure you want to continue?", Info.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, callerLine: 924, caller: "stopRender") == DialogResult.Yes;
                }
                else
                {
                    stop = RenderBossUI.MsgBox("Are you sure you want to stop rendering?", Info.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, callerLine: 930, caller: "stopRender") == DialogResult.Yes;
                }
            }
            else
            {
                stop = true;
            }

            if (!stop)
                return;

            // Sends the stop to every machine. The trailing flag is !aeSelfStop, so a soft stop of
            // job "A" sends "stop file:A:False" and a hard stop sends "stop file:A:True".
            if (affectAllMachines)
            {
                RenderJob activeJob = getCurrentJob();
                if (activeJob != null)
                {
                    sendActionToAllMachines(
                        $"stop file:{activeJob.getName()}:{!aeSelfStop}", true, false, false);
                }
            }

            // The zero thread count is written before either branch, and the job is listed for the
            // AME checker, which may then be started.
            threadManager.writeThreadNum(0);
            addToAMEChecker();
            startTimedAMECheck();
            if (askConfirmation)
            {
                if (aeSelfStop)
                    PrintToAEConsole("----------- Stop Requested by User -----------");
                else
                    PrintToAEConsole("----------- Force-Stopped by User -----------");
            }

            // Soft stop: the target and the thread file are set to 0 and the threads are not
            // killed, so AE ends on its own and the label only reads "Stopping...".
            if (aeSelfStop)
            {
                Log("updateThreadNumFile() : 0" + "  Soft Stop");
                threadManager.targetThreads = 0;
                threadManager.writeThreadNum(0);
                if (currentJob != null)
                {
                    currentJob.softStopped = true;
                    if (affectStoppedStatus)
                        currentJob.stopped = true;
                }

                setUIStatusLabel("Stopping...", callerLine: 975);
            }
            else
            {
                // Hard stop: render threads are killed, finishRender runs, and the progress bar is
                // reset to 0.
                if (currentJob != null & affectStoppedStatus)
                    currentJob.stopped = true;
                threadManager.killRenderThreads(true);
                finishRender(true, "stopRender", 982);
                UI.ProgressBarValue = 0;
            }

            processAEComms(1);
            // With cancelQueue set, every pending job is also marked "Skipped".
            if (cancelQueue)
                markRenderFileListViewAsStopped();
            autoSetMachineStatus();
            // After a user stop, a background thread waits 3 s and then renegotiates videos;
            // currentJob is read when the wait ends and may be null by then.
            if (askConfirmation)
            {
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(3000);
                    Log("NEG #2");
                    currentJob?.sendActionRenegotiateVideos();
                }).Start();
            }
        }

        /// <summary>
        /// Sets the status of every pending job in the queue to "Skipped".
        /// </summary>
        private void markRenderFileListViewAsStopped()
        {
            RenderJob[] pendingRenders = renderJobQueue.getPendingRenders();
            foreach (RenderJob item in pendingRenders)
                item.setStatus("Skipped");
        }

        #region PrintToAERenderProgress

        /// <summary>
        /// Classifies one AE console line. It returns -1 when an ignore rule matches, 0 when the
        /// line is neither an error nor a warning, and 1 once the line has been logged and filed in
        /// the job's error or warning list. The method only files the line; it does not stop any
        /// render itself.
        /// </summary>
        private int process_AELineWarningsAndErrors(string newLine)
        {
            string lowerCaseLine = newLine.ToLower();
            bool errorFlag = lowerCaseLine.Contains("error:");
            bool warningFlag = lowerCaseLine.Contains("warning:");
            bool printToFailedArea = false;
            bool stopRender = false;

            // Ignore rules are checked first and case-insensitively; a matching rule's
            // description, if any, is recorded as a warning.
            foreach (var item in errorsToIgnore)
            {
                if (lowerCaseLine.Contains(item.triggerText.ToLower()))
                {
                    Log("Error Ignored: " + newLine);
                    if (item.description != null)
                        currentJob.linesWithWarnings.Add(item.description);
                    return -1;
                }
            }

            if (errorFlag || warningFlag)
            {
                Console.WriteLine(";;;");
            }

            // knownErrors column 0 holds trigger text and column 1 the message used instead. A
            // match replaces newLine, so the later checks and the saved line use that message. If
            // several rows match, each is recorded but the last one stays in newLine.
            for (int i = 0; i < knownErrors.GetLength(0); i++)
            {
                string errDesc = knownErrors[i, 0];
                if (lowerCaseLine.Contains(errDesc.ToLower()))
                {
                    Log("Known Error Found: " + newLine);
                    newLine = knownErrors[i, 1];
                    currentJob.linesWithErrors.Add(newLine);
                    errorFlag = true;
                    stopRender = true;
                }
            }

            // Trigger text is compared against the lowercased line as written, so a known warning
            // matches only when its trigger is written in lowercase.
            foreach (var errLine in knownWarnings)
                if (lowerCaseLine.Contains(errLine.triggerText))
                {
                    Log("Known Warning Found: " + newLine);
                    currentJob.linesWithWarnings.Add(newLine);
                    warningFlag = true;
                }

            if (!errorFlag && !warningFlag)
                return 0;

            // Warning-ignore rules are skipped when a known error was found, so such a line is
            // never dismissed as a warning.
            if (!stopRender) //ignore warnings if there's an error on the same line
            {
                foreach (var item in warningsToIgnore)
                    if (lowerCaseLine.Contains(item.triggerText.ToLower()))
                    {
                        Log("Ignoning Warning Line: " + newLine);
                        return -1;
                    }
            }

            // Missing-effect lines are recorded separately and clear the warning flag, so they do
            // not land in the warning list unless an error flag forces them into the error list.
            if (newLine.Contains("This project contains references to missing effects."))
            {
                process_MissingEffect(newLine);
                printToFailedArea = false;
                warningFlag = false;
            }
            else if (newLine.Contains("Missing Footage:"))
            {
                // The footage text is kept without the progress and warning prefixes; whether it
                // counts as an error depends on the job's stopOnMissingFootage setting.
                currentJob.missingFootage = TextTools.RemoveNonAlphanumericAndSymbols(newLine).Replace("PROGRESS:", "")
                    .Replace("After Effects warning:", "").Trim();
                printToFailedArea = true;
                stopRender = currentJob.bossInfoLocal.stopOnMissingFootage;
            }
            else if (newLine.Contains("has missing fonts"))
            {
                currentJob.missingFonts = true;
                printToFailedArea = true;
            }

            // Fallback when no special case decided: any error flag goes to the error list and a
            // warning flag goes to the warning list.
            if (!printToFailedArea && !stopRender)
            {
                if (errorFlag)
                    stopRender = true;
                else if (warningFlag)
                    printToFailedArea = true;
            }

            // The cleaned line is the key used to avoid duplicate entries in both lists.
            string cleanedLine = TextTools.RemoveNonAlphanumericAndSymbols(newLine).Replace("PROGRESS:", "")
                .Replace("After Effects warning:", "After Effects:").Trim();
            Logger.Add(cleanedLine, Logger.print_renderErrors);

            if (stopRender)
            {
                if (!currentJob.linesWithErrors.Contains(cleanedLine))
                    currentJob.linesWithErrors.Add(cleanedLine);
                Log("Error Line: " + newLine);
            }
            else if (printToFailedArea)
            {
                if (!currentJob.linesWithWarnings.Contains(cleanedLine))
                    currentJob.linesWithWarnings.Add(cleanedLine);
                Log("Warning Line: " + newLine);
            }

            return 1;
        }

        private void process_MissingEffect(string newLine)
        {
            string currentMissingEffect = "";
            int lastIndexofChar = newLine.LastIndexOf('\u0001');
            if (lastIndexofChar < 0)
                lastIndexofChar = newLine.LastIndexOf('}') + 1;
            if (lastIndexofChar > 0)
                currentMissingEffect = newLine.Substring(lastIndexofChar);
            Log(currentMissingEffect + " - NEWLINE: " + newLine);
            currentJob.lines_MissingEffectWarnings.Add(currentMissingEffect);
        }

        #endregion

        /// <summary>
        /// True as soon as any of AdobeTools.AEReadErrorFlags occurs in the line (case-sensitive).
        /// </summary>
        private bool lineHasReadWriteErrorFlags(string line)
        {
            foreach (string errLine in AdobeTools.AEReadErrorFlags)
            {
                if (line.Contains(errLine))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Lists video outputs with a non-empty matching file that either does not exist, or
        /// exists, was last written at or before the job's start (CompareTo is not 1) and is not
        /// locked. A file written after the start, or one still being written, is not reported.
        /// </summary>
        private AERenderOutput[] getMissingVideoOutputs()
        {
            List<AERenderOutput> missingVideos = new List<AERenderOutput>();
            AERenderOutput[] all = currentJob.getAllVideoOutputs();
            foreach (var item in all)
                if (item.matchingVideoOutputFile != string.Empty)
                {
                    if (File.Exists(item.matchingVideoOutputFile))
                    {
                        if (new FileInfo(item.matchingVideoOutputFile).LastWriteTime.CompareTo(currentJob
                                .getTimeStarted()) != 1 &&
                            !QuaviBex.IO.IsFileLocked(item.matchingVideoOutputFile))
                            missingVideos.Add(item);
                    }
                    else
                    {
                        missingVideos.Add(item);
                    }
                }

            return missingVideos.ToArray();
        }

        /// <summary>
        /// Returns the stream registered for the path with false. If none is registered, it returns
        /// the first writable orphan stream with true. If neither exists it returns null. A missing
        /// key makes the indexer throw, and that exception is what moves the search on to the
        /// orphans.
        /// </summary>
        internal static Tuple<FileStream, bool> GetWritableStream(string filepath)
        {
            FileStream ofs = null;
            try
            {
                ofs = OpenedFileStreams[filepath];
                return new Tuple<FileStream, bool>(ofs, false);
            }
            catch (Exception)
            {
            }

            try
            {
                if (ofs == null)
                    foreach (var fs in OrphanFileStreams)
                    {
                        if (fs != null)
                            if (fs.CanWrite)
                                return new Tuple<FileStream, bool>(fs, true);
                    }
            }
            catch (Exception e)
            {
                Logger.Add(e, "Looking through OrphanFileStreams", true, true);
            }

            return null;
        }

        /// <summary>
        /// Registers newFs for the path. When the path is already taken, Add throws, the old stream
        /// moves to OrphanFileStreams, and newFs replaces it, so displaced streams are still
        /// reachable through GetWritableStream.
        /// </summary>
        internal static void AddOpenedFileStream(FileStream newFs, string filepath)
        {
            FileStream oldFs = null;
            try
            {
                oldFs = OpenedFileStreams[filepath];
            }
            catch (Exception)
            {
            }

            try
            {
                OpenedFileStreams.Add(filepath, newFs);
            }
            catch (Exception)
            {
                OrphanFileStreams.Add(oldFs);
                OpenedFileStreams[filepath] = newFs;
            }
        }

        internal void AnnounceAeStarted()
        {
            // The average boot time is cast to int, so 12.9 s is shown as 12.
            PrintToAEConsole(String.Format("Starting After Effects Renderer... (Average Start Time: {0} seconds)", (int) settings.averageAeBootTime));
        }

        internal void setAeLogTo(string txt)
        {
            // Clears the console first so txt becomes its only content.
            UI.ClearAEConsole();
            PrintToAEConsole(txt);
        }

        internal void PrintToAEConsole(string newLine, int threadNum = 0)
        {
            string line = newLine.Replace('\u0001', ' ').Replace('�', ' ');
            if (threadNum > 0)
                if (currentJob.FramesMM > 0)
                {
                    // The switch between frame and video rendering is logged once, when it
                    // happens, and the new state is stored on the job's progress.
                    bool isMMv = currentJob.isRenderingVideos;
                    if (isMMv != currentJob.localProgress.isRenderingFinalVideo)
                        Log(String.Format("Switched to Rendering Video {0}", isMMv));
                    currentJob.localProgress.isRenderingFinalVideo = isMMv;
                    if (isMMv && threadNum == 1)
                        line = line.Replace("PROGRESS:", "VIDEO THREAD:");
                    else
                        line = line.Replace("PROGRESS:", String.Format("THREAD {0}:", threadNum));
                }

            if (currentJob != null)
                currentJob.aeConsoleLog += line + "\n";
            UI.PrintToAEConsole(line);
        }

        /// <summary>
        /// Runs on a background thread and does nothing when no job is active, the executable for
        /// the job's AE version is missing, or a process with that name is already running; errors
        /// are only logged.
        /// </summary>
        internal void launchAME()
        {
            if (currentJob == null)
                return;
            new System.Threading.Thread(() =>
            {
                try
                {
                    string amePath = AdobeTools.FindMediaEncoderExe(currentJob.bossInfoLocal.aeVersion);
                    if (System.IO.File.Exists(amePath))
                    {
                        if (Process.GetProcessesByName("Adobe Media Encoder").Count() > 0)
                        {
                            log.add("Adobe Media Encoder is already running");
                            return;
                        }

                        log.add("Launching Adobe Media Encoder - " + amePath);
                        Process p = new Process();
                        p.StartInfo.FileName = amePath;
                        p.Start();
                    }
                    else
                    {
                        log.add("Adobe Media Encoder Couldn't be found - " + amePath);
                    }
                }
                catch (Exception e)
                {
                    log.add(e, "Launching AME");
                }
            }).Start();
        }

        /// <summary>
        /// Starts at most one checker at a time, and only if renders are listed and AME has not
        /// been running for more than 45 s. The checker removes listed jobs that no longer need AME
        /// and starts a video render process for the rest. It then polls for up to about five
        /// minutes and finally clears ameThread so a later call can start a new checker.
        /// </summary>
        private void startTimedAMECheck()
        {
            if (ameThread != null)
                return;
            if (ameRenders.Count == 0)
                return;

            if (DateTimeTools.SecsProcessHasBeenRunning("Adobe Media Encoder") > 45)
                return;
            log.add("Started AME checker");
            ameThread = new Thread(() =>
            {
                int attempts = 1;
                log.add($"Checking for unfinished AME renders. Listed: {ameRenders.Count} Attempt:{attempts}");
                for (int i = 0; i < ameRenders.Count; i++)
                {
                    Thread.Sleep(1000);
                    RenderJob renderJob = ameRenders[i];
                    log.add("Checking for AME activity on " + renderJob.getName());
                    // ReSharper disable once JoinDeclarationAndInitializer
                    bool remove;
                    remove = false;
                    // A job stays listed only while its finalVideoProcessing is 1 and AME has not
                    // already rendered it.
                    if (!(renderJob.bossInfoLocal.finalVideoProcessing == 1))
                        remove = true;
                    if (!remove)
                        if (AdobeTools.WasRenderFileRenderedInAME(renderJob))
                        {
                            log.add(renderJob.getName() + " was rendered in AME. Removing.");
                            remove = true;
                        }

                    if (remove)
                    {
                        // Stepping i back after RemoveAt keeps the next element, which shifts into
                        // index i, from being skipped.
                        ameRenders.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        Log("Creating Process to Render Negotiated Videos", Logger.print_renderStartInfo);
                        renderJob.wasPutInAmeAgain = true;
                        // The new process comes from currentJob's factory, not from the listed
                        // job's.
                        RenderProcess videoProcess = currentJob.getNewRenderProcess(1, true, false, false, false);
                        videoProcess.Start();
                    }
                }

                // Up to 300 one-second sleeps, ending early when the app is exiting or the list
                // empties.
                for (int i = 0; i < 300; i++)
                {
                    if (Exiting || ameRenders.Count == 0)
                        //if Boss is Exiting, or there are no more items in AME list, stop asking for AME activity.
                    {
                        log.add("Stopping Asleep AME Checker");
                        break;
                    }
                    Thread.Sleep(1000);
                }

                ameThread = null;
            });
            ameThread.Start();
        }

        /// <summary>
        /// Stores the policy on both the machine and the settings, then refreshes the machine
        /// status, and renegotiates videos only while this machine is rendering.
        /// </summary>
        private void setVideoPolicy(int newPolicy)
        {
            thisMachine.VideoRenderPolicy = newPolicy;
            settings.videoRenderPolicy = newPolicy;
            autoSetMachineStatus();
            log.add("NEG #4");
            if (thisMachineIsRendering())
                currentJob?.sendActionRenegotiateVideos();
        }

        /// <summary>
        /// Runs on a background thread, polls every second until the sender reports its files
        /// ready, then uploads them; license fields are sent blank when no active license exists.
        /// </summary>
        internal void uploadSupportFiles(string ticket, bool includeBossFiles)
        {
            new System.Threading.Thread(() =>
            {
                Log("Sending Support Files for this machine...");
                SupportRequestSender sender = new SupportRequestSender(ticket, this, includeBossFiles);
                Log("   Compressing...");
                while (!sender.filesReady)
                    System.Threading.Thread.Sleep(1000);
                License lic = license?.getActiveLicense();
                string name = "";
                string email = "";
                string key = "";
                if (lic != null)
                {
                    name = lic.name;
                    email = lic.email;
                    key = lic.key;
                }

                Log("   Uploading...");
                sender.Send(name, email, "", key, "", includeBossFiles, "", true);
                Log("   Support Files Sent.");
            }).Start();
        }

        /// <summary>
        /// Returns a reason why the update check must wait, or null when it may run. Rendering
        /// always blocks. A forced check runs once the user has been idle longer than
        /// minutesBeforeForcing. Any activity within 10 minutes blocks. Otherwise it runs only if
        /// more than an hour has passed since the last check and either the install is older than
        /// MinHoursBetweenUpdates or the check is forced. Example: forced, threshold 30 and idle 45
        /// minutes gives null.
        /// </summary>
        private string CantCheckUpdatesBecause(double minutesBeforeForcing) {
            if (thisMachineIsRendering())
                return "is rendering";

            double timeSinceLastUserInteraction = (DateTime.Now - lastUserInteraction).TotalMinutes;

            if (forceCheckUpdate && timeSinceLastUserInteraction > minutesBeforeForcing)
                return null;
            if (timeSinceLastUserInteraction < 10)
                return "user interaction";

            double timeSinceInstalled = (DateTime.Now.ToUniversalTime() - Info.InstallDate).TotalHours;
            double timeSinceLastCheck = (DateTime.Now - lastCheckedForUpdate).TotalHours;
            if (timeSinceLastCheck > 1 ||
                (Info.MinHoursBetweenUpdates < 1 && timeSinceLastCheck > 24))
            {
                // The last-check figure uses integer division, so 2.57 hours is logged as 2.
                log.add($"Checking for Updates - Time since last update:{QuaviBex.DateTimeTools.SecondsToHumanReadable(3600 * timeSinceInstalled, 3)} - Time Since last check:{((int)(timeSinceLastCheck * 100)) / 100} Min Since Last User Interaction: {timeSinceLastUserInteraction}", Logger.print_debug_updates);
                if (timeSinceInstalled > Info.MinHoursBetweenUpdates || forceCheckUpdate)
                    return null;
            }

            return "default - didn't pass any test";
        }

        /// <summary>
        /// Points each job at the same file name inside newFolder. If a file is missing and
        /// warnings are not ignored, it returns (true, message) at once. Jobs earlier in the loop
        /// keep their new path, and the refresh and dictionary save are not reached. A full pass
        /// returns null.
        /// </summary>
        internal System.Tuple<bool, string> changeAepLocation(RenderJob[] items, string newFolder, bool addToDictionary, bool appliesToAllMachines, bool ignoreWarnings, bool sourceHasMacs) {
            foreach (RenderJob item in items) {
                string orifilename = QuaviBex.IO.FilenameOnly(item.bossInfoLocal.originalAepUri, false);
                string newpath = QuaviBex.IO.FileInFolder(newFolder, orifilename);
                if (!File.Exists(newpath)) {
                    if (ignoreWarnings) {
                        item.bossInfoLocal.aepFilepath = newpath;
                        item.autoDetectMissingAepAndSetStatus();
                    }
                    else {
                        string message = "Couldn't find aep project " + newpath + ". Are you sure you want to continue?";
                        if (items.Length > 1)
                            message += "\n\n(will ignore warning for all files)";
                        return new System.Tuple<bool, string>(true, message);
                    }
                }

                item.bossInfoLocal.aepFilepath = newpath;
                item.autoDetectMissingAepAndSetStatus();

                // Adds two folder mappings, one for the full folders and one for the roots
                // FindCommonPath returns, and only when both roots are non-blank. An empty machine
                // name is used when the mapping applies to all machines.
                if (addToDictionary) {
                    string dest1 = newFolder;
                    string ori1 = QuaviBex.IO.FolderOnly(item.bossInfoLocal.originalAepUri);

                    QuaviBex.IO.CommonPaths commonPaths = QuaviBex.IO.FindCommonPath(dest1, ori1);
                    string dest2 = commonPaths.Root1;
                    string ori2 = commonPaths.Root2;

                    if (!string.IsNullOrWhiteSpace(dest2) && !string.IsNullOrWhiteSpace(ori2)) {
                        string m = item.bossInfoLocal.sourceMachine;
                        if (appliesToAllMachines)
                            m = "";
                        FolderDictionary.addEntry(m, m, ori1, dest1, false, sourceHasMacs);
                        FolderDictionary.addEntry(m, m, ori2, dest2, false, sourceHasMacs);
                    }
                }

                // Outputs are reprocessed after the path change so they follow the new project
                // location.
                item.processRQIOutputs(true);
                item.populateOutputDictionary(false);
            }

            renderJobQueue.refreshAllFileLocations(includeAll: true);

            FolderDictionary.save();

            return null;
        }

        /// <summary>
        /// Each helper resolves a work-folder subdirectory by name and returns null if that fails.
        /// </summary>
        public DirectoryInfo getMachinesDir() => getWorkFolderDir(QuaviBex.IO.NormalizeCulture(SubfolderName_Machines));
        public DirectoryInfo getRenderJobsDir() => getWorkFolderDir(QuaviBex.IO.NormalizeCulture(SubfolderName_RenderItems));
        public DirectoryInfo getActionsDir() => getWorkFolderDir(QuaviBex.IO.NormalizeCulture(SubfolderName_Actions));

        /// <summary>
        /// Returns the service response, or null without sending when no active license with an
        /// email exists.
        /// </summary>
        internal string RequestEmailNotification(string body, string subject = "Render Boss Notification") {
            string email = license?.getActiveLicense()?.email;
            if (email == null) {
                Log("Can't send email notification. No license found.");
                return null;
            }

            string res = WebTools.RequestEmailNotification(email, subject, body, false);
            Log("Multi-Machine Assistant Email Notification. Response: " + res);

            return res;
        }

        /// <summary>
        /// Returns null and logs when the work-folder subdirectory cannot be resolved.
        /// </summary>
        public DirectoryInfo getWorkFolderDir(string subdir) {
            try {
                return QuaviBex.IO.GetSubdir(settings.workfolderInfo, QuaviBex.IO.NormalizeCulture(subdir));
            }
            catch (Exception e) {
                Logger.Add(e, "Getting Work Folder Subdir");
                return null;
            }
        }

        /// <summary>
        /// Each row of selectedItems holds a job name in column 0 and a status in column 1. Results
        /// are merged over all rows, so a single row can turn canRestartRender or canSkip off for
        /// the whole selection. An empty array returns null, and names with no matching job are
        /// skipped.
        /// </summary>
        internal FileQueueListMenuItems getFileQueueMenuItems(string[,] selectedItems) {
            if (selectedItems.Length == 0) {
                return null;
            }

            FileQueueListMenuItems output = new FileQueueListMenuItems();
            for (int i = 0; i < selectedItems.GetLength(0); i++) {
                RenderJob job = renderJobQueue.searchJobByName(selectedItems[i, 0]);
                if (job == null) {
                    continue;
                }

                FileInfo fi = job.file;

                if (job?.file != null)
                    fi = job.file;
                // Restart stays possible only when the job's file and its project file both exist.
                if (fi.Exists) {
                    output.bossFiles.Add(fi.FullName);
                    if (!File.Exists(job.bossInfoLocal.aepFilepath))
                        output.canRestartRender = false;
                }
                else {
                    output.canRestartRender = false;
                }

                string reports = settings.getActiveReportFolder();
                // The report is expected at <reports>\<this machine>\<job filename>.html; with no
                // report folder the path is null and nothing is added.
                string report = reports == null ? null : IO.FileInFolder(reports, Tools.ThisMachineName(true) + "\\" + ReportManager.GetJobFilename(job) + ".html");
                if (File.Exists(report))
                    output.reportFiles.Add(report);

                if (!string.IsNullOrWhiteSpace(job?.bossInfoLocal?.aepFilepath)) {
                    try {
                        FileInfo aep = new FileInfo(job.bossInfoLocal.aepFilepath);
                        if (aep.Exists)
                            output.aepFiles.Add(aep.Directory.FullName);
                        foreach (AERenderQueueItem rqi in job.bossInfoLocal.renderQueueItems) {
                            foreach (AERenderOutput rox in rqi.outputs) {
                                FileInfo outFile = new FileInfo(QuaviBex.IO.UriToLocalPath(rox.filepath));
                                DirectoryInfo outDir = outFile.Directory;
                                // Outputs of multi-machine sequences are left out of the file and
                                // folder lists.
                                if (!rqi.isMultimachineSeq) {
                                    if (outFile.Exists)
                                        output.outputFiles.Add(outFile.FullName);
                                    if (outDir.Exists)
                                        output.outputFolders.Add(outDir.FullName);
                                }
                            }
                        }
                    }
                    catch (Exception ex) {
                        // A malformed project or output path only logs; the other menu data for
                        // that job is kept.
                        log.add(ex, "Possibly invalid path: " + job.bossInfoLocal.aepFilepath);
                    }
                }

                try {
                    // A "Pending" row disables restart and any other status disables skip, so a
                    // mixed selection disables both; a null status is ignored.
                    if (selectedItems[i, 1].StartsWith("Pending"))
                        output.canRestartRender = false;
                    if (!selectedItems[i, 1].StartsWith("Pending"))
                        output.canSkip = false;
                }
                catch (NullReferenceException) { }
            }

            return output;
        }
    }
}
