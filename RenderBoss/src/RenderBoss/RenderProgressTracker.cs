using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RenderBoss
{
    /// <summary>
    /// Progress of a job on one machine (RenderJob.localProgress); sent to the other machines as JSON in RenderProgress packets.
    /// </summary>
    public class RenderProgressTracker
    {
        public string jobName;
        public string machineName = Environment.MachineName;
        public DateTime etaUTC = DateTime.MinValue;
        public long etaInSeconds = -1;
        public int percentageDone = 0;
        public long RenderedFrames = 0;
        public bool HasYielded = false;
        public bool stopped = false;
        public bool stoppedByUser = false;
        public bool isRenderingFinalVideo = false;
        public bool finished = false;
        public int aeFinishedLineCount = 0;
        public DateTime timestampUTC = DateTime.UtcNow;

        [JsonIgnore]
        internal List<RenderProgressTracker> snapshots = new List<RenderProgressTracker>();

        /// <summary>
        /// Keeps a copy of the current state, stamped with the time it was taken.
        /// </summary>
        public void takeSnapshot()
        {
            timestampUTC = DateTime.UtcNow;
            var copy = (RenderProgressTracker)MemberwiseClone();
            copy.snapshots = null;
            snapshots.Add(copy);
        }
    }
}
