/*
 * Advises how many After Effects render threads a machine should run, changing by at most two
 * threads per suggestion. updateData takes fresh readings (CPU average, free RAM and GPU RAM, the
 * thread count and the threads' total RAM) and derives each thread's RAM share. start sets the
 * baselines and timings for a job and reapplies the current style's thresholds.
 * getThreadChangeSuggestion then returns +1, -1, -2 or 0: during an initial period it ramps toward
 * targetThreads with a looser safety factor, then adds only when CPU is under-used and
 * isSafeToAddThread passes, and removes on critical RAM, critical GPU RAM or CPU overload. Each
 * rule waits on the time since lastAddedRemovedThread, which every returned change resets.
 */
using System;
using System.Management;
using Microsoft.Win32;
using System.Timers;
using QuaviBex;
using NvAPIWrapper;
using NvAPIWrapper.GPU;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;


namespace RenderBoss
{
    /// <summary>
    /// Its thresholds are public and mutable, and changeManagementStyle overwrites most of them per
    /// style; criticalRam, gpuCriticalRam and the hit counters are left as they are by every style.
    /// </summary>
    class RenderThreadAdvisor
    {
        /// <summary>
        /// Style values for changeManagementStyle; STYLE_MANUAL has no case there, so choosing it
        /// keeps whatever thresholds were last set.
        /// </summary>
        public const int STYLE_MANUAL = 0, STYLE_CHILL = 1, STYLE_BALANCED = 2, STYLE_DEMANDING = 3, STYLE_DICTATOR = 4;
        /// <summary>
        /// Values stored in bottleneck; after isSafeToAddThread runs, an empty string means none of
        /// the three limits failed.
        /// </summary>
        public const string BOTTLENECK_CPU = "cpu", BOTTLENECK_GPU = "gpu", BOTTLENECK_RAM = "ram";

        public RenderThreadAdvisor(RenderBoss main)
        {
            boss = main;
            main.log.add("Starting Thread Advisor", this);
        }

        /// <summary>
        /// Refreshes the readings the safety check and the suggestions use; start copies gpuFreeRam
        /// from here, so call this first for a current GPU baseline.
        /// </summary>
        public void updateData(int threadCount, long ramUsage)
        {
            // Dividing by 1024*1024 puts the value in the same megabyte unit as totalRam and the
            // RAM thresholds.
            ramUsage = ramUsage / (1024 * 1024);

            cpuAverage = PerformanceData.GetCpuAverage();

            freeRam = (int)(PerformanceData.GetFreeRam());
            gpuFreeRam = (int)PerformanceData.GetGpuFreeRam();

            this.threadCount = threadCount;

            if (gpuFreeRam > gpuRamBaseline) //if the amount of free Gpu Ram becomes great than gpu ram baseline, it indicates there are more ram availabe than when rendering started. update the baseline to prevent it from stalling adding threads
                gpuRamBaseline = gpuFreeRam;

            // Integer division, since ramUsage is a long: 10,000 MB over 3 threads gives 3333.
            // With no threads the whole usage counts as one thread's share.
            if (threadCount > 0)
                ramPerThread = (ramUsage / threadCount);
            else
                ramPerThread = ramUsage;

            // A thread's GPU RAM is the drop in free GPU RAM since the baseline, shared across
            // threads: baseline 8000, free 5000 and 3 threads give 1000.
            if (threadCount > 0)
                gpuRamPerThread = ((gpuRamBaseline - gpuFreeRam) / threadCount);
            else
                gpuRamPerThread = gpuRamBaseline - gpuFreeRam;
        }

        internal string getBottleneck()
        {
            return bottleneck;
        }

