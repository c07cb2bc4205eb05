/*
 * Checks on disk whether the outputs of a render job's queue items exist and look complete, and
 * keeps the outcome in memory and, when useFile is set, in a per-machine JSON file beside the job
 * file. The constructor loads earlier results from that file. analyze walks the parent's queue
 * items and their outputs, expanding frame-numbered image sequence paths into one path per frame.
 * It inspects each file's existence, size, lock state and write time, then stores the tallies in
 * results and saves them. results and the two counters are the state shared by load, save, reset
 * and analyze; reset clears them without touching the file.
 */
namespace RenderBoss
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class RenderOutputAnalyzer : SelfLogging
    {
        private RenderJob parent;
        /// <summary>
        /// Built from the job file's full name plus this machine's name, e.g. scene.aep on machine
        /// R1 gives scene.aep.R1.outputResults, so each machine reads and writes its own results
        /// file.
        /// </summary>
        private string filepath
        {
            get
            {
                return parent?.file?.FullName + "." + Environment.MachineName + ".outputResults";
            }
        }
        /// <summary>
        /// When false, the constructor does not load and analyze does not save; the analyzer then
        /// works purely in memory.
        /// </summary>
        private bool useFile = true;
        /// <summary>
        /// Changed by analyze only when affectRenderObject is true, and written to and read back
        /// from the results file together with results.
        /// </summary>
        public int errorsReportedByAe = 0;
        public int warningsReportedByAe = 0;
        public OutputFileCountResult results = null;

        public RenderOutputAnalyzer(RenderJob parent, bool useFile = true)
        {
            this.parent = parent;
            this.useFile = useFile;
            if (useFile)
                load();
        }

        /// <summary>
        /// Clears only the in-memory state; the results file keeps the old values until the next
        /// save overwrites it.
        /// </summary>
        internal void reset()
        {
            results = null;
            errorsReportedByAe = 0;
            warningsReportedByAe = 0;
        }

        internal void save()
        {
            // Serializes the whole object as a single JSON line; load takes back only results and
            // the two counters from it.
            string s = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            QuaviBex.IO.TryWriteLinesToFile(filepath, new string[] { s });
        }

        internal void load()
        {
            try
            {
                FileInfo file = new FileInfo(filepath);
                // A missing, unreadable or empty file leaves the current values unchanged.
                if (!file.Exists) return;

                string[] lines = QuaviBex.IO.TryReadFileLines(file.FullName);
                if (lines == null) return;
                if (lines.Length == 0) return;

                // Lines are rejoined before parsing; a parse failure throws before any assignment
                // below, so the catch logs it and the current values stay as they were.
                string json = String.Join(Environment.NewLine, lines);
                RenderOutputAnalyzer roa = Newtonsoft.Json.JsonConvert.DeserializeObject<RenderOutputAnalyzer>(json);

                // Only these three values are copied from the temporary instance; this instance
                // keeps its own parent and useFile.
                this.results = roa.results;
                this.errorsReportedByAe = roa.errorsReportedByAe;
                this.warningsReportedByAe = roa.warningsReportedByAe;
            }
            catch (Exception ex)
            {
                LogError(ex, "Loading RenderOutputAnalyzer for file " + this.filepath);
            }
        }

        /// <summary>
        /// startFrame is a frame offset counted across all queue items in order, maxFrames caps how
        /// many sequence frames are listed, and itemsToCheck keeps only items whose
        /// matchingVideoRqi it contains; returns null when there is no parent.
        /// </summary>
        public OutputFileCountResult analyze(int startFrame = 0, int maxFrames = -1,
            AERenderQueueItem[] itemsToCheck = null,
            bool affectRenderObject = false, bool deleteUnfinished = false,
            bool deleteAllFrames = false, bool deleteContainingFolder = false,
            bool includeNonMMImageSequences = false, long maxFramesToCheck = -1,
            int framesToDelete = -1)
        {

            if (parent == null) return null;
            OutputFileCountResult ofcr = new OutputFileCountResult();
            Stopwatch sw = Stopwatch.StartNew();
            // Snapshot taken before any change; the adjustments below compare against it, so when
            // it starts at zero every bad or missing frame adds one.
            int wasOld_ErrorsReported = errorsReportedByAe;
            int counterMissed = 0;
            int counterChecked = 0;
            int videosCheckedSoFar = 0;
            int totalFramesCheckedSoFar = 0;
            int itemsAlreadyCheckedInPastRequest = 0;
            for (int i = 0; i < parent.renderQueueItems.Count; i++)
            {
                AERenderQueueItem rqi = parent.renderQueueItems[i];
                totalFramesCheckedSoFar += (int)rqi.durationFrames;
                // Items that end before startFrame are skipped whole, e.g. durations 100 and 100
                // with startFrame 150: the first item gives a running total of 100, is skipped,
                // and adds 100 to the skipped count.
                if (startFrame > totalFramesCheckedSoFar)
                {
                    itemsAlreadyCheckedInPastRequest += (int)rqi.durationFrames;
                    continue;
                }
                if (itemsToCheck != null)
                    if (!itemsToCheck.Contains(rqi.matchingVideoRqi))
                    {
                        itemsAlreadyCheckedInPastRequest += (int)rqi.durationFrames;
                        continue;
                    }
                int framesSkippedInThisItem = 0;
                if (startFrame > 0 && videosCheckedSoFar < startFrame)
                {
                    // Continuing that example, the second item gets 150 - 100 = 50 frames skipped
                    // at its start.
                    framesSkippedInThisItem = startFrame - itemsAlreadyCheckedInPastRequest;
                    if (framesSkippedInThisItem < 0) framesSkippedInThisItem = 0;
                }
                videosCheckedSoFar += (int)rqi.durationFrames;

                for (int j = 0; j < rqi.outputs.Length; j++)
                {
                    AERenderOutput ao = rqi.outputs[j];
                    List<AEFrame> filepaths = new List<AEFrame>();
                    string ffs = QuaviBex.IO.UriToLocalPath(ao.filepath);
                    if (ao.equivalentLocalFilepath != null)
                        if (ao.equivalentLocalFilepath.Trim().Length > 0)
                            ffs = ao.equivalentLocalFilepath;
                    // The local equivalent path, when non-blank, replaces the converted URI;
                    // escaped brackets are restored so the placeholder pattern below can match.
                    ffs = ffs.Replace("%5B", "[").Replace("%5D", "]");
                    Log("   Analyzing " + ffs, Logger.print_debug_outputAnalysis);


                    // A bracketed run of one or more hashes, such as [####], marks an image
                    // sequence; a path without it is treated as a single video file.
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"\[#{1,}\]");

                    Match m = regex.Match(ffs);
                    bool isVideoOutput = !m.Success;

                    if (isVideoOutput)
                    {
                        filepaths.Add(new AEFrame { filepath = ffs });
                        ofcr.totalVideos++;
                    }
                    else
                    {
                        AEFrame frame = new AEFrame { rqi = rqi, output = ao };
                        // Pad width is the number of hashes, e.g. [####] has length 6 and gives
                        // 4-digit frame numbers like 0007.
                        int pad = m.Length - 2;
                        if (pad > 0)
                        {
                            long end = rqi.durationFrames - framesSkippedInThisItem;
                            long frameNumber = rqi.startFrame + framesSkippedInThisItem;
                            long lastFrame = rqi.endFrame;
                            // With nothing skipped, the range is widened by one frame on each side
                            // so a frame just before startFrame and trailing frames can be probed.
                            if (framesSkippedInThisItem == 0)
                            {
                                frameNumber--;
                                lastFrame++;
                            }
                            for (long k = frameNumber; k <= lastFrame; k++)
                            {

                                string currentFrame = (k.ToString() ?? "").PadLeft(pad, '0');
                                string newfilepath = ffs.Replace(m.Value, currentFrame);
                                bool shouldAdd = false;
                                // The frame before startFrame is listed only if its file exists;
                                // frames below endFrame are always listed; frames from endFrame on
                                // are listed only while fewer than end paths are held, e.g. start
                                // 0, end 10, duration 10: frames 0 to 9 fill the list and frame 10
                                // is dropped.
                                if (k == rqi.startFrame - 1)
                                {
                                    if (File.Exists(newfilepath)) shouldAdd = true;
                                }
                                else if (k < rqi.endFrame) shouldAdd = true;
                                else
                                {
                                    if (filepaths.Count < end)
                                        shouldAdd = true;
                                }
                                if (shouldAdd)
                                {
                                    // Frames from earlier processed items plus frames listed for
                                    // this output, minus videos counted; reaching maxFrames stops
                                    // only this output's frame loop.
                                    if (maxFrames >= 0 && videosCheckedSoFar - (int)rqi.durationFrames + filepaths.Count - ofcr.totalVideos >= maxFrames)
                                    {
                                        break;
                                    }
                                    frame = new AEFrame { rqi = rqi, output = ao };
                                    frame.number = k;
                                    frame.filepath = newfilepath;
                                    filepaths.Add(frame);
                                }
                            }
                        }
                        ofcr.totalFrames += filepaths.Count;
                    }
                    long sizeSum = 0;
                    bool isVPLocal = (rqi.finalRenderMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
                    // Overwritten for each output, so the result reflects the last output
                    // analyzed.
                    ofcr.finishedInThisMachine = isVPLocal;

                    // File checks run only when finalVideoProcessing is 0; otherwise the paths are
                    // counted but nothing is found, missed or sized.
                    if (parent.bossInfoLocal.finalVideoProcessing == 0)
                    {
                        for (int u = 0; u < filepaths.Count; u++)
                        {
                            AEFrame frame = filepaths[u];
                            string filepath = filepaths[u].filepath;
                            Log("     Checking " + filepath);
                            counterChecked++;
                            FileInfo file = new FileInfo(filepath);
                            if (file.Exists)
                            {
                                if (isVideoOutput)
                                    ofcr.videosFound++;
                                else
                                    ofcr.framesFound++;
                                sizeSum += file.Length;
                                if (!isVideoOutput)
                                {
                                    // Running mean over existing frames, e.g. mean 100 over 1
                                    // sample plus a 200-byte file gives (100*1+200)/2 = 150.
                                    ofcr.averageFrameFileSize =
                                        (ofcr.averageFrameFileSize * ofcr.averageSamples + file.Length) / (ofcr.averageSamples + 1);
                                    ofcr.averageSamples++;
                                }

                                DateTime renderStartedDate = parent.currentStatus.timeStarted;
                                DateTime renderFinishedDate = file.LastWriteTime;
                                int compareDates = renderFinishedDate.CompareTo(renderStartedDate);
                                // A frame is good when written at or after the job started (or
                                // existing frames are skipped) and it is over 10 bytes; a locked
                                // file passes the size test at any size.
                                bool isOk = (compareDates >= 0 || rqi.skipExistingFrames) && (file.Length > 10 || QuaviBex.IO.IsFileLocked(filepath));
                                string extra = "Good: " + isOk + " Exists:" + File.Exists(filepath) + " Output:" + renderFinishedDate.ToString() + " Render:" + renderStartedDate.ToString() + "  result:" + compareDates + "  Size: " + file.Length + " Skip:" + rqi.skipExistingFrames;
                                Log("       " + extra);

                                // ERRORS List            
                                if (isVPLocal || parent.isLastMachineRendering)
                                {
                                    string ss = QuaviBex.IO.FilenameOnly(ffs);
                                    if (!isOk)
                                    {
                                        Log("       Error on file " + filepath + "  " + extra, Logger.print_outputAnalysis);
                                        ofcr.framesWithErrors.Add(filepaths[u]);
                                    }
                                    // Under 10 bytes counts as unfinished; otherwise a file below
                                    // a tenth of the mean size so far, this file included, counts
                                    // as abnormal.
                                    if (file.Length < 10)
                                    {
                                        ofcr.framesUnfinished.Add(filepaths[u]);
                                    }
                                    else if (file.Length < ofcr.averageFrameFileSize / 10)
                                    {
                                        ofcr.framesOfAbnormalSize.Add(filepaths[u]);
                                    }

                                    if (compareDates < 0)
                                    {
                                        ofcr.framesWithWrongDate.Add(filepaths[u]);
                                    }
                                    if (affectRenderObject)
                                    {
                                        // Starting from zero each bad frame adds one; starting
                                        // above zero each good frame subtracts one unless existing
                                        // frames are skipped.
                                        if (!isOk && wasOld_ErrorsReported == 0) errorsReportedByAe++;
                                        if (isOk && wasOld_ErrorsReported > 0 && !rqi.skipExistingFrames) errorsReportedByAe--;
                                    }
                                }
                            }
                            else
                            {
                                if (isVideoOutput)
                                {
                                    // A missing video records its output object; a missing frame
                                    // records the frame, is not limited to the final machine, and
                                    // counts as an error.
                                    ofcr.videosMissing.Add(ao);
                                }
                                else
                                {
                                    Log("     Doesn't exist");
                                    ofcr.framesMissing.Add(filepaths[u]);
                                    counterMissed++;
                                    if (affectRenderObject)
                                    {
                                        if (wasOld_ErrorsReported == 0) errorsReportedByAe++;
                                    }
                                }
                            }
                        }
                    }
                    if (affectRenderObject)
                    {
                        // framesWithErrors spans every item analyzed so far in this call, so this
                        // flag is set on this item if any earlier one had errors.
                        rqi.errorsInFiles = (ofcr.framesWithErrors.Count > 0);
                    }

                    // Bytes go to the final-render total when the item has no matching video item,
                    // else to the frame total.
                    if (rqi.matchingVideoRqi == null) ofcr.finalRendersTotalSize += sizeSum;
                    else ofcr.framesTotalSize += sizeSum;

                    Log("File: " + QuaviBex.IO.FilenameOnly(ao.filepath) + "  Machine: " + rqi.finalRenderMachine);
                }

            }
            ofcr._millisTakenToCalculate = sw.ElapsedMilliseconds;
            // The result is kept on the instance even when useFile is false; it is saved only when
            // useFile is true.
            this.results = ofcr;
            if (this.useFile) this.save();
            return ofcr;
        }
    }
}
