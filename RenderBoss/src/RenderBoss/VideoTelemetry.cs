/*
 * Keeps per-resolution estimates of how long a video frame takes to render, keyed by pixel count,
 * and predicts the time for any pixel count from a straight line through two stored points. Raw
 * timings enter through addVideoTimeSample and stay in recentVideoTimeSamples until
 * processRecentVideoTimeSamples folds them into averageMillisPerVideoFrame. calculateMillisTimeFor
 * asks calculateSlopeAndOffset for a line fitted to that table, evaluates it and caches the
 * truncated result. save and load keep the object as JSON in an app-folder file, but load takes
 * back only the averages table.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using QuaviBex;
using System.Threading;

namespace RenderBoss
{
    class VideoTelemetry : SelfLogging
    {
        /// <summary>
        /// OK to save
        /// </summary>
        public Dictionary<long, MillisPerVideoFrameSample> averageMillisPerVideoFrame = new Dictionary<long, MillisPerVideoFrameSample>()
        {
            { 1920 * 1080, new MillisPerVideoFrameSample(1920,1080, 200) },
            { 4096 * 2160, new MillisPerVideoFrameSample(4096,2160, 500)}
        };

        /// <summary>
        /// Raw samples grouped by width*height. Each list is emptied by
        /// processRecentVideoTimeSamples but its key stays. Json.NET skips internal members by
        /// default, so this is not saved.
        /// </summary>
        internal Dictionary<long, List<MillisPerVideoFrameSample>> recentVideoTimeSamples = new Dictionary<long, List<MillisPerVideoFrameSample>>();

        internal Dictionary<long, Tuple<double,double>> slopeAndOffsetCache = new Dictionary<long, Tuple<double, double>>();
        /// <summary>
        /// Fallback line used when the averages table has fewer than two sizes. For example,
        /// 1920x1080 = 2,073,600 pixels gives 63.08 + 2,073,600 * 0.0000872484, which is about 244
        /// ms.
        /// </summary>
        private double defaultOffset = 63.08163265;
        private double defaultSlope = 0.00008724844104;

        /// <summary>
        /// No need to save
        /// </summary>
        public Dictionary<long, long> cachedCalculatedMillisPerVideoFrame = new Dictionary<long, long>();

        /// <summary>
        /// The path is built again on each access.
        /// </summary>
        internal string saveFile => IO.GetFilepathInAppFolder("video.telemetry");

        private RenderBoss boss;

        /// <summary>
        /// The parent is only checked by MachineInfo, which leaves the GPU entry empty until this
        /// has been called.
        /// </summary>
        public void setParent(RenderBoss parent)
        {
            boss = parent;
        }

        /// <summary>
        /// Saves the telemetry
        /// </summary>
        public void save(string file = null)
        {
            if (file == null)
                file = saveFile;
            // Serialization runs outside the try, so a failure here reaches the caller and only
            // write errors are logged. Json.NET writes public members, so the averages, the cached
            // estimates and a freshly built MachineInfo are saved.
            var serialized = JsonConvert.SerializeObject(this);
            try
            {
                File.WriteAllText(file, serialized);

                Log("Saved Telemetry data.");

            }
            catch (Exception e)
            {
                LogError(e, "Couldn't save Telemetry data", true);
            }

        }

        public void load()
        {
            if (!File.Exists(saveFile))
            {
                Log("Telemetry file not found.");
                return;
            }
            try
            {
                VideoTelemetry telemetry = null;
                int attempt = 0;
                // Up to five read attempts with a 30 ms pause after each failure. If every attempt
                // fails, telemetry stays null and the method returns early.
                while (attempt < 5)
                {
                    try
                    {
                        var serialized = IO.TryReadFileText(saveFile);
                        telemetry = JsonConvert.DeserializeObject<VideoTelemetry>(serialized);
                        break;
                    }
                    catch (Exception) //occasionally fails due to file in use
                    {
                        Thread.Sleep(30);
                    }
                    attempt++;
                }

                if(telemetry == null)
                {
                    Log("Couldn't load telemetry data.");
                    return;
                }
                // Only the averages table is taken, and only if it has at least two sizes, because
                // that is the minimum calculateSlopeAndOffset needs to fit a line. Everything else
                // read from the file is dropped.
                if (telemetry?.averageMillisPerVideoFrame != null)
                    if (telemetry.averageMillisPerVideoFrame.Count >= 2)
                        averageMillisPerVideoFrame = telemetry.averageMillisPerVideoFrame;

                Log("Loaded telemetry data.");

            }
            catch (Exception e)
            {
                Logger.Add(e, "Trying to load telemetry data.");
            }
        }

        /// <summary>
        /// Only records the sample. Nothing reaches the averages until
        /// processRecentVideoTimeSamples runs.
        /// </summary>
        internal void addVideoTimeSample(int width, int height, int millis)
        {
            MillisPerVideoFrameSample frameData = new MillisPerVideoFrameSample(width, height, millis);
            // The key is width*height, for example 1920x1080 gives 2,073,600. A sample for
            // 1080x1920 therefore shares a list with 1920x1080.
            if (recentVideoTimeSamples.TryGetValue(frameData.pixels, out var outList))
                outList.Add(frameData);
            else
                recentVideoTimeSamples.Add(frameData.pixels, new List<MillisPerVideoFrameSample> { frameData });
        }

        /// <summary>
        /// Gets the number of millisseconds to complete X pixels of video frame
        /// </summary>
        /// <param name="Px"></param>
        /// <param name="useCacheIfAvailable"></param>
        /// <returns></returns>
        public long calculateMillisTimeFor(long Px, bool useCacheIfAvailable = false)
        {
            //get cached value if available
            if (useCacheIfAvailable)
            {
                try
                {
                    // A missing key makes the indexer throw. The catch swallows that, and the
                    // method falls through to a fresh calculation.
                    return cachedCalculatedMillisPerVideoFrame[Px];
                }
                catch (Exception)
                {

                }
            }

            //no cached value, calculate
            calculateSlopeAndOffset(Px, out var slope, out var offset);

            var pixels = Px;

            var m = offset + slope * pixels;

            // A fitted line with a negative offset can give zero or below for small frames, so the
            // estimate never drops below 1 ms.
            if (m <= 0) m = 1;

            //update cache
            try
            {
                // The cast truncates, so 244.9 is stored and returned as 244. Add throws if the
                // key exists, and the indexer then overwrites the old value.
                cachedCalculatedMillisPerVideoFrame.Add(Px, (long)m);
            }
            catch (Exception) //already exists
            {
                try
                {
                    cachedCalculatedMillisPerVideoFrame[Px] = (long)m;
                }
                catch (Exception)
                {
                }
            }

            return (long)m;
        }


        /// <summary>
        /// Picks two known sizes and passes back the line through their (pixels, millis) points, so
        /// calculateMillisTimeFor gets millis = offset + slope * pixels.
        /// </summary>
        public void calculateSlopeAndOffset(long Px, out double slope, out double offset)
        {
            //if we don't have data from before, return default
            if (averageMillisPerVideoFrame.Count < 2) //we need at least two frame sizes to calculate slope and offset
            {
                slope = defaultSlope;
                offset = defaultOffset;
            }
            else //do a real calculation
            {
                // Starting from the defaults means that when both chosen points share a pixel
                // count, the default line is returned.
                double currentSlope = defaultSlope, currentOffset = defaultOffset;

                var twoClosestPixelCounts = new long[2] { 0, 0 };
                var twoClosestMillisTimes = new long[2] { 0, 0 };

                // With exactly two sizes, both are used in dictionary enumeration order, whatever
                // Px is.
                if (averageMillisPerVideoFrame.Count == 2) //if we only have two, no need to find closest pixels
                {
                    int i = 0;
                    foreach (var keyAndVal in averageMillisPerVideoFrame)
                    {
                        if (i < twoClosestMillisTimes.Length)
                        {
                            twoClosestPixelCounts[i] = keyAndVal.Key;
                            twoClosestMillisTimes[i] = keyAndVal.Value.millis;
                        }
                        i++;
                    }
                }
                else
                {
                    // Greedy choice of the two sizes nearest Px, with 0 marking an empty slot. The
                    // first two entries fill the slots. After that, a slot can be replaced only if
                    // it is at least as far from Px as the other slot and the new key differs from
                    // the other slot. Example with Px = 2,000,000: the slots hold 1,000,000 and
                    // 3,000,000. The next key, 2,100,000, checks slot 0 first, whose distance of
                    // 1,000,000 ties the other slot's, and replaces it because it is only 100,000
                    // away.
                    foreach (var keyAndVal in averageMillisPerVideoFrame)
                    {
                        for (int i = 0; i < twoClosestPixelCounts.Length; i++)
                        {
                            if (twoClosestPixelCounts[i] == 0) //no data stored yet
                            {
                                twoClosestPixelCounts[i] = keyAndVal.Key;
                                twoClosestMillisTimes[i] = keyAndVal.Value.millis;
                                break;
                            }
                            else
                            {
                                var adjacent = 1 - i;
                                var oldDiff = Math.Abs(Px - twoClosestPixelCounts[i]);
                                var newDiff = Math.Abs(Px - keyAndVal.Key);

                                if (twoClosestPixelCounts[adjacent] != keyAndVal.Key && twoClosestPixelCounts[adjacent] != 0
                                    && oldDiff >= Math.Abs(Px - twoClosestPixelCounts[adjacent])) //if value is different from adjacent, compare against the farther slot
                                {
                                    if (newDiff < oldDiff)
                                    {
                                        twoClosestPixelCounts[i] = keyAndVal.Key;
                                        twoClosestMillisTimes[i] = keyAndVal.Value.millis;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }

                // Skipping equal pixel counts avoids dividing by zero. With the starting table
                // (2,073,600, 200) and (8,847,360, 500), slope = -300 / -6,773,760, about
                // 0.0000443, and offset = 500 - 8,847,360 * 0.0000443, about 108.2.
                if (twoClosestPixelCounts[0] != twoClosestPixelCounts[1]) //avoid div by 0
                {
                    //  y1 - y0
                    //m=
                    // x1 - x0

                    currentSlope = ((twoClosestMillisTimes[0] - twoClosestMillisTimes[1]) / ((double)twoClosestPixelCounts[0] - twoClosestPixelCounts[1]));

                    // b = y1    - x1 * a
                    currentOffset = twoClosestMillisTimes[1] - (twoClosestPixelCounts[1] * currentSlope);
                }

                slope = currentSlope;
                offset = currentOffset;
            }
        }

        /// <summary>
        /// Rebuilt on every read. The empty setter stores nothing, so values read from a saved file
        /// are discarded.
        /// </summary>
        public Dictionary<string, string> MachineInfo
        {
            get
            {
                var aeYears = string.Join(", ", AdobeTools.InstalledAEVersionYears());

                string gpu = "";

                if(boss != null)
                    gpu = PerformanceData.GpuList;

                var newMachine = new Dictionary<string, string>()
                {
                    { "Machine", Environment.MachineName },
                    { "OS", Tools.GetOSFullName() },
                    { "CPU(s)", PerformanceData.GetCPUNames() },
                    { "RAM", PerformanceData.TotalRam.ToString() },
                    { "GPU(s)", gpu },
                    { "Render Boss Version", RenderBoss.Info.Version },
                    { "AE Installed", aeYears }
                };

                return newMachine;
            }
            private set { }
        }


        /// <summary>
        /// Converts raw data in 'recentVideoTimeSamples' to 'averageMillisPerVideoFrame'
        /// </summary>
        internal void processRecentVideoTimeSamples()
        {
            // Each batch is averaged with integer division. A new size is added as is, while a
            // known size is blended two parts old to one part new. For example, old 200 and a
            // batch average of 260 give (400 + 260) / 3 = 220.
            foreach (var kvp in recentVideoTimeSamples)
            {
                var Px = kvp.Key;
                var dataList = kvp.Value;

                // All samples in a list share a pixel count, so width and height come from the
                // last sample.
                int millisSum = 0, frameWidth = 0, frameHeight = 0;

                if (dataList.Count == 0)
                    continue;

                foreach (var data in dataList)
                {
                    millisSum += data.millis;
                    frameWidth = data.frameWidth;
                    frameHeight = data.frameHeight;
                }

                var averageMillis = millisSum / dataList.Count;

                if (averageMillisPerVideoFrame.TryGetValue(Px, out var average))
                {
                    // The sample object is changed in place, which updates the dictionary entry
                    // without reassigning it.
                    average.millis = (average.millis * 2 + averageMillis) / 3;
                    Log($"Combined {dataList.Count} samples into data for {frameWidth}x{frameHeight} video. Average result: {average.millis}");
                }
                else
                {
                    averageMillisPerVideoFrame.Add(Px, new MillisPerVideoFrameSample(frameWidth, frameHeight, averageMillis));
                    Log($"Added {dataList.Count} samples into data for {frameWidth}x{frameHeight} video. Average result: {averageMillis}");

                }
                    
                // The list is cleared instead of removing its key, because removing entries while
                // enumerating the dictionary would throw. Empty lists are skipped on later passes.
                dataList.Clear();
            }
        }

        /// <summary>
        /// Returns the mean millis and the sample count, or (0, 0) for an unknown size. A size
        /// whose list was already cleared gives 0.0 / 0, which is NaN, with a count of 0.
        /// </summary>
        internal Tuple<double, int> getAverageOfRecentVideoSamples(long Px)
        {
            if (recentVideoTimeSamples.TryGetValue(Px, out var outList))
            {
                var sum = 0.0;
                foreach ( var item in outList )
                {
                    sum += item.millis;
                }
                return new Tuple<double, int>( sum / outList.Count, outList.Count );
            }
            return new Tuple<double, int>( 0, 0 );
        }
    }

    /// <summary>
    /// Mutable holder for one size and its millis. It is used both for raw samples and for the
    /// running averages.
    /// </summary>
    class MillisPerVideoFrameSample
    {
        private long _pixels = 0;
        public long pixels
        {
            get
            {
                // The constructor never sets _pixels, so the value normally comes from
                // width*height.
                if (_pixels > 0)
                    return _pixels;
                else
                    return frameWidth * frameHeight;
            }
            private set
            {
                _pixels = value;
            }
        }
        public int millis;
        public int frameWidth;
        public int frameHeight;


        public MillisPerVideoFrameSample(int width, int height, int millis)
        {
            this.millis = millis;
            this.frameWidth = width;
            this.frameHeight = height;
        }

    }
}