        /// <summary>
        /// Resets the change timer and aeBooted, so every wait in getThreadChangeSuggestion counts
        /// from this call.
        /// </summary>
        public void start(RenderJob rendering, int targetTh, double averageBootTime)
        {
            ramBaseline = (int)(PerformanceData.GetFreeRam());
            lastAddedRemovedThread = DateTime.Now;
            currentRender = rendering;
            aeBooted = false;
            targetThreads = targetTh;

            // The GPU reading from the last updateData call becomes the baseline gpuRamPerThread
            // is measured against.
            gpuRamBaseline = gpuFreeRam;
            // A zero here turns off the GPU critical-memory rule in getThreadChangeSuggestion.
            gpuTotalRam = (int)PerformanceData.GpuTotalRam;

            // Must run before the interval below, which reads the safetyMarginFactor this sets.
            changeManagementStyle(currentStyle);

            // Example: a 30 s average boot under STYLE_BALANCED (1.4) gives (int)(30*0.66*1.4) =
            // 27 s between initial additions, and with targetThreads 4 an initial period of 27*2*4
            // = 216 s.
            initialThreadAddingInterval = (int)(averageBootTime * 0.66 * safetyMarginFactor);
            initialThreadPeriodDuration = initialThreadAddingInterval * 2 * targetThreads;
        }

        /// <summary>
        /// Reset by start and by each returned change, whether or not the caller applies it.
        /// </summary>
        internal DateTime lastAddedRemovedThread = DateTime.Now;
        /// <summary>
        /// Set when the advisor is created; secondsSinceBoot in getThreadChangeSuggestion counts
        /// from here.
        /// </summary>
        internal DateTime startTime = DateTime.Now;
        /// <summary>
        /// While false, the initial ramp finds additions safe but only extends the initial period
        /// instead of suggesting them.
        /// </summary>
        public bool aeBooted = false;

        /// <summary>
        /// Megabyte and second thresholds; criticalRam and gpuCriticalRam are multiplied by
        /// safetyMarginFactor when checked, and the second values are measured from
        /// lastAddedRemovedThread.
        /// </summary>
        public int minRamToAddThread = 6000, minRamToRemoveThread = 4000, criticalRam = 600,
            gpuCriticalRam = 1000,
            minSecondsToAddThread = 60, minSecondsToRemoveThread = 120;

        /// <summary>
        /// Consecutive low-memory calls tolerated before a removal; the GPU rule allows half of it,
        /// by integer division.
        /// </summary>
        public int maxCriticalRamHits = 5;
        int criticalRamHits = 0;
        int gpuCriticalRamHits = 0;

        public int gpuTotalRam=0;

        /// <summary>
        /// Percent bounds on cpuAverage: below the minimum a thread may be added, above the maximum
        /// one may be removed.
        /// </summary>
        public double cpuMinAllowed = 80, cpuMaxAllowed = 99.5;

        public int averageRenderSecondsPerFrame = 1;
        public double cpuAverage = 0.0;
        public int maxCpuReadings = 10;

        public RenderJob currentRender = null;

        /// <summary>
        /// Megabytes per thread as derived in updateData; these starting values apply until the
        /// first update.
        /// </summary>
        public double ramPerThread = 5000;
        public double gpuRamPerThread = 1000;

        public double safetyMarginFactor = 1.0;
        readonly RenderBoss boss;
        public string bottleneck = "none"; //cpu, gpu, ram
        /// <summary>
        /// Total physical memory in megabytes, read once when the advisor is created.
        /// </summary>
        public int totalRam = (int)(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / (1024 * 1024));

        readonly PerformanceData perf;

        public int freeRam=5000;
        public int gpuFreeRam = 1;

        public int ramBaseline = 5000, gpuRamBaseline = 0; 
        public int threadCount = 1, targetThreads = 1;

        int currentStyle = STYLE_MANUAL;

        /// <summary>
        /// Replaced in start from the average boot time; these values apply only before start runs.
        /// </summary>
        int initialThreadAddingInterval = 15;
        int initialThreadPeriodDuration = 30;

        /// <summary>
        /// Tells the advisor if it's safe to add a thread or not.
        /// </summary>
        /// <returns></returns>
        public bool isSafeToAddThread()
        {
            // Uses the style's full margin, unlike the initial ramp, which passes a smaller
            // factor.
            return isSafeToAddThread(safetyMarginFactor);
        }

