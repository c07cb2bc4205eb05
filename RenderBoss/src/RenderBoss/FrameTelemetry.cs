/*
 * Collects per-frame snapshots for a render job and writes them out as JSON.
 * AddSnapshot_SortedByThreadCount keeps every snapshot and groups it by rendering thread count.
 * AddSnapshot_SortedByRqi groups a snapshot by render queue item and keeps a running mean over
 * video frames. export writes the job name, machine, core count, the per-thread-count stats and
 * all samples to a file whose name carries a timestamp. Files go either to the shared folder or to
 * the private one. Share sends only the shared folder's files and, when asked, deletes the ones
 * whose reply does not start with an error prefix.
 */
using Newtonsoft.Json;
using QuaviBex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenderBoss
{
    /// <summary>
    /// Frame times of a job: every sample, stats per thread count (read by BossAI) and per render queue item (for the ETA).
    /// Exported at the end of a render to the telemetry folder, from which Share sends the files.
    /// </summary>
    public class FrameTelemetry : SelfLogging
    {
        /// <summary>
        /// Each access builds a new DirectoryInfo, so the Exists check in Share reflects the folder
        /// as it is at that moment.
        /// </summary>
        public static DirectoryInfo Folder => new DirectoryInfo(IO.GetFilepathInAppFolder("Telemetry"));
        private static DirectoryInfo PrivateFolder => new DirectoryInfo(IO.GetFilepathInAppFolder("Telemetry Private"));

        private readonly RenderJob job;
        /// <summary>
        /// Only AddSnapshot_SortedByThreadCount fills this list. Snapshots added only by render
        /// queue item never cause a file to be exported.
        /// </summary>
        public List<FrameTelemetrySnapshot> AllSamples = new List<FrameTelemetrySnapshot>();
        public FrameTelemetrySnapshot lastSnap = null;
        internal Dictionary<int, FrameGroupStats> StatsPerThreadCount = new Dictionary<int, FrameGroupStats>();
        internal Dictionary<int, FrameGroupStats> StatsPerRqi = new Dictionary<int, FrameGroupStats>();
        public long averageMillisPerVideoFrame = 0;
        /// <summary>
        /// This counts the samples in the running mean above. For example, a mean of 100 over 2
        /// frames and a new frame of 130 gives (200 + 130) / 3 = 110, with the remainder truncated.
        /// </summary>
        private long videoFramesSampled = 0;

        public FrameTelemetry(RenderJob job)
        {
            this.job = job;
        }

        public void AddSnapshot_SortedByThreadCount(FrameTelemetrySnapshot snap)
        {
            if (snap == null) return;
            AllSamples.Add(snap);
            lastSnap = snap;
            getStats(StatsPerThreadCount, snap.RenderingThreadCount).addSample(snap);
        }

        public void AddSnapshot_SortedByRqi(FrameTelemetrySnapshot snap)
        {
            if (snap == null) return;
            // Rqi is excluded from JSON, so its index is copied into RqIndex to keep the grouping
            // key in the exported sample.
            if (snap.Rqi != null) snap.RqIndex = snap.Rqi.rqIndex;
            getStats(StatsPerRqi, snap.RqIndex).addSample(snap);
            if (snap.Rqi != null && snap.Rqi.renderingVideo)
            {
                averageMillisPerVideoFrame = (averageMillisPerVideoFrame * videoFramesSampled + snap.MillisPerFrame) / (videoFramesSampled + 1);
                videoFramesSampled++;
            }
        }

        /// <summary>
        /// Average millis per frame of the render queue item of the snapshot (0 when it has no samples yet).
        /// </summary>
        public long getRqiAverageMillis(FrameTelemetrySnapshot snap)
        {
            if (snap == null) return 0;
            // The live render queue item's index is preferred. RqIndex is used only when Rqi is
            // null.
            return StatsPerRqi.TryGetValue(snap.Rqi?.rqIndex ?? snap.RqIndex, out FrameGroupStats stats) ? stats.averageMillisPerFrame : 0;
        }

        private static FrameGroupStats getStats(Dictionary<int, FrameGroupStats> dict, int id)
        {
            // A group is created the first time its key is seen.
            if (!dict.TryGetValue(id, out FrameGroupStats stats))
            {
                stats = new FrameGroupStats(id);
                dict[id] = stats;
            }
            return stats;
        }

        public void exportAndShare()
        {
            // Share sends every file in the folder, so older files that failed to send earlier are
            // retried here too.
            if (export(Folder) != null)
                Share(job?.boss?.getActiveLicense()?.key, true);
        }

        public void exportPrivately()
        {
            export(PrivateFolder);
        }

        private string export(DirectoryInfo dir)
        {
            // With no samples, no file is written and null is returned, so exportAndShare skips
            // sharing.
            if (AllSamples.Count == 0) return null;
            try
            {
                IO.CreateAllDirs(dir);
                // Any character that is not a word character or a hyphen becomes '_'. For example,
                // 'Shot 01.aep' becomes 'Shot_01_aep'.
                string name = Regex.Replace(job?.getName() ?? "render", @"[^\w\-]", "_");
                string filepath = IO.FileInFolder(dir.FullName, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                var data = new
                {
                    job = job?.getName(),
                    machine = Environment.MachineName,
                    cpuCores = PerformanceData.CpuCoreCount,
                    averageMillisPerVideoFrame,
                    statsPerThreadCount = StatsPerThreadCount.Values.Select(s => new { threads = s.id, samples = s.samples.Count, s.averageMillisPerFrame, s.medianMillisPerFrame, s.standardDeviation }),
                    samples = AllSamples
                };
                File.WriteAllText(filepath, JsonConvert.SerializeObject(data));
                return filepath;
            }
            catch (Exception e)
            {
                LogError(e, "Exporting frame telemetry to " + dir?.FullName);
                return null;
            }
        }

        /// <summary>
        /// Sends every file of the telemetry folder through the web log; with deleteSharedFiles, the files sent are deleted.
        /// </summary>
        public static void Share(string licenseKey, bool deleteSharedFiles)
        {
            // Without a telemetry folder there is nothing to send.
            if (!Folder.Exists) return;
            foreach (FileInfo file in Folder.GetFiles("*.json"))
            {
                try
                {
                    var sender = new WebLogSender()
                    {
                        category = WebLogSender.CATEGORY_STATISTICS,
                        type = licenseKey,
                        type_description = "Frame Telemetry",
                        id = Environment.MachineName,
                        id_name = file.Name,
                        content = JsonConvert.DeserializeObject(File.ReadAllText(file.FullName))
                    };
                    string reply = sender.Send() as string;
                    // A null reply, or one starting with one of the listed error texts, counts as
                    // not sent, and the file stays for a later share.
                    bool sent = reply != null && !Regex.IsMatch(reply, "^((Web)?Exception in sendRequest|JSON Reader Error)");
                    Logger.Add($"Telemetry file {file.Name} shared: {sent}", nameof(FrameTelemetry), false);
                    if (sent && deleteSharedFiles) IO.TryDeleteFile(file.FullName);
                }
                catch (Exception e)
                {
                    // The error is caught per file, so one unreadable or unsendable file does not
                    // stop the rest.
                    LogError(e, "Sharing telemetry file " + file.Name);
                }
            }
        }
    }
}
