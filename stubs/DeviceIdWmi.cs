// Stand-in for the WMI parts of DeviceId (AddProcessorId, AddMotherboardSerialNumber), whose Windows package is not served.
// Reads the same facts on Linux: the CPU's identity from /proc/cpuinfo and the board's serial from /sys/class/dmi/id.
using System;
using System.IO;
using System.Linq;
using DeviceId.Components;

namespace DeviceId
{
    public static class DeviceIdWmiStandIn
    {
        public static DeviceIdBuilder AddProcessorId(this DeviceIdBuilder builder) =>
            builder.AddComponent("ProcessorId", new LinesComponent("/proc/cpuinfo", l => l.StartsWith("vendor_id") || l.StartsWith("cpu family") || l.StartsWith("model") || l.StartsWith("stepping")));

        public static DeviceIdBuilder AddMotherboardSerialNumber(this DeviceIdBuilder builder) =>
            builder.AddComponent("MotherboardSerialNumber", new FileContentsDeviceIdComponent("/sys/class/dmi/id/board_serial"));

        class LinesComponent : IDeviceIdComponent
        {
            readonly string file;
            readonly Func<string, bool> keep;
            public LinesComponent(string file, Func<string, bool> keep) { this.file = file; this.keep = keep; }
            public string GetValue()
            {
                try { return string.Join("|", File.ReadAllLines(file).Where(keep).Distinct()); }
                catch (Exception) { return null; }
            }
        }
    }
}