        /// <summary>
        /// Tells the advisor if it's safe to add a thread or not using a safetyFactor
        /// </summary>
        /// <param name="safetyFactor">Safety factor needed for the regular 'areWeSafeToAddAThreadCall'</param>
        /// <returns></returns>
        public bool isSafeToAddThread(double safetyFactor)
        {
            // Kept so a change of bottleneck between calls is logged once.
            string previousBottleneck = bottleneck;
            bottleneck = "";

            if (currentRender == null)
                return false;
            if (currentRender.RenderedFrames > currentRender.FramesMM)
            {
                boss.log.add("Not adding threads because renderedFrames > mmFrames", this);

                return false;
            }
            if(currentRender.bossInfoLocal.videoOnly)
            {
                boss.log.add("Not adding threads because is video only", this);
                return false;
            }
            string newBottleneck = "";
            bool safe = true;
            // Example: 4000 MB per thread with factor 1.4 needs more than 5600 MB free, so 5000 MB
            // free fails with the RAM bottleneck.
            if (ramPerThread * safetyFactor >= freeRam)
            {
                newBottleneck = BOTTLENECK_RAM;
                boss.log.add("Not adding threads because there's too little ram (" + freeRam + " Necessary to be safe: " + (safetyFactor * ramPerThread) + "  | Ram x thread:" + ramPerThread, this);
                safe = false;
            }
            // A GPU reading below zero skips this check, so it never blocks a thread.
            if(gpuFreeRam < gpuRamPerThread * safetyFactor && gpuFreeRam > -1)
            {
                newBottleneck = BOTTLENECK_GPU;
                boss.log.add("Not adding threads because there's too little video ram (" + gpuFreeRam + " Necessary to be safe: " + (safetyFactor * gpuRamPerThread) + "  | Ram x thread:" + gpuRamPerThread, this);
                safe = false;
            }
            // Checks run RAM, GPU, then CPU, and each failure overwrites newBottleneck: every
            // failure is logged but the last one is recorded.
            if (threadCount >= Environment.ProcessorCount)
            {
                newBottleneck = BOTTLENECK_CPU;
                boss.log.add("Not adding threads because there are too many threads for the amount of processors", this);
                safe = false;
            }
         

            bottleneck = newBottleneck;
            if (newBottleneck != previousBottleneck)
            {
                boss.log.add("Bottleneck changed to: " + newBottleneck, this);
            }

            if(safe)
                boss.log.add("Safe to add threads. Trying to reach target.", this);

            return safe;
        }

