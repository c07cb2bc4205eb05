/*
 * Holds render statistics: per-frame data points, a total frame count, and CPU and GPU names.
 * calculateAverageSpeed averages the points' render speed and stores the result in
 * averageSpeedFps.
 */
using System.Collections.Generic;

namespace RenderBoss {
    public class RenderStats {

        private readonly List<RenderDataPoint> data = new List<RenderDataPoint>();

        public double averageSpeedFps { get; private set; }

        public int totalFrames = 0;

        public string CpuName = null;
        public string GpuName = null;


        public double calculateAverageSpeed() {
            // With no points it returns 0 and leaves averageSpeedFps unchanged. With points of 20
            // and 30 fps it stores and returns 25.
            if (data.Count == 0) return 0;
            double sum = 0;
            foreach (var p in data) {
                sum += p.speedRenderFps;
            }
            averageSpeedFps = sum / data.Count;
            return averageSpeedFps;
        }
    }

    public class RenderDataPoint {
        public int frame;
        public float cpuUsage;
        public double availableRam;
        public double availableGpuRam;
        public int threadsActive;
        public string format;
        public double speedRenderFps;
    }
}
