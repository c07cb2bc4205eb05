/*
 * FrameGroupStats collects frame-time samples for one thread count and derives extremes, an
 * average, a median, and a standard deviation over the most recent samples. BossAI reads the
 * current job's telemetry, which is grouped into these stats by rendering thread count. Each
 * recalculateAll call checks that enough steady samples exist, marks which neighbouring thread
 * counts are faster, and picks a target within profile.maxThreads and maxSafeThreads. A changed
 * suggestion is held back until enough frames have passed and the running thread count has reached
 * the previous suggestion. The running flag, lastSuggestion, searchingForFastest and
 * maxSafeThreads carry state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;

namespace RenderBoss
{
    /// <summary>
    /// addSample and recalculateAll keep the derived fields in step with samples. BossAI writes the
    /// neighbour flags and trendingDirection.
    /// </summary>
    class FrameGroupStats
    {
        /// <summary>
        /// BossAI treats id as the thread count this group represents and compares it with the
        /// thread limits.
        /// </summary>
        public int id = 0;
        public FrameTelemetrySnapshot fastestFrame = null;
        public FrameTelemetrySnapshot slowestFrame = null;
        public FrameTelemetrySnapshot lastSample = null;

        /// <summary>
        /// Integer average of MillisPerFrame over all samples. The median and standard deviation
        /// use AverageMillisPerFramePerLocalThread instead.
        /// </summary>
        public long averageMillisPerFrame = 0L;
        public long medianMillisPerFrame = 0L;
        public long totalMillis = 0L;
        public long averageMillisPerFramePerThread = 0;
        /// <summary>
        /// Sample count at the moment BossAI saw the thread count change. It is added to BossAI's
        /// minimum, so only samples taken after the change count toward it.
        /// </summary>
        public int sampleCountOffset = 0;

        /// <summary>
        /// Floor used both for the standard-deviation window and for BossAI's sample thresholds.
        /// </summary>
        public const int MIN_SAMPLE_SIZE = 5;

        /// <summary>
        /// Set by BossAI from comparisons with the neighbouring thread counts. trendingDirection is
        /// -1, 0 or 1.
        /// </summary>
        public bool isFasterThanPrevious = false;
        public bool isFasterThanNext = false;
        public int trendingDirection = 0;

        public double standardDeviation = 0;
        /// <summary>
        /// Holds AverageMillisPerFramePerLocalThread for each sample, in the same order as samples.
        /// </summary>
        List<long> _millis = new List<long>();


        public List<FrameTelemetrySnapshot> samples = new List<FrameTelemetrySnapshot>();

        internal FrameGroupStats(int id)
        {
            this.id = id;
        }

        /// <summary>
        /// The standard-deviation window is twice the rendering thread count, but at least 5
        /// values: 4 threads give 8, and 2 threads give 5.
        /// </summary>
        public void addSample(FrameTelemetrySnapshot snap)
        {
            lastSample = snap;
            samples.Add(snap);
            processSample(snap);
            _millis.Add(snap.AverageMillisPerFramePerLocalThread);

            int threadMultiplier = Math.Max(snap.RenderingThreadCount * 2, MIN_SAMPLE_SIZE);
            recalculate(threadMultiplier);
        }

        /// <summary>
        /// Clears the derived values but keeps samples, so recalculateAll can rebuild from them.
        /// </summary>
        public void reset()
        {
            _millis.Clear();
            fastestFrame = null;
            slowestFrame = null;
            totalMillis = 0;
            medianMillisPerFrame = 0;
            averageMillisPerFrame = 0;
        }

        /// <summary>
        /// The first sample fills both extremes. On a tie, the earlier sample is kept.
        /// </summary>
        internal void processSample(FrameTelemetrySnapshot snap)
        {

            if (fastestFrame == null) fastestFrame = snap;
            if (slowestFrame == null) slowestFrame = snap;

            if (snap.MillisPerFrame < fastestFrame.MillisPerFrame) fastestFrame = snap;
            if (snap.MillisPerFrame > slowestFrame.MillisPerFrame) slowestFrame = snap;
            totalMillis += snap.MillisPerFrame;
        }

        /// <summary>
        /// Needs at least one sample; otherwise totalMillis / samples.Count would divide by zero
        /// and orderedMillis[0] would be out of range. Both callers guarantee this. The median uses
        /// index Length/2, which is the upper middle for even counts: sorted [10, 20, 30, 40] gives
        /// 30.
        /// </summary>
        internal void recalculate(int stdDevSamples = -1)
        {
            averageMillisPerFrame = totalMillis / samples.Count;

            var orderedMillis = _millis.ToArray();
            Array.Sort(orderedMillis);

            int medianIndex = (orderedMillis.Length / 2);
            if (medianIndex < 0) medianIndex = 0;
            medianMillisPerFrame = orderedMillis[medianIndex];

            standardDeviation = StandardDeviation(_millis.ToArray(), stdDevSamples);
        }

        /// <summary>
        /// Population standard deviation over the last maxValues entries, or over all entries when
        /// maxValues is -1. A window larger than the array uses the whole array, and an empty
        /// selection returns 0. Example: [10, 20, 30, 40] with maxValues 2 keeps [30, 40]; the
        /// average is 35, each squared deviation is 25, and the result is 5.
        /// </summary>
        public static double StandardDeviation(long[] values, int maxValues = -1)
        {
            double avg;
            int offset = 0;
            if(maxValues != -1)
                offset = values.Length - maxValues;

            if (offset < 0) offset = 0;
            var rightLengthValues = new List<long>();
            for (int i = offset; i < values.Length; i++)
                rightLengthValues.Add(values[i]);

            if (rightLengthValues.Count == 0)
                return 0;
            
            avg = rightLengthValues.Average();
            return Math.Sqrt(rightLengthValues.Average(v => Math.Pow(v - avg, 2)));

        }

        /// <summary>
        /// Rebuilds every derived value from samples. The window size comes from the newest
        /// sample's thread count, as in addSample.
        /// </summary>
        public void recalculateAll()
        {
            reset();
            if (samples == null) return;
            if (samples.Count == 0) return;
            foreach (var sample in samples)
            {
                processSample(sample);
                _millis.Add(sample.AverageMillisPerFramePerLocalThread);
            }
            recalculate(Math.Max(samples[samples.Count - 1].RenderingThreadCount * 2, MIN_SAMPLE_SIZE));

        }
    }

    class BossAI : SelfLogging
    {
        /// <summary>
        /// Number of qualifying thread counts needed before the search for the fastest ends. It is
        /// never below 3, whatever the profile says.
        /// </summary>
        public int MinThreadSamples
        {
            get => Math.Max(3, profile.minThreadSamples); 
        }

        RenderBoss boss;
        internal RenderJob currentJob;
        /// <summary>
        /// Null when no job is set, in which case recalculateAll returns null.
        /// </summary>
        FrameTelemetry telemetry { get => currentJob?.telemetry; }

        internal BossAIProfile profile = new BossAIProfile(100);

        public bool canChangeThreads { get; private set; } = false;
        
        /// <summary>
        /// Upper bound on the thread counts to try. It starts at the core count and is lowered
        /// after flagUnsafeClosedThread.
        /// </summary>
        internal int maxSafeThreads = PerformanceData.CpuCoreCount;

        /// <summary>
        /// Set through flagUnsafeClosedThread and consumed by the next recalculateAll.
        /// </summary>
        bool threadClosedUnsafely = false;
        internal bool threadTestingIncreasesCount = true;
        /// <summary>
        /// A call made while another is in progress returns null. Every exit after this flag is set
        /// must clear it, or all later calls would keep returning null.
        /// </summary>
        bool running = false;
        public double lastStandardDeviation { get; private set; } = 0;

        /// <summary>
        /// While true, untested neighbouring counts are tried. Once false, the target moves toward
        /// the fastest known count.
        /// </summary>
        bool searchingForFastest = true;
        bool notifiedAboutNotSearchingDueToSampleSize = false;
        /// <summary>
        /// Scales the boot-time-based sample minimum. It is raised to 4 once searching ends, and
        /// reset does not restore it.
        /// </summary>
        int dynamicMinSamplesMultiple = 2;

        /// <summary>
        /// The last suggestion issued, and the snapshot it came from, are used to throttle new
        /// suggestions.
        /// </summary>
        ThreadChangeSuggestion lastSuggestion = null;
        FrameTelemetrySnapshot snapOfLastSuggestion = null;

        /// <summary>
        /// Snapshot from the previous gating check, compared with the current one to detect a
        /// thread-count change.
        /// </summary>
        FrameTelemetrySnapshot snapLastTestedToChange = null;

        public BossAI(RenderJob job, RenderBoss rb, BossAIProfile aiProfile = null)
        {
            currentJob = job;
            boss = rb;
            if (aiProfile == null)
                setAIProfile(new BossAIProfile(100));
            else
                setAIProfile(aiProfile);
        }

        /// <summary>
        /// Restores maxSafeThreads and the search state. The previous suggestions and the sample
        /// multiple are kept.
        /// </summary>
        public void reset()
        {
            maxSafeThreads = PerformanceData.CpuCoreCount;
            searchingForFastest = true;
            notifiedAboutNotSearchingDueToSampleSize = false;
        }

        /// <summary>
        /// Indexes 1, 2 and 3 pass 25, 50 and 75. Index 0, index 4 and any other value pass 100.
        /// </summary>
        public static BossAIProfile GetProfileForThreadManagementStyle(int ind)
        {
            switch (ind)
            {
                case 0:
                    return new BossAIProfile(100);
                case 1:
                    return new BossAIProfile(25);
                case 2:
                    return new BossAIProfile(50);
                case 3:
                    return new BossAIProfile(75);
                case 4:
                    return new BossAIProfile(100);
                default:
                    return new BossAIProfile(100);
            }
        }

        /// <summary>
        /// A profile with maxThreads 0 derives it from the core percentage using integer division:
        /// 50% of 6 cores gives 3, but 25% of 2 cores gives 0.
        /// </summary>
        public void setAIProfile(BossAIProfile newProfile)
        {
            profile = newProfile;
            if (profile.maxThreads == 0)
                profile.maxThreads = profile.maxThreadsAsPercentageOfCores * PerformanceData.CpuCoreCount / 100;
            notifiedAboutNotSearchingDueToSampleSize = false;
        }

        public void flagUnsafeClosedThread() => threadClosedUnsafely = true;

        /// <summary>
        /// Returns null when a call is already running, when there are no samples, when the current
        /// thread count has no stats, or when the gating check fails. Otherwise it returns a
        /// suggestion, which may be the previous one if throttling applies.
        /// </summary>
        public ThreadChangeSuggestion recalculateAll()
        {
            if (running) return null; // Only one instance of recalculating at a time

            if (telemetry?.AllSamples == null)
            {
                canChangeThreads = false;
                return null;
            }

            if (telemetry.AllSamples.Count == 0)
            {
                canChangeThreads = false;
                return null;
            }

            running = true;

            // Basic facts
            var snap = telemetry.lastSnap;

            // After flagUnsafeClosedThread, the thread count currently in use becomes
            // maxSafeThreads (at least 1) and is shown in the UI.
            if (threadClosedUnsafely)
            {
                maxSafeThreads = Math.Max(snap.ActiveThreadCount, snap.RenderingThreadCount);
                if (maxSafeThreads < 1) maxSafeThreads = 1;
                RenderBoss.UI.setCurrentRenderTargetText(maxSafeThreads.ToString());
                Log(string.Format("Max Safe threads changed to {0}", maxSafeThreads));
                threadClosedUnsafely = false;
            }

            FrameGroupStats currStats = null;
            try
            {
                // A missing entry throws and leaves currStats null, which is handled just below.
                currStats = telemetry.StatsPerThreadCount[snap.RenderingThreadCount];
            }
            catch (Exception)
            {

            }


            if (currStats == null)
            {
                canChangeThreads = false;
                running = false;
                return null;
            }

            lastStandardDeviation = currStats.standardDeviation;
            // Expected time for a video frame of this pixel count. Thread counts whose per-thread
            // frame time does not exceed it are excluded from the fastest search.
            long theoreticalMillisPerVideoFrame = RenderBoss.VideoTelemetry.calculateMillisTimeFor(snap.PixelsPerFrame, true);
            canChangeThreads = calculateCanChangeThreads(snap, currStats, theoreticalMillisPerVideoFrame);

            if (!canChangeThreads)
            {
                running = false;
                return null;
            }

            var threadCountInfo = calculateInfoForAllThreads(theoreticalMillisPerVideoFrame);
            var newSuggestion = calculateNewSuggestion(snap, threadCountInfo);

            // Throttling applies only when the suggestion differs from the current count. A
            // suggestion to keep the current count is returned directly.
            if (snap.RenderingThreadCount != newSuggestion.threadCount)
                newSuggestion = decideBetweenSuggestions(snap, newSuggestion);
            
            running = false;
            return newSuggestion;

        }


        /// <summary>
        /// A thread count counts as tested once it has more than threadCount + 1 samples and more
        /// than 5 samples: 8 threads need 10, and 2 threads need 6. Absent counts return false.
        /// </summary>
        bool hasTestedThreadCount(int threadCount)
        {
            try
            {
                var stats = telemetry.StatsPerThreadCount[threadCount];
                return stats.samples.Count > threadCount + 1 && stats.samples.Count > FrameGroupStats.MIN_SAMPLE_SIZE;
            }
            catch (Exception)
            {
                return false;
            }
        }

        int getDirection(FrameGroupStats threadGroup)
        {
            return getDirection(threadGroup.isFasterThanPrevious, threadGroup.isFasterThanNext);
        }

        /// <summary>
        /// Both flags true gives 0, a local best. Faster than the previous count only gives 1.
        /// Every other combination gives -1.
        /// </summary>
        int getDirection(bool fasterThanPrev, bool fasterThanNext)
        {
            if (fasterThanPrev & fasterThanNext) return 0;
            if (fasterThanPrev) return 1; else return -1;
        }

        /// <summary>
        /// Sign of dest - source: going from 3 to 6 gives 1, and from 6 to 3 gives -1.
        /// </summary>
        int getDirection(int source, int dest)
        {
            if (source > dest) return -1;
            if (source < dest) return 1;
            else return 0;
        }
        /// <summary>
        /// fastestThreadCount is null when no count qualifies. lastEntry is the last entry
        /// enumerated, whether or not it qualified.
        /// </summary>
        struct ThreadCountResults { public FrameGroupStats fastestThreadCount; public FrameGroupStats lastEntry; public int validTestedThreadCounts; }
        /// <summary>
        /// Compares each entry with the one enumerated just before it. The neighbour flags
        /// therefore reflect adjacent thread counts only when entries enumerate in ascending order.
        /// </summary>
        ThreadCountResults calculateInfoForAllThreads(long theoreticalMillisPerVideoFrame)
        {
            
            Log(string.Format("Calculating info for all thread counts ({0})...", telemetry.StatsPerThreadCount.Count()));

            FrameGroupStats fastestThreadCount = null;
            FrameGroupStats previousEntry = null;
            int validTestedThreadCounts = 0;

            // Calculate relevant stats to make decisions later
            List<FrameGroupStats> allStats = new List<FrameGroupStats>();
            foreach (var stat in telemetry.StatsPerThreadCount)
            {
                var currEntry = stat.Value;
                long currMillis = currEntry.lastSample.AverageMillisPerFramePerLocalThread;

                // Boundary conditions
                if (currEntry.id == 1 && !currEntry.isFasterThanPrevious) currEntry.isFasterThanPrevious = true; // Cant't load fewer threads than 1
                if (currEntry.id == profile.maxThreads) currEntry.isFasterThanNext = true; // No speed testing
                if (currEntry.id == maxSafeThreads) currEntry.isFasterThanNext = true; // Don't try thread counts higher than known safe max
                if (currEntry.id > maxSafeThreads) currEntry.isFasterThanNext = false; // reset as false


                if (previousEntry != null)
                {
                    long prevMillis = previousEntry.lastSample.AverageMillisPerFramePerLocalThread;

                    // Mark faster than entries
                    previousEntry.isFasterThanNext = (currMillis > prevMillis);
                    currEntry.isFasterThanPrevious = (currMillis < prevMillis);

                    // Calculate Trending Direction
                    previousEntry.trendingDirection = getDirection(previousEntry);
                    currEntry.trendingDirection = getDirection(currEntry);
                }

                // Updated before the qualification check, so disqualified counts still serve as
                // neighbours.
                previousEntry = stat.Value;


                // Base conditions
                bool meetsBasicConditions = (currEntry.id <= maxSafeThreads && currEntry.id <= profile.maxThreads) && currMillis > theoreticalMillisPerVideoFrame;
                if (!meetsBasicConditions)
                {
                    Log(string.Format(" Thread {0} does not qualify for fastest thread - Max (Safe, Profile):({1},{2}) Millis/Frame:{3} (video frame:{4})",
                        currEntry.id, maxSafeThreads, profile.maxThreads, currMillis, theoreticalMillisPerVideoFrame));
                    continue;
                }
                
                validTestedThreadCounts++;
                // Get the faster thread count
                if (fastestThreadCount == null || currMillis < fastestThreadCount.lastSample.AverageMillisPerFramePerLocalThread)
                        fastestThreadCount = currEntry;

                allStats.Add(currEntry);

            }
            foreach (var stats in allStats)
                Log(string.Format(" Threads: {0} Millis:{1}  Direction:{2}  Faster than (previous, next): {3}, {4}",
                    stats.id, stats.lastSample.AverageMillisPerFramePerLocalThread, stats.trendingDirection, stats.isFasterThanPrevious.ToString().ToUpper(), stats.isFasterThanNext.ToString().ToUpper()));


            var results = new ThreadCountResults()
            {
                fastestThreadCount = fastestThreadCount,
                lastEntry = previousEntry,
                validTestedThreadCounts = validTestedThreadCounts,
            };
            return results;

        }

        /// <summary>
        /// Sets and returns canChangeThreads. It is true only when the current count has enough
        /// samples since its last change, a nonzero standard deviation below the threshold, a
        /// thread manager that has reached its target, and a frame that is not yielding.
        /// </summary>
        bool calculateCanChangeThreads(FrameTelemetrySnapshot snap,
            FrameGroupStats threadCountStats,
             long theoreticalMillisPerVideoFrame)
        {
            int sampleCount = threadCountStats.samples.Count;
            long avgMillisPerThreadPerFrameCurrent = snap.AverageMillisPerFramePerLocalThread;


            // With a dynamic threshold, the limit is the current per-thread frame time multiplied
            // by dynamicThresholdFactor, so slower frames tolerate more spread.
            if (profile.standardDeviationThresholdisDynamic)
                profile.standardDeviationThreshold = (avgMillisPerThreadPerFrameCurrent * profile.dynamicThresholdFactor);

            // Busy while the running thread count has not yet reached the manager's target.
            bool managerIsBusy = boss.threadManager.targetThreads != boss.threadManager.getRunningThreadCount();
            bool frameIsYielding = currentJob.localProgress.HasYielded;
            bool hasChangedThreadsSinceLastSnap = snapLastTestedToChange != null 
                && snapLastTestedToChange.RenderingThreadCount != snap.RenderingThreadCount;

            // Number of frames that fit into dynamicMinSamplesMultiple boot times, with
            // averageAeBootTime scaled by 1000 to match millisecond frame times. For example, 2 ×
            // 1000 × 10 / 4000 = 5.
            int dynamicMinSamples = (int)((dynamicMinSamplesMultiple * (long)1000 * boss.settings.averageAeBootTime) / snap.AverageMillisPerFramePerLocalThread);

            if (hasChangedThreadsSinceLastSnap)
            {
                Log("Thread count changed");
                // The current sample total becomes the starting point, so the minimum below counts
                // only new samples for this thread count.
                threadCountStats.sampleCountOffset = sampleCount;
            }


            // With a dynamic minimum of 5 and an offset of 12, 18 samples are needed. Once
            // searching has ended, the minimum is only offset + 2, so three new samples are
            // enough.
            int minSamples = Math.Max(dynamicMinSamples, FrameGroupStats.MIN_SAMPLE_SIZE) + threadCountStats.sampleCountOffset;
            if (!searchingForFastest) minSamples = threadCountStats.sampleCountOffset +2;

            // A zero standard deviation also blocks a change, so an empty or uniform window never
            // passes.
            canChangeThreads = (sampleCount > minSamples &&
                        lastStandardDeviation > 0 && lastStandardDeviation < profile.standardDeviationThreshold && // The standard deviation is low
                        !managerIsBusy &&
                        !frameIsYielding);

            string msg = string.Format("Threads: {0} (Max {1}Profile:{2}) - ",
                snap.RenderingThreadCount,
                maxSafeThreads > 0 ? string.Format("safe:{0} ", maxSafeThreads) : "",
                profile.maxThreads);

            msg += string.Format("Samples:{0}/{1}  ", sampleCount, minSamples);
            msg += string.Format("Std Dev:{0}/{1}  ", (int)lastStandardDeviation, profile.standardDeviationThreshold);
            msg += string.Format("Millis: {0}/{1})", snap.MillisPerFrame, theoreticalMillisPerVideoFrame);
            msg += (managerIsBusy ? "(Thread Manager Busy) " : " ");
            msg += (frameIsYielding ? "(Frames Yielding)" : "");

            if(canChangeThreads) Log(string.Format(" ----- Boss AI considering thread change (frame {0}) -----", snap.FrameNumber));

            Log(msg);

            // Stored for the next call's thread-change detection.
            snapLastTestedToChange = snap;
            return canChangeThreads;

        }


        ThreadChangeSuggestion calculateNewSuggestion(FrameTelemetrySnapshot snap, ThreadCountResults threadCountInfo)
        {



            // Falls back to the last enumerated entry when the current count's stats cannot be
            // read.
            FrameGroupStats currentStat = threadCountInfo.lastEntry;

            try
            {
                currentStat = telemetry.StatsPerThreadCount[snap.RenderingThreadCount];
            }
            catch (Exception ex)
            {
                LogError(ex, string.Format("Trying to get the current thread from statsPerThreadCount[{0}]", snap.RenderingThreadCount));
            }

            FrameGroupStats fastestStats = threadCountInfo.fastestThreadCount;
            int validTestedThreadCounts = Math.Min(telemetry.StatsPerThreadCount.Count, threadCountInfo.validTestedThreadCounts);


            // When no count qualifies, the current count stands in as the fastest.
            bool noFasterThreadFound = (fastestStats == null);
            if(noFasterThreadFound)
            {
                Log("No faster thread found.");
                fastestStats = currentStat;
            }

            Log(string.Format("Can change threads | Thread Counts tested: {0} Std Dev: {1}", validTestedThreadCounts, lastStandardDeviation));
            Log(string.Format("Fastest count: {0} | Faster than (previous, next): {1}, {2}", fastestStats.id, fastestStats.isFasterThanPrevious.ToString().ToUpper(), fastestStats.isFasterThanNext.ToString().ToUpper()));

            // === decide new target
            currentJob.currentStatus.fastestThreadCount = fastestStats.id;
            currentJob.currentStatus.fastestThreadCountMillisPerThread = fastestStats.averageMillisPerFramePerThread;

            int newTargetThreadCount = currentStat.id;


            int trendingDirection = getDirection(currentStat.id, fastestStats.id);

            // Searching continues until MinThreadSamples thread counts qualify.
            searchingForFastest = validTestedThreadCounts < MinThreadSamples;
            // If maxSafeThreads is below MinThreadSamples, the search could never finish, so it is
            // turned off. The notification flag limits the log to once per profile or reset.
            if (searchingForFastest && maxSafeThreads < MinThreadSamples)
            {
                if (!notifiedAboutNotSearchingDueToSampleSize)
                {
                    if(maxSafeThreads < MinThreadSamples)
                        Log(string.Format("Turned off Search for fastest because the profile max threads number is lower than the necessary sample size (Max Safe Threads:{0} < {1})", maxSafeThreads, MinThreadSamples));
                    else
                        Log(string.Format("Turned off Search for fastest because max safe threads number is lower than the necessary sample size (Max Safe Threads:{0} < {1})", profile.maxThreads, MinThreadSamples));
                    
                }
                searchingForFastest = false;
                notifiedAboutNotSearchingDueToSampleSize = true;
            }
            // The search also ends once as many counts qualify as profile.maxThreads allows.
            if (searchingForFastest && validTestedThreadCounts >= profile.maxThreads && profile.maxThreads > 0)
            {
                Log(string.Format("Turned off Search for fastest because validTestedThreadCounts >= profile.maxThreads ({0} >= {1})",
                validTestedThreadCounts, profile.maxThreads));
                searchingForFastest = false;
            }

            Log(string.Format("Searching for fastest thread:{0}", searchingForFastest));

            if (!searchingForFastest) dynamicMinSamplesMultiple = 4;


            // Probes one thread more if that count is untested, otherwise one fewer if that is
            // untested, otherwise keeps the direction toward the fastest count.
            if (searchingForFastest)
            {
                int prevDirection = trendingDirection;
                if (!hasTestedThreadCount(currentStat.id + 1))
                    trendingDirection = 1;
                else if (currentStat.id > 1 && !hasTestedThreadCount(currentStat.id - 1))
                    trendingDirection = -1;


                Log(string.Format("Less than {0} thread counts tested ({1}){2}", MinThreadSamples, validTestedThreadCounts, 
                    (prevDirection != trendingDirection ? (String.Format(". Direction changed from {0} to {1}", prevDirection, trendingDirection)) : "")));
            }


            // Even if could test more threads, if our current one is faster than the previous and the next one was tested and proven to be slower, stay at a local maxima
            if (currentStat.trendingDirection == 0 && trendingDirection == 0 && !searchingForFastest)
            {
                var newSuggestion = new ThreadChangeSuggestion(currentStat.id, "Fastest thread found");   
                return newSuggestion;
            }

            if (trendingDirection == 0)
                trendingDirection = currentStat.trendingDirection;

            newTargetThreadCount = currentStat.id + trendingDirection;
            // Example: at 1 thread with no direction during the search, the target jumps to 3.
            if (searchingForFastest && trendingDirection == 0 && currentStat.id == 1)
                newTargetThreadCount = 3;


            if (!searchingForFastest)
            {
                // Example: a fastest count of 6 trending +1 gives a target of 7. The caps below
                // still apply.
                newTargetThreadCount = fastestStats.id + fastestStats.trendingDirection;

                int threadDistance = Math.Abs(newTargetThreadCount - snap.RenderingThreadCount);

                Log(string.Format("Target set to fastest thread count: {0} + {1}", fastestStats.id, fastestStats.trendingDirection));

                bool allThreadCountsTestedInGap = false;
                if(threadDistance > 1)
                {
                    Log(string.Format("Gap between current threads and fastest is {0}. Making sure there are no untested thread counts in between ({1} -> {2} in increments of {3}",
                        threadDistance,
                        currentStat.id,
                        newTargetThreadCount,
                        trendingDirection
                        ));

                    int testThreadCount = currentStat.id;

                    // Walks from the current count in steps of trendingDirection, starting with
                    // the current count itself. The first count that is untested, or has fewer
                    // than count + 1 samples, becomes the target. The walk stops at 0, at the
                    // target, at either maximum, or when the direction is 0. Example: current 3
                    // with enough samples, target 6, and no stats for 4 gives a target of 4.
                    while(testThreadCount > 0 && testThreadCount != newTargetThreadCount && testThreadCount < maxSafeThreads && testThreadCount < profile.maxThreads && trendingDirection != 0)
                    {
                        try
                        {
                            var stat = telemetry.StatsPerThreadCount[testThreadCount];
                            if(stat.samples.Count < testThreadCount+1)
                            {
                                newTargetThreadCount = testThreadCount;
                                Log(string.Format("Thread Count {0} does not have enough samples. Setting as target", testThreadCount));
                                allThreadCountsTestedInGap = true;
                                break;
                            }
                        }
                        catch (KeyNotFoundException) // Not exactly an error, just means it hasn't been tested
                        {
                            Log(string.Format("Thread Count {0} has not been tested. Setting as target", testThreadCount));
                            newTargetThreadCount = testThreadCount;
                            allThreadCountsTestedInGap = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            LogError(ex, string.Format("Other exception found checking for gaps between current thread and fastest thread count (current:{0} direction {1})", testThreadCount, trendingDirection));
                        }

                        testThreadCount += trendingDirection;
                    }
                }

                // Runs only when no gap count was chosen and the current count is not the fastest.
                if(!allThreadCountsTestedInGap && currentStat.id != fastestStats.id)
                {
                    try
                    {
                        // We have the possibility to rank slower threads, are we sure we should move?
                        Log("Calculating if it's worth changing threads");
                        long frameCount = currentJob.FramesMM - currentJob.globalProgress.RenderedFrames;
                        // Percentage of time saved by the fastest count: 900 ms against a current
                        // 1000 ms gives 10%. Anything under 3% keeps the current count.
                        double speedDifference = 100d - ((100d * fastestStats.lastSample.AverageMillisPerFramePerLocalThread) / currentStat.lastSample.AverageMillisPerFramePerLocalThread);

                        if (speedDifference < 3)
                        {
                            Log("Not worth changings thread because speed difference is " + speedDifference.ToString("0.00") + "%");
                            newTargetThreadCount = currentStat.id;
                        }
                        else if (frameCount > snap.RenderingThreadCount)
                        {

                            // Evaluated only when more frames remain than there are threads. Each
                            // estimate is the remaining frame count times the latest per-thread
                            // frame time.
                            long etaAtNewSpeed = frameCount * fastestStats.lastSample.AverageMillisPerFramePerLocalThread;
                            long etaAtCurrSpeed = frameCount * currentStat.lastSample.AverageMillisPerFramePerLocalThread;

                            int eachThreadOverhead = Math.Max(fastestStats.id - currentStat.id + 1, 1);
                            // The switch must save more than one boot time per thread step (at
                            // least one step), plus twice the current frame time per fastest-count
                            // thread. With boot 10, current 4 and fastest 6: 1000 × 10 × 3 + 1000
                            // × 6 × 2 = 42000 ms. With 100 frames left at 1000 ms versus 900 ms,
                            // the gain is 10000 ms, so the current count stays.
                            int minTimeGainConditionToSwitch = (int)(1000L * boss.settings.averageAeBootTime * eachThreadOverhead) 
                                + (Math.Max((int)currentStat.lastSample.AverageMillisPerFramePerLocalThread, (int)currentStat.lastSample.AverageMillisPerFramePerLocalThread) * fastestStats.id * 2);

                            long timeGainWithNewThreadCount = etaAtCurrSpeed - etaAtNewSpeed;

                            bool timeGainIsGreatEnough = timeGainWithNewThreadCount > minTimeGainConditionToSwitch;
                            if (!timeGainIsGreatEnough)
                                newTargetThreadCount = currentStat.id;

                            Log(string.Format("Is worth changing thread: {0}. Estimated gains: {1}  Min. gains worth it: {2} (Fastest ETA:{3} vs Current ETA:{4})",
                                timeGainIsGreatEnough, QuaviBex.DateTimeTools.MillisToHumanReadable(timeGainWithNewThreadCount),
                                QuaviBex.DateTimeTools.MillisToHumanReadable(minTimeGainConditionToSwitch),
                                etaAtNewSpeed/1000,
                                etaAtCurrSpeed/1000
                                ));
                        }
                    }
                    catch(Exception ex)
                    {
                        LogError(ex, "Calculating if it's worth switching threads");
                    }


                }

            }


            // Maximum of cores or profile max cores
            if (newTargetThreadCount > profile.maxThreads || newTargetThreadCount > maxSafeThreads)
            {
                int prevTarget = newTargetThreadCount;
                newTargetThreadCount = Math.Min(profile.maxThreads, maxSafeThreads);
                Log(string.Format("New target adjusted because it was higher than the max amount of threads permitted (Profile Max:{0} Safe Max:{1}). Reduced from {2} to {3}.",
                        profile.maxThreads, maxSafeThreads, prevTarget, newTargetThreadCount));
            }

            // Force farm to at least use 1 thread
            if (newTargetThreadCount < 1)
            {
                Log(string.Format("New target adjusted from {0} to 1", newTargetThreadCount));
                newTargetThreadCount = 1;
            }

            var newSuggestionEntry = new ThreadChangeSuggestion(newTargetThreadCount, "Looking for fastest thread count", trendingDirection);
            return newSuggestionEntry; 

        }

        /// <summary>
        /// Returns lastSuggestion instead of the new one until max(current threads, 5) frames have
        /// passed since it was issued, and until the running count equals it. Example: at 8
        /// threads, with the last suggestion at frame 100 and the current frame 105, 5 &lt; 8, so
        /// the last suggestion is returned.
        /// </summary>
        ThreadChangeSuggestion decideBetweenSuggestions(FrameTelemetrySnapshot snap, ThreadChangeSuggestion newSuggestion)
        {
            // Logging here happens only when the new suggestion differs from the last one, so
            // repeated waits do not flood the log.
            bool notLogYetNotSame = (lastSuggestion == null || lastSuggestion.threadCount != newSuggestion.threadCount);
            
            // Something is wrong, jump a bit between values until we have an idea of what's going on
            if(snapOfLastSuggestion != null)
            {
                int framesSinceLastSuggestion = snap.FrameNumber - snapOfLastSuggestion.FrameNumber;
                int framesUntilNextSuggestion = snap.RenderingThreadCount;
                if (framesUntilNextSuggestion < 5)
                    framesUntilNextSuggestion = 5;
                if (framesSinceLastSuggestion < framesUntilNextSuggestion)
                {
                    if (notLogYetNotSame) Log(string.Format("Waiting until enough frames ({0}/{1}) have passed between the last recommendation ({2}) before issuing a new one ({3})",
                        framesSinceLastSuggestion, framesUntilNextSuggestion, lastSuggestion.threadCount, newSuggestion.threadCount));
                    running = false;
                    return lastSuggestion;
                }
            }

            if (lastSuggestion != null)
            {
                if (lastSuggestion.threadCount != snap.RenderingThreadCount) // if we haven't reached that target, do nothing and keep that as a suggestion
                {
                    if(notLogYetNotSame) Log(string.Format("Waiting until threads reach the last recommendation ({0}) before issuing a new one ({1})",
                        lastSuggestion.threadCount, newSuggestion.threadCount));
                    running = false;
                    return lastSuggestion;
                }
            }

            if (notLogYetNotSame) Log(String.Format("New thread suggestion: {0} ({1})", newSuggestion.threadCount, newSuggestion.trending));

            // Only a suggestion that passes both waits is recorded, and it restarts the frame
            // count for the next one.
            lastSuggestion = newSuggestion;
            snapOfLastSuggestion = snap;
            return newSuggestion;
        }
    }
}