        /// <summary>
        /// Suggests a thread and it's target. This might not be the actual number.
        /// </summary>
        /// <returns></returns>
        public ThreadChangeSuggestion getThreadChangeSuggestion()
        {
            double secondsSinceLastChange = (DateTime.Now - lastAddedRemovedThread).TotalSeconds;
            double secondsSinceBoot = (DateTime.Now - startTime).TotalSeconds;
         
            // Returned with threadCount 0 when no rule fires.
            ThreadChangeSuggestion suggestion = new ThreadChangeSuggestion(0, "");
            if (currentRender == null)
            {
                boss.log.add("Can't suggest thread action. CurrentRender is null", this);
                return suggestion;
            }
           
            //We need to get to the target count as fast as possible, so some sacrifices are made to the monitoring approach
            if (secondsSinceBoot <= initialThreadPeriodDuration && threadCount < targetThreads && secondsSinceLastChange >= initialThreadAddingInterval)
                if ((int)secondsSinceBoot % initialThreadAddingInterval < initialThreadAddingInterval / 2)
                {
                    // Initial ramp: below target, inside the initial period and at least one
                    // interval after the last change, additions are tried only in the first half
                    // of each interval window; with a 27 s interval that is seconds 0 to 12 of
                    // every 27, as 27/2 is 13. The factor drops to 0.75 of the margin, or 0.66
                    // under STYLE_DICTATOR.
                    double tempSafetyFactor = safetyMarginFactor * 0.75;
                    if(currentStyle == STYLE_DICTATOR)
                        tempSafetyFactor = safetyMarginFactor * 0.66;
                    if (isSafeToAddThread(tempSafetyFactor))
                    {
                        // If the check passes before After Effects has booted, nothing is returned
                        // here and the rules below are still tried in this same call.
                        if (aeBooted)
                        {
                            lastAddedRemovedThread = DateTime.Now;
                            suggestion.reason = "(Trying to reach Target Threads)";
                            suggestion.threadCount = 1;
                            suggestion.additionalInfo = "Frame " + currentRender.RenderedFrames + "   CPU Average: " + cpuAverage + "/" + cpuMinAllowed +
                                                         "    RAM x Thread: " + ramPerThread + "   Free RAM:" + freeRam + " / " + minRamToAddThread +
                                                         " Time Since Last Change: " + DateTimeTools.SecondsToHumanReadable((long)secondsSinceLastChange);

                            return suggestion;
                        }
                        else
                            initialThreadPeriodDuration += initialThreadAddingInterval; //AE hasn't booted yet, extend the initial period
                    }
                }

            //When target is reached, go back to advisor mode
            if (secondsSinceLastChange > minSecondsToAddThread && !currentRender.bossInfoLocal.videoOnly && isSafeToAddThread() && cpuAverage < cpuMinAllowed && threadCount < Environment.ProcessorCount)
            {
                // Steady state adds one thread; because && short-circuits, isSafeToAddThread runs,
                // logging and updating bottleneck, only after minSecondsToAddThread has passed.
                lastAddedRemovedThread = DateTime.Now;
                suggestion.threadCount = 1;
                suggestion.reason = "";
                suggestion.additionalInfo = "Frame " + currentRender.RenderedFrames + "   CPU Average: " + cpuAverage + "/" + cpuMinAllowed +
                                            "    RAM x Thread: " + ramPerThread + "   Free RAM:" + freeRam + " / " + minRamToAddThread +
                                            " Time Since Last Change: " + DateTimeTools.SecondsToHumanReadable((long)secondsSinceLastChange);

                return suggestion;
            }

            // Each call with free RAM under the scaled critical value, more than 10 s after a
            // change, counts a hit; any other call resets the count, and calls that returned
            // earlier skip it.
            if (freeRam < criticalRam*safetyMarginFactor && secondsSinceLastChange > 10)
            {
                // Under STYLE_BALANCED (15 hits, 600 MB critical) the 17th low call in a row
                // suggests removal, but below 60 MB the count only needs to exceed 15/5 = 3, so
                // the 5th such call does.
                if (criticalRamHits > maxCriticalRamHits || (freeRam < (criticalRam/10)  && criticalRamHits > maxCriticalRamHits/5) ) //if ram is dangerously low, led's not wait the five iterations
                {
                    lastAddedRemovedThread = DateTime.Now;
                    suggestion.reason = ("RAM is too low");
                    suggestion.additionalInfo = freeRam + "(" + criticalRamHits + " hits)  Frame " + currentRender.RenderedFrames +
                                                "  Time:" + secondsSinceLastChange;
                    criticalRamHits = 0;
                    // Two threads are removed at once, unlike the GPU and CPU rules, which remove
                    // one.
                    suggestion.threadCount = -2;

                    bottleneck = BOTTLENECK_RAM;
                    suggestion.bottleneck = bottleneck;

                    return suggestion;
                }
                else
                    criticalRamHits++;
            }
            else
            {
                criticalRamHits = 0;
            }

            // Needs gpuTotalRam above zero from start. With 15 allowed RAM hits the GPU limit is
            // 15/2 = 7, so the 9th low call in a row suggests a removal.
            if(gpuFreeRam < gpuCriticalRam*safetyMarginFactor && secondsSinceLastChange > 10 && gpuTotalRam > 0)
            {
                if (gpuCriticalRamHits > maxCriticalRamHits / 2)
                {
                    gpuCriticalRamHits = 0;

                    lastAddedRemovedThread = DateTime.Now;
                    suggestion.reason = ("GPU is low on memory");
                    suggestion.additionalInfo = gpuFreeRam + "/"+gpuTotalRam+"   Frame " + currentRender.RenderedFrames +
                                                "  Time:" + secondsSinceLastChange;
                    suggestion.threadCount = -1;

                    bottleneck = BOTTLENECK_GPU;
                    suggestion.bottleneck = bottleneck;

                    return suggestion;
                }
                else
                    gpuCriticalRamHits++;
            }
            else
            {
                gpuCriticalRamHits = 0;
            }

            // Under every style, and with the defaults, removal for CPU overload waits longer
            // after a change than adding does.
            if (secondsSinceLastChange > minSecondsToRemoveThread && threadCount > 1 && cpuAverage > cpuMaxAllowed)
            {
                lastAddedRemovedThread = DateTime.Now;
                suggestion.threadCount = -1;
                suggestion.reason = "";
                if (cpuAverage > cpuMaxAllowed)
                    suggestion.reason = ("CPU Usage too high");
                suggestion.additionalInfo = "Frame " + currentRender.RenderedFrames + "   CPU Average: " + cpuAverage + "/" + cpuMaxAllowed +
                                            "    RAM x Thread: " + ramPerThread + "   Free RAM:" + freeRam + " / " + minRamToAddThread +
                                            " Time Since Last Change: " + DateTimeTools.SecondsToHumanReadable((long)secondsSinceLastChange) + "/" + minSecondsToRemoveThread;
                
                bottleneck = BOTTLENECK_CPU;
                suggestion.bottleneck = bottleneck;
                
                return suggestion;
            }
            return suggestion;
        }

