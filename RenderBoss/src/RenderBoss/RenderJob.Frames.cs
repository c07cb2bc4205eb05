using QuaviBex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenderBoss
{
    /// <summary>
    /// Render queue items, outputs and frames of a job; its progress, telemetry and video distribution.
    /// An image sequence output is 'name[####].ext' (frame numbers padded to the number of '#'); any other output is a video.
    /// Multi-machine frames ('isMultimachineSeq' items) are written to 'VIDEO_BossTMP_/' beside the video they make.
    /// </summary>
    public partial class RenderJob
    {
        internal const string TEMP_FRAMES_KEYWORD = "_BossTMP_";
        private static readonly Regex FramePattern = new Regex(@"\[#+\]");

        #region Frames/outputs
        public OutputFileCountResult fileCountResult = null;
        public bool framesWereCopiedOut = false;
        public bool cleanupPending = false;
        public long VideoFramesToRender = 0;
        public long tempFramesTotalFileSize = 0;
        public long totalPixels = 0;
        public long RenderedFrames = 0; // frames finished, counted in render order over all render queue items
        private Dictionary<string, AERenderQueueItem> outputDictionary = null;

        public long FramesMM => getRQIs().Where(r => r.isMultimachineSeq).Sum(r => r.durationFrames);
        public long FramesImg => getRQIs().Where(r => !r.isMultimachineSeq && !r.hasVideoOutputs).Sum(r => r.durationFrames);
        public long FramesVid => getRQIs().Where(r => !r.isMultimachineSeq && r.hasVideoOutputs).Sum(r => r.durationFrames);

        private static bool isImageSequence(string path) => path != null && FramePattern.IsMatch(path);

        private static string getLocalOutputPath(AERenderOutput output)
        {
            if (!string.IsNullOrWhiteSpace(output.equivalentLocalFilepath)) return output.equivalentLocalFilepath;
            return IO.UriToLocalPath(output.filepath)?.Replace("%5B", "[").Replace("%5D", "]");
        }

        /// <summary>
        /// Links each output to its item, finds its local path (through the Folder Dictionary when its folder is not here)
        /// and marks the items that have video outputs.
        /// </summary>
        /// <param name="refreshLocalPaths">look up the local paths again (e.g. after the Folder Dictionary changed)</param>
        public void processRQIOutputs(bool refreshLocalPaths)
        {
            foreach (AERenderQueueItem rqi in renderQueueItems)
            {
                if (rqi.outputs == null) rqi.outputs = new AERenderOutput[0];
                for (int i = 0; i < rqi.outputs.Length; i++)
                {
                    AERenderOutput output = rqi.outputs[i];
                    output.parent = rqi;
                    if (output.index == 0) output.index = i + 1;
                    if (string.IsNullOrWhiteSpace(output.filepath) || (!refreshLocalPaths && output.equivalentLocalFilepath != null)) continue;
                    string local = IO.UriToLocalPath(output.filepath);
                    output.equivalentLocalFilepath = Directory.Exists(Path.GetDirectoryName(local) ?? "") ? null
                        : RenderBoss.FolderDictionary.findLocalEquivalentInDictionary(output.filepath, bossInfoLocal?.sourceMachine ?? "");
                }
                rqi.hasVideoOutputs = rqi.outputs.Any(o => !isImageSequence(getLocalOutputPath(o)));
            }
        }

        /// <summary>
        /// Indexes the items by output file and matches each multi-machine frames output ('VIDEO_BossTMP_/...') with its video.
        /// </summary>
        /// <param name="onlyIfEmpty">keep the index if it was already made</param>
        public void populateOutputDictionary(bool onlyIfEmpty)
        {
            if (onlyIfEmpty && outputDictionary != null) return;
            var dict = new Dictionary<string, AERenderQueueItem>(StringComparer.OrdinalIgnoreCase);
            var videos = new Dictionary<string, AERenderOutput>(StringComparer.OrdinalIgnoreCase);
            foreach (AERenderQueueItem rqi in renderQueueItems)
                foreach (AERenderOutput output in rqi.outputs ?? new AERenderOutput[0])
                {
                    string local = getLocalOutputPath(output);
                    dict[local ?? ""] = rqi;
                    dict[output.filepath ?? ""] = rqi;
                    output.matchingVideoOutputFile = isImageSequence(local) ? string.Empty : local;
                    if (!isImageSequence(local)) videos[local ?? ""] = output;
                }
            foreach (AERenderQueueItem rqi in renderQueueItems)
                foreach (AERenderOutput output in rqi.outputs ?? new AERenderOutput[0])
                {
                    string local = getLocalOutputPath(output) ?? "";
                    int pos = local.IndexOf(TEMP_FRAMES_KEYWORD);
                    if (pos <= 0 || !isImageSequence(local) || !videos.TryGetValue(local.Substring(0, pos), out AERenderOutput video)) continue;
                    output.matchingVideoOutput = video;
                    output.matchingVideoOutputFile = getLocalOutputPath(video);
                    rqi.matchingVideoRqi = video.parent;
                    rqi.isMultimachineSeq = true;
                    if (video.parent != null) video.parent.matchingFramesRqi = rqi;
                }
            outputDictionary = dict;
        }

        private void ensureOutputsProcessed()
        {
            if (outputDictionary != null) return;
            processRQIOutputs(false);
            populateOutputDictionary(true);
        }

        /// <summary>
        /// Enabled render queue items in render order: as in the queue; with multimachinifyOnRender the frames first, then the videos.
        /// </summary>
        public List<AERenderQueueItem> getRQIs()
        {
            ensureOutputsProcessed();
            IEnumerable<AERenderQueueItem> rqis = renderQueueItems.Where(r => r.enabled);
            if (bossInfoLocal?.multimachinifyOnRender == true) rqis = rqis.OrderBy(r => r.hasVideoOutputs && !r.isMultimachineSeq);
            return rqis.ToList();
        }

        /// <summary>
        /// The items (in render order) that hold the frames up to lastFrame (counted over all items).
        /// </summary>
        public List<AERenderQueueItem> getRQIsUpToFrame(long lastFrame)
        {
            List<AERenderQueueItem> list = new List<AERenderQueueItem>();
            long before = 0;
            foreach (AERenderQueueItem rqi in getRQIs())
            {
                if (before >= lastFrame) break;
                list.Add(rqi);
                before += rqi.durationFrames;
            }
            return list;
        }

        public AERenderQueueItem getRenderQueueItemByIndex(int index)
        {
            return renderQueueItems.FirstOrDefault(r => r.rqIndex == index);
        }

        public AERenderQueueItem getRenderQueueItemByFilepath(string filepath)
        {
            if (string.IsNullOrWhiteSpace(filepath)) return null;
            ensureOutputsProcessed();
            if (outputDictionary.TryGetValue(filepath, out AERenderQueueItem rqi)) return rqi;
            outputDictionary.TryGetValue(IO.UriToLocalPath(filepath), out rqi);
            return rqi;
        }

        /// <summary>
        /// Items with video outputs (not multi-machine frames), the largest (in pixels) first.
        /// </summary>
        public AERenderQueueItem[] getVideosOutputsSortedByTotalPixels()
        {
            return getRQIs().Where(r => r.hasVideoOutputs && !r.isMultimachineSeq).OrderByDescending(r => r.totalPixels).ToArray();
        }

        public AERenderOutput[] getAllVideoOutputs()
        {
            return getRQIs().SelectMany(r => r.outputs).Where(o => !isImageSequence(getLocalOutputPath(o))).ToArray();
        }

        public void setCurrentOutput(AERenderQueueItem rqi)
        {
            currentRqi = rqi;
            Log($"{getName()} - Current output: #{rqi?.rqIndex} {rqi?.file}");
        }

        /// <summary>
        /// Folder of the multi-machine frames of an item ('VIDEO_BossTMP_'), whether it is the video's item or the frames' item.
        /// </summary>
        public DirectoryInfo GetTempFramesDirForOutputPath(AERenderQueueItem rqi)
        {
            string path = !string.IsNullOrWhiteSpace(rqi?.tempFramesPath) ? rqi.tempFramesPath : (rqi?.matchingFramesRqi?.file ?? rqi?.file);
            if (string.IsNullOrWhiteSpace(path)) return null;
            path = IO.UriToLocalPath(path);
            int pos = path.IndexOf(TEMP_FRAMES_KEYWORD);
            if (pos >= 0) return new DirectoryInfo(path.Substring(0, pos + TEMP_FRAMES_KEYWORD.Length));
            return isImageSequence(path) ? new FileInfo(path).Directory : new DirectoryInfo(path + TEMP_FRAMES_KEYWORD);
        }

        private static IEnumerable<AEFrame> getFrames(AERenderQueueItem rqi, AERenderOutput output)
        {
            string path = getLocalOutputPath(output);
            Match m = FramePattern.Match(path ?? "");
            if (!m.Success) yield break;
            for (long k = rqi.startFrame; k <= rqi.endFrame; k++)
                yield return new AEFrame { number = k, rqi = rqi, output = output, filepath = path.Replace(m.Value, k.ToString().PadLeft(m.Length - 2, '0')) };
        }

        /// <summary>
        /// Counts the frames (and videos) of the outputs. A frame of 10 bytes or less is unfinished (a placeholder of a thread
        /// still rendering it, or left by one that was closed). Updates tempFramesTotalFileSize when all items are checked.
        /// </summary>
        /// <param name="deleteUnfinished">delete the unfinished frames</param>
        /// <param name="deleteAllFrames">delete every frame found</param>
        /// <param name="deleteContainingFolder">delete the frames' folder when it is left empty</param>
        /// <param name="onlyMMFrames">only the multi-machine frames (not the image sequences that are final outputs)</param>
        /// <param name="checkVideos">count the videos too (found when newer than the render start and over 1 KB)</param>
        /// <param name="firstFrame">first frame to check (counted over all items in render order, from 1), -1 for all</param>
        /// <param name="lastFrame">last frame to check, -1 for all</param>
        /// <param name="itemsToCheck">only these items (null for all)</param>
        /// <param name="logResult">log the summary</param>
        public OutputFileCountResult checkAllFrames(bool deleteUnfinished = false, bool deleteAllFrames = false, bool deleteContainingFolder = false,
            bool onlyMMFrames = false, bool checkVideos = false, long firstFrame = -1, long lastFrame = -1,
            AERenderQueueItem[] itemsToCheck = null, bool logResult = false)
        {
            OutputFileCountResult result = new OutputFileCountResult();
            long before = 0, tempSize = 0;
            foreach (AERenderQueueItem rqi in getRQIs())
            {
                long rqiStart = before;
                before += rqi.durationFrames;
                if ((itemsToCheck != null && !itemsToCheck.Contains(rqi)) || (onlyMMFrames && !rqi.isMultimachineSeq)) continue;
                foreach (AERenderOutput output in rqi.outputs)
                {
                    if (!isImageSequence(getLocalOutputPath(output)))
                    {
                        if (!checkVideos) continue;
                        result.totalVideos++;
                        FileInfo video = new FileInfo(getLocalOutputPath(output));
                        if (video.Exists && video.Length > 1024 && video.LastWriteTime >= getTimeStarted()) result.videosFound++;
                        else result.videosMissing.Add(output);
                        continue;
                    }
                    foreach (AEFrame frame in getFrames(rqi, output))
                    {
                        long index = rqiStart + frame.number - rqi.startFrame + 1;
                        if ((firstFrame >= 0 && index < firstFrame) || (lastFrame >= 0 && index > lastFrame)) continue;
                        result.totalFrames++;
                        FileInfo fi = new FileInfo(frame.filepath);
                        if (!fi.Exists)
                        {
                            result.framesMissing.Add(frame);
                            continue;
                        }
                        result.framesFound++;
                        bool unfinished = fi.Length <= 10;
                        if (unfinished) result.framesUnfinished.Add(frame);
                        else
                        {
                            result.averageFrameFileSize = (result.averageFrameFileSize * result.averageSamples + fi.Length) / (result.averageSamples + 1);
                            result.averageSamples++;
                            if (rqi.isMultimachineSeq) result.framesTotalSize += fi.Length;
                            else result.finalRendersTotalSize += fi.Length;
                        }
                        if ((deleteAllFrames || (unfinished && deleteUnfinished)) && IO.TryDeleteFile(frame.filepath)) result.framesDeleted.Add(frame);
                        else if (rqi.isMultimachineSeq) tempSize += fi.Length;
                    }
                    if (!deleteContainingFolder) continue;
                    DirectoryInfo dir = new FileInfo(getLocalOutputPath(output)).Directory;
                    if (dir.Exists && !dir.EnumerateFileSystemInfos().Any()) IO.TryDeleteDir(dir, 3, 100);
                }
            }
            if (itemsToCheck == null) tempFramesTotalFileSize = tempSize;
            if (logResult) Log($"{getName()} - Frames checked: {result.getSummary(true)}");
            return result;
        }

        public OutputFileCountResult countUnfinishedFrames(bool deleteUnfinished)
        {
            return checkAllFrames(deleteUnfinished, checkVideos: true, logResult: true);
        }

        /// <summary>
        /// Counts the multi-machine frames of the videos this machine was assigned.
        /// </summary>
        public OutputFileCountResult countUnfinishedFramesForAssignedVideos()
        {
            AERenderQueueItem[] frameItems = videoDistributor.videosForThisMachine.Select(v => v.matchingFramesRqi).Where(r => r != null).ToArray();
            return checkAllFrames(itemsToCheck: frameItems, logResult: true);
        }

        public OutputFileCountResult deleteUnfinishedMMFrames()
        {
            return checkAllFrames(true, onlyMMFrames: true, logResult: true);
        }

        public OutputFileCountResult deleteAllMMFrames(bool deleteFolders)
        {
            return checkAllFrames(false, true, deleteFolders, true, logResult: true);
        }

        public void updateFileCount()
        {
            fileCountResult = checkAllFrames();
        }

        /// <summary>
        /// Pixels of the first 'frames' frames in render order (-1: the frames rendered so far, RenderedFrames).
        /// </summary>
        public long calculatePixelsRendered(int frames)
        {
            long framesLeft = frames < 0 ? RenderedFrames : frames;
            long pixels = 0;
            foreach (AERenderQueueItem rqi in getRQIs())
            {
                if (framesLeft <= 0) break;
                long n = Math.Min(framesLeft, rqi.durationFrames);
                pixels += n * rqi.frameWidth * rqi.frameHeight;
                framesLeft -= n;
            }
            return pixels;
        }

        public void calculateTotalPixels()
        {
            totalPixels = getRQIs().Sum(r => r.totalPixels);
        }

        /// <summary>
        /// Frames a job can share between threads and machines: image sequences that skip existing frames, and multi-machine frames.
        /// </summary>
        public long countTotalSkippableFrames()
        {
            return getRQIs().Where(r => (r.skipExistingFrames || r.isMultimachineSeq) && !r.hasVideoOutputs).Sum(r => r.durationFrames);
        }

        /// <summary>
        /// Frames finished up to a frame of an item: the frames of the items before it (in render order) plus 'frame'
        /// (the frame count After Effects reports, from 1); without it, the frames of the item found finished on disk.
        /// </summary>
        public long getTotalFramesFinishedByRQI(AERenderQueueItem rqi, long frame = -1)
        {
            if (rqi == null) return -1;
            long before = 0;
            foreach (AERenderQueueItem r in getRQIs())
            {
                if (r == rqi) break;
                before += r.durationFrames;
            }
            if (frame < 0)
            {
                OutputFileCountResult count = checkAllFrames(itemsToCheck: new[] { rqi });
                frame = count.totalFrames > 0 ? count.framesFound - count.framesUnfinished.Count : Math.Max(0, RenderedFrames - before);
            }
            return before + Math.Min(frame, rqi.durationFrames);
        }

        /// <summary>
        /// Estimate for the videos this machine renders from multi-machine frames:
        /// (millis per video frame, video frames left, millis left).
        /// </summary>
        public Tuple<int, long, long> calculateVideoMillisAndFrames()
        {
            long frames = 0, millis = 0;
            if (bossInfoLocal.multimachinifyOnRender && bossInfoLocal.finalVideoProcessing == 0 && _videoDistributor != null)
                foreach (AERenderQueueItem rqi in _videoDistributor.videosForThisMachine)
                {
                    if (rqi.cachedVideoMillis < 0) rqi.cachedVideoMillis = RenderBoss.VideoTelemetry.calculateMillisTimeFor((long)rqi.frameWidth * rqi.frameHeight, true);
                    frames += rqi.durationFrames;
                    millis += rqi.durationFrames * rqi.cachedVideoMillis;
                }
            int millisPerFrame = frames > 0 ? (int)(millis / frames) : 0;
            long framesLeft = Math.Max(0, frames - Math.Max(0, RenderedFrames - FramesMM - FramesImg));
            return new Tuple<int, long, long>(millisPerFrame, framesLeft, framesLeft * millisPerFrame);
        }

        /// <summary>
        /// Video output files (of this machine) that another program holds open.
        /// </summary>
        public List<string> checkLockedOutputs()
        {
            return getAllVideoOutputs().Select(getLocalOutputPath).Where(f => File.Exists(f) && IO.IsFileLocked(f)).Distinct().ToList();
        }

        public bool areAllOutputsFilesLocked()
        {
            var outputs = getRQIs().SelectMany(r => r.outputs).Select(getLocalOutputPath).ToList();
            return outputs.Count > 0 && outputs.All(f => !isImageSequence(f) && File.Exists(f) && IO.IsFileLocked(f));
        }

        /// <summary>
        /// Moves the finished multi-machine frames to the folder of the video they make. True if any frame was moved.
        /// </summary>
        public bool makeFramesVisible()
        {
            bool moved = false;
            foreach (AERenderQueueItem rqi in getRQIs().Where(r => r.isMultimachineSeq))
                foreach (AERenderOutput output in rqi.outputs.Where(o => !string.IsNullOrEmpty(o.matchingVideoOutputFile)))
                    foreach (AEFrame frame in getFrames(rqi, output))
                    {
                        FileInfo fi = new FileInfo(frame.filepath);
                        string destination = Path.Combine(Path.GetDirectoryName(output.matchingVideoOutputFile), fi.Name);
                        if (fi.Exists && fi.Length > 10 && !File.Exists(destination) && IO.TryMoveFile(fi.FullName, destination, false, 3, 100, false, false))
                            moved = true;
                    }
            if (moved) framesWereCopiedOut = true;
            return moved;
        }

        /// <summary>
        /// Copies the job's files (job, status, machine status, negotiation, output results) and its After Effects console
        /// to a folder of its own in ArchiveFolder.
        /// </summary>
        public void archiveFiles()
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(Path.Combine(ArchiveFolder.FullName, getName() + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")));
                IO.CreateAllDirs(dir);
                foreach (FileInfo fi in file.Directory.GetFiles(getName() + ".*"))
                    fi.CopyTo(Path.Combine(dir.FullName, fi.Name), true);
                File.WriteAllText(Path.Combine(dir.FullName, "AE Console.txt"), aeConsoleLog);
                Log($"Archived render info of {getName()} in {dir.FullName}");
            }
            catch (Exception e)
            {
                LogError(e, "Archiving render info of " + getName());
            }
        }

        public void IgnoreLogsFoldersFromDropbox()
        {
            string logs = AdobeTools.GetLogsFolderPath(this);
            if (logs != null && boss?.settings?.workFolderIsSyncedFolder == true) IO.IgnoreDropboxPath(logs);
        }

        public void setOutputDirsToIgnoreInSyncServices()
        {
            foreach (AERenderQueueItem rqi in getRQIs().Where(r => r.isMultimachineSeq))
            {
                DirectoryInfo dir = GetTempFramesDirForOutputPath(rqi);
                if (dir == null) continue;
                IO.IgnoreDropboxPath(dir.FullName);
                IO.AddEntriesToResilioSyncIgnoreFile(dir);
            }
        }
        #endregion

        #region Progress/telemetry
        public RenderProgressTracker localProgress = new RenderProgressTracker();
        public RenderProgressTracker globalProgress = null; // the most advanced progress reported by any machine rendering the job
        public List<string> analysisHtml = new List<string>();
        public string renderNotes = string.Empty;
        public bool noMachinesForVideoConversion = false, alreadyLaunchedVideoThread = false, isRenderingVideos = false;

        private FrameTelemetry _telemetry;
        private BossAI _bossAI;
        private RenderOutputAnalyzer _outputAnalysis;
        private VideoMachineDistributor _videoDistributor;
        public FrameTelemetry telemetry { get => _telemetry ?? (_telemetry = new FrameTelemetry(this)); set => _telemetry = value; }
        internal BossAI bossAI { get => _bossAI ?? (_bossAI = new BossAI(this, boss, boss?.settings?.bossAIProfile)); set => _bossAI = value; }
        public RenderOutputAnalyzer outputAnalysis { get => _outputAnalysis ?? (_outputAnalysis = new RenderOutputAnalyzer(this)); set => _outputAnalysis = value; }
        internal VideoMachineDistributor videoDistributor { get => _videoDistributor ?? (_videoDistributor = new VideoMachineDistributor(this)); set => _videoDistributor = value; }

        /// <summary>
        /// New progress (and telemetry) for a render that starts.
        /// </summary>
        public RenderProgressTracker resetProgress()
        {
            RenderedFrames = 0;
            localProgress = new RenderProgressTracker { jobName = getName() };
            globalProgress = localProgress;
            telemetry = new FrameTelemetry(this);
            return localProgress;
        }

        /// <summary>
        /// Sends this machine's progress to the machines online (this one included, which keeps it as globalProgress if it is the most advanced).
        /// </summary>
        public void updateProgress()
        {
            localProgress.jobName = getName();
            localProgress.RenderedFrames = RenderedFrames;
            localProgress.stopped = stopped;
            localProgress.stoppedByUser = stoppedByUser;
            try
            {
                List<RenderMachine> targets = boss?.machineList?.FilterMachines(removeOffline: true);
                if (targets != null && targets.Count > 0)
                    boss.addCommandToQueueAndSend(boss.createCommandToSend(targets, CommandType.RenderProgress, JsonConvert.SerializeObject(localProgress)));
            }
            catch (Exception e)
            {
                LogError(e, "Sending progress of " + getName());
            }
            onProgressChange?.Invoke(this);
        }

        public void updateProgressFromProgressTracker(RenderProgressTracker progress)
        {
            if (progress == null) return;
            if (globalProgress == null || progress.RenderedFrames >= globalProgress.RenderedFrames || progress.finished)
                globalProgress = progress;
            onProgressChange?.Invoke(this);
        }

        /// <summary>
        /// Reads the video assignments (and the head machine computes them) for the videos this machine renders.
        /// </summary>
        public void processVideoRenderAssignments(bool force)
        {
            videoDistributor.execute(force);
        }

        public void releaseVideoDistributor()
        {
            _videoDistributor?.releaseVideoStream();
        }

        public void sendActionRenegotiateVideos()
        {
            boss?.sendActionToAllMachines(ActionDictionary.RenegotiateVideoRenders + ";" + getName());
        }

        /// <summary>
        /// Clears what marks a render as finished, so the job can render again.
        /// </summary>
        public void resetCompletionMarkers()
        {
            finished = false;
            finishing = false;
            sentToAme = false;
            restartedForMissingFrames = false;
            restartedForMissingVideos = false;
            alreadyLaunchedVideoThread = false;
            noMachinesForVideoConversion = false;
            isRenderingVideos = false;
            announcedThreadStuck = false;
        }

        public void resetErrorsAndWarnings()
        {
            linesWithErrors.Clear();
            linesWithWarnings.Clear();
            lines_MissingEffectWarnings.Clear();
            outputAnalysis.reset();
            softErrors = false;
            missingFonts = false;
            missingFootage = null;
            aeConsoleLog = string.Empty;
            renderNotes = string.Empty;
            analysisHtml.Clear();
        }
        #endregion
    }
}
