/*
 * Holds the figures of one frame as plain public fields, and Newtonsoft.Json writes them as they
 * are when telemetry is exported. Rqi is the one exception: it is skipped in JSON, and RqIndex
 * carries its index instead.
 */
using Newtonsoft.Json;
using System;

namespace RenderBoss
{
    /// <summary>
    /// Figures of one rendered frame (filled by RenderProgressCalculator and RenderBoss while rendering).
    /// </summary>
    public class FrameTelemetrySnapshot
    {
        public int ActiveThreadCount;
        public int RenderingThreadCount;
        public int FrameNumber;
        public int FrameWidth;
        public int FrameHeight;
        public int OwnerThread;
        public int RqIndex;
        public int SampleSizeUsedForLocalThread;
        public int MillisPerFrame;

        public long AverageMillisPerFrameGlobal;
        public long AverageMillisPerFramePerLocalThread;
        public long EstimatedMillisRemaining;
        public long FrameElapsedMillis;
        public long millisElapsedTotal;
        public long PixelsPerFrame;
        public long RamUsageThread;
        public long frameDelta;

        public float RamUsageTotal;
        public double CpuUsage;
        [JsonIgnore]
        public AERenderQueueItem Rqi;
        public DateTime Timestamp;

        public bool stopped;
        public bool stoppedByUser;
        public bool yielded;
    }
}
