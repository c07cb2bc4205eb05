/*
 * Runs the Windows command 'shutdown /a' without a window to abort a pending shutdown, then
 * disposes its Process object without waiting for it to finish.
 */
using System.Diagnostics;
using System.Timers;

namespace RenderBoss {
    static class Os {
        public static void StopShutdown() {
            var stopShutdown = new Process();

            stopShutdown.StartInfo.FileName = "shutdown";
            stopShutdown.StartInfo.Arguments = "/a";
            stopShutdown.StartInfo.CreateNoWindow = true;
            stopShutdown.StartInfo.UseShellExecute = false;
            stopShutdown.Start();
            stopShutdown.Dispose();
        }
    }
}
