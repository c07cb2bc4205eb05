/*
 * Turns frame-progress packets from the render into telemetry snapshots, progress percentages and
 * time-remaining estimates for a RenderJob. setRenderStart must run first so that the start and
 * last-frame timestamps are set before any interval is measured. calculateCurrentFrameData is
 * called for each packet and, only when the finished-frame count moves forward, builds a snapshot
 * and advances the job's RenderedFrames. saveFrameSample stores that snapshot, calculateETA blends
 * per-thread, global and per-queue-item averages into an estimate, and calculatePercentageDone
 * turns the same counts into a percentage that never goes down. All of these read and write the
 * shared RenderJob, whose RenderedFrames is the common progress counter.
 */
using NvAPIWrapper;
using NvAPIWrapper.GPU;
using NvAPIWrapper.Native;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RenderBoss
{
    class RenderProgressCalculator : SelfLogging
    {
        RenderJob currentRender;

        /// <summary>
        /// Cached sum of FramesMM and FramesImg; while it is still zero or negative it is
        /// recomputed on every read, so it picks up the counts once the job has them and then stays
        /// fixed.
        /// </summary>
        internal long totalNonVideoFrames
        {
            get
            {
                if (_totalNonVideoFrames <= 0)
                    if (currentRender != null)
                        _totalNonVideoFrames = currentRender.FramesMM + currentRender.FramesImg;

                return _totalNonVideoFrames;
            }
        }

        /// <summary>
        /// Video frames count toward progress only when bossInfoLocal exists and
        /// finalVideoProcessing is not positive; in every other case this reads 0.
        /// </summary>
        long totalVideoFrames
        {
            get
            {
                if (currentRender?.bossInfoLocal == null)
                    return 0;
                else if (currentRender?.bossInfoLocal.finalVideoProcessing > 0)
                    return 0;
                return currentRender.FramesVid;
            }
        }

        long totalFrames
        {
            get
            {
                if (currentRender?.bossInfoLocal == null)
                    return 0;
                return currentRender.bossInfoLocal.totalFrames;
            }
        }

        /// <summary>
        /// Every snapshot passed to saveFrameSample, kept in call order.
        /// </summary>
        public List<FrameTelemetrySnapshot> frameSamples { get; private set; } = new List<FrameTelemetrySnapshot>();

        /// <summary>
        /// Timestamp of the last packet that advanced the frame count; while it is 0, multi-frame
        /// intervals are measured as 0.
        /// </summary>
        long lastFrameTimeStamp = 0;
        long startTimestamp = 0;
        long etaForVideo = 0;
       
        /// <summary>
        /// Blended milliseconds per frame, kept between calculateETA calls; it is reassigned only
        /// once RenderedFrames is 1 or more, so the last value carries over otherwise.
        /// </summary>
        long combinedMillisPerFrame;
        long _totalNonVideoFrames = 0;
        int maxSamples = 10;
        long millisElapsedTotal = 0;
        long millisElapsedCurrentFrame = 0;
 

        bool useMedianForEta = true;

        internal RenderProgressCalculator(RenderJob render, bool useMedianForEta)
        {
            currentRender = render;
        }

        /// <summary>
        /// Both timestamps start at this packet's time, so the first frame interval and the total
        /// elapsed time are measured from it.
        /// </summary>
        internal void setRenderStart(AECommPacket entry)
        {
            lastFrameTimeStamp = entry.timestamp;

            startTimestamp = entry.timestamp;
        }



        /// <summary>
        /// Formats milliseconds as seconds with two decimals; for example 1234 gives 1.23 in the
        /// current culture's number format.
        /// </summary>
        private static string Secs(long millis)
        {
            return (millis / 1000.0).ToString("0.00");
        }

        /// <summary>
        /// Returns a new snapshot only when the finished-frame total, worked out from the packet's
        /// frame number within the current queue item, is above RenderedFrames. It returns null for
        /// a null packet or queue item and for any packet that brings no forward progress.
        /// </summary>
        internal FrameTelemetrySnapshot calculateCurrentFrameData(AECommPacket entry)
        {
            if (currentRender?.currentRqi == null || entry == null)
            {
                return null;
            }

            long calc_frame = currentRender.getTotalFramesFinishedByRQI(currentRender.currentRqi, entry.frameNumber);


            // If the computed count jumps ahead of RenderedFrames by at least the item's frame
            // count minus the active threads on all machines, the count is recomputed without the
            // frame number. For example, with durationFrames 100 and 4 threads, a jump of 96 or
            // more triggers the recount.
            if (currentRender?.currentRqi != null)
                if(calc_frame - currentRender.RenderedFrames >= currentRender.currentRqi.durationFrames - currentRender.activeThreadsInAllMachines)
                {
                    Log($"Calculated Frame corrected. OG: {currentRender.RenderedFrames} -> {calc_frame} ", Logger.print_debug_ETA);
                    calc_frame = currentRender.getTotalFramesFinishedByRQI(currentRender.currentRqi);
                    Log($" Now: {currentRender.RenderedFrames} -> {calc_frame} | Delta: {calc_frame - currentRender.RenderedFrames} - Comp Frames: {currentRender.currentRqi.durationFrames} Threads: {currentRender.activeThreadsInAllMachines}", Logger.print_debug_ETA);

                }

            if (calc_frame >= 0 && entry.frameNumber >= 0)
            {

                string t = "";
                if (currentRender.isRenderingVideos)
                    t = "(vid)";

                Logger.Add($"RQI: {currentRender?.currentRqi.rqIndex}{t} Calculated Frame: {calc_frame} Rendered: {currentRender.RenderedFrames}"
                    + $" | Output: {currentRender.currentRqi?.file} Frame: {entry.frameNumber}", Logger.print_debug_ETA, false);

            }



            // Only forward progress yields a snapshot; repeated or older frame reports return null
            // and leave RenderedFrames unchanged.
            if (calc_frame > currentRender.RenderedFrames)
            {

                FrameTelemetrySnapshot ftd = new FrameTelemetrySnapshot();
                long deltaFrames = calc_frame - currentRender.RenderedFrames;

                millisElapsedCurrentFrame = entry.elapsed;

                // A packet without a frame number has already overwritten
                // millisElapsedCurrentFrame above, but it yields no snapshot and does not advance
                // RenderedFrames.
                if (entry.frameNumber == -1)
                    return null;

                // When several frames finished since the last advancing packet, the timestamp gap
                // is split evenly between them, so 30000 over 3 frames gives 10000 per frame,
                // instead of using one frame's elapsed time.
                if (deltaFrames > 1)
                {
                    long timeDelta;
                    timeDelta = 0;

                    if (lastFrameTimeStamp != 0)
                        if (entry.timestamp != 0)
                            timeDelta = entry.timestamp - lastFrameTimeStamp;

                    millisElapsedCurrentFrame = timeDelta / deltaFrames;

                    Logger.Add($" Frame Delta: {deltaFrames}  Millis Per Frame {millisElapsedCurrentFrame}   Millis Delta: {timeDelta} ", Logger.print_debug_ETA, false);

                }

                // Elapsed time since setRenderStart, measured between packet timestamps.
                millisElapsedTotal = entry.timestamp - startTimestamp;
               
                ftd.frameDelta = deltaFrames;

                ftd.OwnerThread = entry.threadNumber;
                ftd.MillisPerFrame = (int)millisElapsedCurrentFrame;
                ftd.FrameElapsedMillis = entry.elapsed;
                ftd.FrameNumber = (int)calc_frame;
                ftd.CpuUsage = PerformanceData.GetCpuAverage();
                ftd.RamUsageTotal = PerformanceData.TotalRam - PerformanceData.GetFreeRam();
                ftd.RamUsageThread = entry.memoryInUse;
                ftd.FrameWidth = currentRender.currentRqi.frameWidth;
                ftd.FrameHeight = currentRender.currentRqi.frameHeight;

                ftd.PixelsPerFrame = ftd.FrameWidth * ftd.FrameHeight;
                // Local time is the fallback. It is replaced by the packet's Unix timestamp when
                // that is positive, and a failed conversion is logged and leaves the fallback in
                // place.
                ftd.Timestamp = DateTime.Now;


                long tsInt = entry.timestamp;
                try
                {
                    if (tsInt > 0)
                        ftd.Timestamp = QuaviBex.DateTimeTools.FromUnixTime(tsInt);
                }
                catch (Exception E)
                {
                    LogError(E, $"Setting timestamp - {tsInt}");
                }

                ftd.Rqi = currentRender.currentRqi;

                ftd.millisElapsedTotal = millisElapsedTotal;
                ftd.yielded = currentRender.localProgress.HasYielded;
                ftd.stopped = currentRender.localProgress.stopped;
                ftd.stoppedByUser = currentRender.localProgress.stoppedByUser;

                // Updating the last timestamp and RenderedFrames here makes the next packet's
                // frame delta and interval relative to this one.
                lastFrameTimeStamp = entry.timestamp;

                currentRender.RenderedFrames = calc_frame;

                return ftd;
            }

            return null;
        }

        /// <summary>
        /// Keeps the snapshot locally and also hands it to the job's telemetry, which calculateETA
        /// queries through getRqiAverageMillis.
        /// </summary>
        internal void saveFrameSample(FrameTelemetrySnapshot snap)
        {
            frameSamples.Add(snap);

            currentRender.telemetry.AddSnapshot_SortedByRqi(snap);
        }

        /// <summary>
        /// Builds the stats panel values from the snapshot, with millisecond timings converted to
        /// seconds.
        /// </summary>
        internal StatsPanelInfo GetInfoForUI(FrameTelemetrySnapshot snap)
        {
            StatsPanelInfo info = new StatsPanelInfo();

            info.LastFrameTime = Secs(millisElapsedCurrentFrame);
            info.LastFrameTime = Secs(snap.FrameElapsedMillis);
            info.AvgSecsPerFramePerThreadTime = Secs(snap.AverageMillisPerFramePerLocalThread);
            info.OverallSecsPerFrame = Secs(snap.AverageMillisPerFrameGlobal);
            info.frameNumber = snap.FrameNumber;
            info.threadCount = snap.RenderingThreadCount;
            info.averageSecsPerThread = snap.AverageMillisPerFramePerLocalThread / 1000.0;
            info.isRenderingVideo = snap.Rqi.renderingVideo;


            // Video-only jobs, and jobs with no FramesMM and no multimachinifyOnRender, show
            // progress against all frames. Other jobs count against the non-video frames with the
            // rendered count capped, so 130 rendered of 120 shows 120/120.
            if (currentRender.bossInfoLocal.videoOnly || (currentRender.FramesMM == 0 && !currentRender.bossInfoLocal.multimachinifyOnRender))
                info.FrameCount = $"{currentRender.RenderedFrames}/{currentRender.bossInfoLocal.totalFrames}";
            else
                info.FrameCount = $"{Math.Min(currentRender.RenderedFrames, totalNonVideoFrames)}/{totalNonVideoFrames}";

            return info;
        }

        /// <summary>
        /// Returns the snapshot with EstimatedMillisRemaining set, plus a status line giving the
        /// thread count, the finish clock time, the remaining time and the elapsed time.
        /// </summary>
        internal Tuple<FrameTelemetrySnapshot,string> calculateETA(FrameTelemetrySnapshot snap, bool usePixelsToCalculateEta)
        {
            string logChannel = Logger.print_debug_ETA;

            long renderMillisAverage = currentRender.telemetry.getRqiAverageMillis(snap);

            string threadEta = string.Empty;
            threadEta = $"TH:{snap.RenderingThreadCount} ";

            // The first frame has no averages yet, so its own time is used. From the second frame
            // on, a weighted mean is taken: the local per-thread average times 3, the global
            // average times 2, and the per-item average times 1 unless that average is 0. For
            // example, 1200, 1000 and 900 give (3600+2000+900)/6, about 1083 ms.
            if (currentRender.RenderedFrames == 1)
            {
                combinedMillisPerFrame = millisElapsedCurrentFrame;
            }
            else if (currentRender.RenderedFrames > 1)
            {
                int avgWeigth = 2;
                int threadAvgWeight = 3;
                int renderAverageWeight = 1;

                if (renderMillisAverage == 0)
                    renderAverageWeight = 0;

                combinedMillisPerFrame =
                    (snap.AverageMillisPerFramePerLocalThread * threadAvgWeight
                    + snap.AverageMillisPerFrameGlobal * avgWeigth
                    + renderMillisAverage * renderAverageWeight)

                    / (avgWeigth + threadAvgWeight + renderAverageWeight);
            }


            long etaForVideo = 0;


            // Without multimachinifyOnRender, the estimate is the frames left in the whole job
            // times the last frame's time.
            if (!currentRender.bossInfoLocal.multimachinifyOnRender)
            {
                string frameCount = $"Frame {currentRender.RenderedFrames}/{totalFrames}";

                etaForVideo = (totalFrames - currentRender.RenderedFrames) * millisElapsedCurrentFrame;

                Logger.Add($"{frameCount} - ETA in millis: {etaForVideo}", logChannel, false);
            }
            else if (currentRender.RenderedFrames < totalNonVideoFrames || !currentRender.bossInfoLocal.multimachinifyOnRender)
            {
                string frameCount = $"Frame {currentRender.RenderedFrames}/{totalNonVideoFrames} Video: {currentRender.FramesVid}";

                // Pixel mode divides the current item's totalPixels by the blended time to get a
                // rate and applies it to the job's remaining pixels. For example, 2,073,600 px at
                // 1000 ms is 2073.6 px/ms, so 207,360,000 px left gives 100,000 ms.
                if (combinedMillisPerFrame > 0 && currentRender.currentRqi?.totalPixels > 0 && usePixelsToCalculateEta)
                {
                    long rqiFrameTotal = (long)currentRender.currentRqi?.totalPixels;
                    double pixelsPerMillis = (double) rqiFrameTotal / combinedMillisPerFrame;
                    long pixelsLeft = currentRender.totalPixels - currentRender.calculatePixelsRendered(-1);

                    etaForVideo = (long)(pixelsLeft / pixelsPerMillis);

                    Logger.Add($"{frameCount} - ETA in millis (using px): {etaForVideo} | Pixels Left: {pixelsLeft} | Pixels Per Millis: {pixelsPerMillis}", logChannel, false);
                }
                else
                {
                    // Before the halfway point the frame estimate is scaled down, from 0.4 at
                    // frame 0 rising linearly to 1 at half. For example, with 200 frames and 50
                    // done: half is 100, the factor is 1 - 50*0.6/100 = 0.7, and the estimate is
                    // 150 frames × 0.7 × the blended time.
                    long halfNonVideFrames = totalNonVideoFrames/2;

                    if(currentRender.RenderedFrames < halfNonVideFrames)
                    {
                        double modifer = 0.6;
                        double factor = 1 - (halfNonVideFrames - currentRender.RenderedFrames) * (modifer / halfNonVideFrames);
                        etaForVideo = (long)((totalNonVideoFrames - currentRender.RenderedFrames) * factor * combinedMillisPerFrame);

                        Logger.Add($"{frameCount} - ETA in millis: {etaForVideo} (Adjusted, factor: {factor}) | Output Average: {renderMillisAverage}", logChannel, false);

                    }
                    else
                    {
                        etaForVideo = (totalNonVideoFrames - currentRender.RenderedFrames) * combinedMillisPerFrame;

                        Logger.Add($"{frameCount} - ETA in millis: {etaForVideo} | Output Average: {renderMillisAverage}", logChannel, false);
                    }
                }
            }

            // Negative results are clamped to 0 before the frame-only part is stored as mmEta in
            // whole seconds; the video time is added afterwards, so mmEta excludes it.
            if (etaForVideo < 0)
                etaForVideo = 0;
            currentRender.currentStatus.mmEta = (int)(etaForVideo / 1000);

            // Item3 of the job's video calculation is added to the estimate as further
            // milliseconds.
            var outputTuple = currentRender.calculateVideoMillisAndFrames();

            int vidFinalFrTime = outputTuple.Item1;
            var vidFramesEta = outputTuple.Item3;
            etaForVideo += vidFramesEta;

            currentRender.VideoFramesToRender = totalVideoFrames;

            string etaHR = DateTimeTools.MillisToHumanReadable(etaForVideo);

            string elapsedTimeHR = DateTimeTools.SecondsToHumanReadable((int)(DateTime.Now - currentRender.getTimeStarted()).TotalSeconds);
            DateTime finishingETA = DateTime.Now;

            // AddMilliseconds throws when the result falls outside DateTime's range; the error is
            // logged and the current time is shown as the finish time.
            try
            {
                finishingETA = finishingETA.AddMilliseconds(etaForVideo);
            }
            catch (Exception E)
            {
                LogError(E, $"Adding ETA Millis ({etaForVideo}) to Estimated render finish time");
            }

            threadEta += $"  ETA: {finishingETA.ToLongTimeString()} | " + etaHR + " | " + $"Elapsed: {elapsedTimeHR}";

            snap.EstimatedMillisRemaining = etaForVideo;

            return new Tuple<FrameTelemetrySnapshot, string>(snap, threadEta);
        }
        

        /// <summary>
        /// Without multimachinifyOnRender the percentage is rendered frames over all frames. With
        /// it and no video frames counted, it is rendered frames over non-video frames. Otherwise
        /// non-video frames fill 0 to 90% and frames beyond them fill the last 10% across the video
        /// frames; for example, 120 non-video and 20 video frames with 130 rendered give 90 +
        /// 10*10/20 = 95%.
        /// </summary>
        internal int calculatePercentageDone(FrameTelemetrySnapshot snap)
        {
            string logChannel = Logger.print_debug_percentDone;

            Log($"Total Frames: {totalFrames} | Non-Video Frames: {totalNonVideoFrames} (MM {currentRender.FramesMM} + IMG {currentRender.FramesImg}) | Video Frames: {totalVideoFrames}", logChannel);
            int percentageDone = 0;

            // Nothing is computed when totalFrames is 0, or when multimachinifyOnRender is set and
            // there are no non-video frames; in each branch that does run, the divisor is nonzero.
            if (totalFrames > 0 && (totalNonVideoFrames > 0 || !currentRender.bossInfoLocal.multimachinifyOnRender))
            {
                if (!currentRender.bossInfoLocal.multimachinifyOnRender)
                {
                    percentageDone = (int)(100 * currentRender.RenderedFrames / totalFrames);
                    Log($"No MM on Render. % = 100 * {currentRender.RenderedFrames} / {totalFrames} = {percentageDone}%", logChannel);

                }
                else if (currentRender.bossInfoLocal.finalVideoProcessing > 0 || totalVideoFrames == 0)
                {
                    percentageDone = (int)(100 * currentRender.RenderedFrames / totalNonVideoFrames);
                    Log($"Rendering in AME. % = 100 * {currentRender.RenderedFrames} / {totalNonVideoFrames} = {percentageDone}%", logChannel);

                }
                else
                {
                   
                    if (currentRender.RenderedFrames > totalNonVideoFrames)
                    {
                        int v = (int)(currentRender.RenderedFrames - totalNonVideoFrames);
                        percentageDone = 90 + (int)(10 * v / totalVideoFrames);
                         Log($"Rendering Videos. % = 90 + (10 * {v} / {totalVideoFrames}) = {percentageDone}%", logChannel);

                    }
                    else
                    {
                        percentageDone = (int)(90 * currentRender.RenderedFrames / totalNonVideoFrames);
                        Log($"Rendering Frames. % = 90 * {currentRender.RenderedFrames} / {totalNonVideoFrames} = {percentageDone}%", logChannel);

                    }


                }

            }

            // The stored percentage only rises: a lower result is ignored, updateProgress runs
            // only on an increase, and the stored value is then capped at 100.
            if (percentageDone > currentRender.localProgress.percentageDone)
            {
                currentRender.localProgress.percentageDone = percentageDone;
                currentRender.updateProgress();
            }

            if (currentRender.localProgress.percentageDone > 100)
                currentRender.localProgress.percentageDone = 100;

            return currentRender.localProgress.percentageDone;
        }
    }
}
