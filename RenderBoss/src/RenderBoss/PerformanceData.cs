/*
 * Samples host performance in the background for the rest of RenderBoss. Start reads the processor
 * core count through WMI and the GPU count and memory through NvAPIWrapper, then launches one
 * thread. That thread keeps writing free RAM, free GPU memory and CPU usage into static fields,
 * which the getters return. CPU usage is also smoothed as the mean of the newest MaxCpuReadings
 * successful samples. Stop clears the loop flag and sets Exiting, so the loop ends at its next
 * check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Threading;
using Microsoft.VisualBasic.Devices;
using Process = System.Diagnostics.Process;

namespace RenderBoss
{
    class PerformanceData
    {
        /// <summary>
        /// Setting this writes only the local flag, so assigning false cannot make the getter false
        /// while RenderBoss.Exiting holds.
        /// </summary>
        internal static bool Exiting {	// Also true if RenderBoss is exiting
            get => _exiting || RenderBoss.Exiting;
            set => _exiting = value;
        }

        private const long BytesPerMB = 1024 * 1024;
        /// <summary>
        /// Integer division truncates to whole megabytes before the float conversion, e.g.
        /// 17,179,869,184 bytes gives 16384.
        /// </summary>
        internal static float TotalRam = new ComputerInfo().TotalPhysicalMemory / BytesPerMB;
        /// <summary>
        /// Stays -1 until Start reads the GPUs, and returns to -1 if that read throws.
        /// </summary>
        internal static float GpuTotalRam = -1;
        internal static int CpuCoreCount = 1;
        internal static int GpuCount = 1;

        private static float cpuUsage;
        private static float freeRam;
        private static float cpuAverage;
        private static readonly List<float> cpuReadings = new List<float>();

        private static float GpuFreeRam = -1;
        public static string GpuList = "";
        internal static int MaxCpuReadings = 10;
        /// <summary>
        /// Milliseconds slept after each pass. Each pass also blocks about one second inside
        /// UpdateCpuUsage, so at 1000 a pass takes roughly two seconds.
        /// </summary>
        internal static int RefreshRate = 1000;
        private static bool _exiting = false;
        /// <summary>
        /// Set after the first UpdateGpuFreeRam call whether it succeeds or fails, so GpuList is
        /// built and logged only once.
        /// </summary>
        private static bool LoggedGpuError = false;
        private static readonly bool SimNoGpuInfo = false;
        private static Thread refreshThread;
        private static bool RefreshPerformanceData;
        //============================================================
        internal static void Start() 
        {
            try {
                // The count starts at 1 and the decrement below removes that seed: two 8-core
                // processors give 1+8+8-1 = 16. If the query throws, the decrement is skipped and
                // the count stays at 1 plus whatever was added.
                foreach (ManagementBaseObject managementBaseObject in new ManagementObjectSearcher("Select * from Win32_Processor").Get()) CpuCoreCount += int.Parse(managementBaseObject["NumberOfCores"].ToString());
                CpuCoreCount--;
            }
            catch (Exception) { }

            try {
                GpuCount = NvAPIWrapper.GPU.PhysicalGPU.GetPhysicalGPUs().Length;
                GpuTotalRam = 0;
                // Sums dedicated memory across all GPUs, scaling each value down by 1024.
                for (var i = 0; i < NvAPIWrapper.GPU.PhysicalGPU.GetPhysicalGPUs().Length; i++) GpuTotalRam += NvAPIWrapper.GPU.PhysicalGPU.GetPhysicalGPUs()[i].MemoryInfo.AvailableDedicatedVideoMemory / 1024f;
                Console.WriteLine($"Total GPU RAM: {GpuTotalRam}  GPUS: {GpuCount}");
            }
            catch (Exception e) { GpuTotalRam = -1;									// Integrated GPUs don't show up - no support for those, yet...
                Console.WriteLine("Error detecting GPU Ram - " + e.Message); }

            RefreshPerformanceData = true;
            // Only one refresh loop may run. A live thread makes Start return here, after the flag
            // and hardware counts have already been refreshed.
            if (refreshThread != null) if (refreshThread.IsAlive) return;

            refreshThread = new Thread(delegate () {
                while (RefreshPerformanceData && !Exiting) {
                    UpdateAvailableRam();
                    UpdateGpuFreeRam();

                    // Rechecked after the memory updates so the one-second CPU sample is skipped
                    // once shutdown has begun.
                    if (Exiting) return;
                    cpuUsage = UpdateCpuUsage();
                    // A failed sample returns -1 and is left out of the average. Trimming from the
                    // front keeps the newest MaxCpuReadings values.
                    if (cpuUsage >= 0) {
                        cpuReadings.Add(cpuUsage);
                        while (cpuReadings.Count > MaxCpuReadings) cpuReadings.RemoveAt(0);
                    }
                    var sum = 0f;
                    foreach (var cpuUsage in cpuReadings) {
                        sum += cpuUsage;
                    }
                    // Readings 20, 40 and 60 give 40. With no readings, cpuAverage keeps its
                    // previous value.
                    if (cpuReadings.Count > 0) cpuAverage = sum / cpuReadings.Count;

                    Thread.Sleep(RefreshRate);
                }
            });
            refreshThread.Start();
        }

        /// <summary>
        /// Prints every counter category with each counter's current value. A counter whose
        /// NextValue throws is printed with a blank value.
        /// </summary>
        public static void PrintPerformanceCategories() {
            var performanceCategory = System.Diagnostics.PerformanceCounterCategory.GetCategories();
            foreach (var pc in performanceCategory) {
                Console.WriteLine($"Category {pc.CategoryName} ({pc.CategoryType})");
                var counters = pc.GetCounters();
                try {
                    foreach (var c in counters) {
                        var val = string.Empty;
                        try {
                            val = c.NextValue().ToString();
                        } catch (Exception) { }
                        Console.WriteLine("        " + c.CounterName + ": " + val);
                    }
                } catch (Exception e) {
                    Console.WriteLine("Couldn't get counters: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Processor names are joined with ", ". A WMI failure yields an empty string, or the names
        /// collected before the failure.
        /// </summary>
        internal static string GetCPUNames() {
            var cpuNames = new List<string>();
            try {
                var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor");
                foreach (var o in searcher.Get()) {
                    var queryObj = (ManagementObject)o;
                    cpuNames.Add(queryObj["Name"].ToString());
                }
            } catch (Exception) { } // no WMI (Mono): no names
            return string.Join(", ", cpuNames);
        }

        /// <summary>
        /// The refresh thread may still overwrite cpuUsage and freeRam during its current pass.
        /// cpuAverage and the stored readings are left as they are.
        /// </summary>
        internal static void Stop() {
            RefreshPerformanceData = false;	// Stops background threads
            cpuUsage = 0;
            freeRam = 0;
            Exiting = true;
        }

        internal static void ClearCpuReadings() { cpuReadings.Clear(); }
        internal static int GetCpuReadings() { return cpuReadings.Count; }
        internal static float GetCpuUsage() { return cpuUsage; }
        internal static float GetCpuAverage() { return cpuAverage; }
        internal static float GetFreeRam() { return freeRam; }
        internal static float GetGpuFreeRam() { return GpuFreeRam; }
        public static float GetTotalRam() { return TotalRam; }

        //============================================================
        private static void UpdateGpuFreeRam()
        {
            if (SimNoGpuInfo) {
                GpuFreeRam = -1;
                return;
            }

            try {
                float ftmp = 0;
                // Each GPU's name is added to GpuList only before the first call has finished.
                if (!LoggedGpuError) GpuList = "";
                for (var i = 0; i < NvAPIWrapper.GPU.PhysicalGPU.GetPhysicalGPUs().Length; i++) {
                    ftmp += NvAPIWrapper.GPU.PhysicalGPU.GetPhysicalGPUs()[i].MemoryInfo
                        .CurrentAvailableDedicatedVideoMemory;
                    if(!LoggedGpuError) {
                        GpuList += NvAPIWrapper.GPU.PhysicalGPU.GetPhysicalGPUs()[i].FullName;
                        if (i < NvAPIWrapper.GPU.PhysicalGPU.GetPhysicalGPUs().Length - 1) GpuList += ", ";
                    }
                }
                // Current free dedicated memory summed over all GPUs, divided by 1024 like
                // GpuTotalRam.
                GpuFreeRam = ftmp / 1024;       // nVidia GPU stuff

                // The trim strips any leading or trailing separators before logging.
                if (!LoggedGpuError) Logger.Add("GPU(s) Detected: " + GpuList.Trim(new[] { ' ', ',' }));
            } catch (Exception e) { 
                if (!LoggedGpuError) Logger.Add("Couldn't detect GPU. (ONLY NVIDIA CARDS SUPPORTED FOR THE MOMENT) - " + e.Message);
                GpuFreeRam = -1; }
            // Set on both paths, so the detection message or the error message is logged once, not
            // on every pass.
            LoggedGpuError = true;
        }
        //============================================================
        private static void UpdateAvailableRam() {
            //========== Updating Available RAM ==========
            try {
                // The counter is created and disposed on each pass. On failure the error is logged
                // and freeRam keeps its last value.
                using (var pc = new PerformanceCounter("Memory", "Available MBytes"))
                    freeRam = pc.NextValue();
            } catch (Exception e) { Logger.Add(e, "Updating RAM counter.", true, false); }
        }
        //============================================================
        public static float UpdateCpuUsage() {
            try {
                using (var cpuCounter = new PerformanceCounter()) {
                cpuCounter.CategoryName = "Processor";
                cpuCounter.CounterName = "% Processor Time";
                cpuCounter.InstanceName = "_Total";
                // A rate counter's first NextValue has no earlier sample to compare against. The
                // second call, one second later, gives usage averaged over that second; the sleep
                // blocks the refresh thread.
                object o = cpuCounter.NextValue();
                Thread.Sleep(1000);
                dynamic firstValue = cpuCounter.NextValue();
                return firstValue;
                }
            } catch (Exception e) {
                Logger.Add(e, "Updating CPU Usage Data", true, false);
                return -1;
            }
        }
    }
}