        public void printProfileInfo()
        {
        }

        /// <summary>
        /// start reapplies the stored style, so a style changed mid-job affects the initial ramp
        /// timing only at the next start.
        /// </summary>
        public void changeManagementStyle(int newStyle)
        {
            currentStyle = newStyle;
            switch (newStyle)
            {
                case STYLE_CHILL:
                    // The styles run from cautious to aggressive: the margin falls from 1.75 to
                    // 0.9 while the wait before a CPU removal grows from 300 to 900 s.
                    safetyMarginFactor = 1.75;
                    maxCpuReadings = 200;
                    maxCriticalRamHits = 6;
                    cpuMinAllowed = 70;
                    cpuMaxAllowed = 95;
                    minSecondsToAddThread = 120;
                    minSecondsToRemoveThread = 300;
                    minRamToAddThread = 7000;
                    minRamToRemoveThread = 6000;

                    break;
                case STYLE_BALANCED:
                    safetyMarginFactor = 1.4;
                    maxCriticalRamHits = 15;
                    maxCpuReadings = 60;
                    cpuMinAllowed = 85;
                    cpuMaxAllowed = 99;
                    minSecondsToAddThread = 120;
                    minSecondsToRemoveThread = 360;
                    minRamToAddThread = 6000;
                    minRamToRemoveThread = 5000;
                    break;

                case STYLE_DEMANDING:
                    safetyMarginFactor = 1.1;
                    maxCriticalRamHits = 30;
                    maxCpuReadings = 30;
                    cpuMinAllowed = 90;
                    cpuMaxAllowed = 99.5;
                    minSecondsToAddThread = 90;
                    minSecondsToRemoveThread = 400;
                    minRamToAddThread = 4000;
                    minRamToRemoveThread = 1800;
                    break;

                case STYLE_DICTATOR:
                    // The only factor below 1: the RAM check passes with less free memory than one
                    // thread's measured share, and the initial ramp uses about 0.59.
                    safetyMarginFactor = 0.9;
                    maxCriticalRamHits = 60;
                    maxCpuReadings = 15;
                    cpuMinAllowed = 92;
                    cpuMaxAllowed = 100;
                    minSecondsToAddThread = 90;
                    minSecondsToRemoveThread = 900;
                    minRamToAddThread = 5000;
                    minRamToRemoveThread = 3000;
                    break;
            }
        }
    }
}
