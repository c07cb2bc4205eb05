/*
 * Settings for thread tuning; the constructor caps maxThreads at a percentage of the CPU cores.
 */
namespace RenderBoss
{
    public class BossAIProfile : SelfLogging
    {
        public bool standardDeviationThresholdisDynamic { get; set; } = false;
        public double standardDeviationThreshold { get; set; } = 1000;//1k
        public double dynamicThresholdFactor { get; set; } = 0.2;
                        
        public int minThreadSamples { get; set; } = 3;

        public int maxThreads { get; set; } = PerformanceData.CpuCoreCount;
        public int maxThreadsAsPercentageOfCores { get; set; } = 100;
       
        public BossAIProfile(int threadsAsPercentageOfCores = 100)
        {
            maxThreadsAsPercentageOfCores = threadsAsPercentageOfCores;
            // Uses integer math with a floor of 2: 8 cores at 50% gives 4, while 2 cores at 50%
            // gives 1, which is raised to 2.
            int max = PerformanceData.CpuCoreCount * threadsAsPercentageOfCores / 100;
            if (max < 2)
                max = 2;
            maxThreads = max;
        }
    }
}
