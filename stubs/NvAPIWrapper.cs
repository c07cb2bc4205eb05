// Stand-in for NvAPIWrapper (NVIDIA GPU figures), which is not served. A device is not rebuilt:
// this machine has no NVIDIA driver, so asking for the GPUs throws, as the real library does without one;
// the callers catch it and read the GPU memory as unknown.
using System;

namespace NvAPIWrapper
{
    namespace GPU
    {
        public class PhysicalGPU
        {
            public string FullName { get; }
            public GPUMemoryInformation MemoryInfo { get; }

            public static PhysicalGPU[] GetPhysicalGPUs() => throw new NotSupportedException("No NVIDIA GPU driver on this machine.");
        }

        public class GPUMemoryInformation
        {
            public long AvailableDedicatedVideoMemory { get; }
            public long CurrentAvailableDedicatedVideoMemory { get; }
        }
    }

    namespace Display { }
    namespace Native { namespace Helpers { } }
}
