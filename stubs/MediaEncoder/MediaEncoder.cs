// Stand-in for Adobe Media Encoder ("Adobe Media Encoder.exe", started with no arguments by RenderBoss.launchAME).
// It is not an encoder: it takes the videos the After Effects stand-in queued ("=> sentToAme"), one file per video in
// <Documents>/Adobe/Adobe Media Encoder/Stand-in Queue (lines: source project, output video, After Effects process id),
// waits for that After Effects process to exit, writes the video file (over 1 KB) and appends to
// <Documents>/Adobe/Adobe Media Encoder/AMEEncodingLog.txt the lines AdobeTools.WasRenderFileRenderedInAME reads
// ("Source File: ..." then ": File Successfully Encoded"). One instance runs at a time; it exits after 600 s with nothing queued.
// MEDIAENCODER_STANDIN_IDLE_SECS sets that idle time.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace MediaEncoderStandIn
{
    public class MediaEncoder
    {
        static readonly string AmeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Adobe", "Adobe Media Encoder");

        public static int Main(string[] args)
        {
            string queue = Path.Combine(AmeFolder, "Stand-in Queue"), pidFile = Path.Combine(AmeFolder, "Stand-in.pid");
            Directory.CreateDirectory(queue);
            if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile), out int pid) && pid != Process.GetCurrentProcess().Id)
                try { var p = Process.GetProcessById(pid); if (!p.HasExited && p.StartTime <= File.GetLastWriteTime(pidFile)) return 0; } // one instance at a time
                catch (ArgumentException) { } // (a process started after the file was written took a stale id: another run's, in another pid namespace)
            File.WriteAllText(pidFile, Process.GetCurrentProcess().Id.ToString());
            int.TryParse(Environment.GetEnvironmentVariable("MEDIAENCODER_STANDIN_IDLE_SECS") ?? "600", out int idleSecs);
            DateTime lastWork = DateTime.Now;
            while ((DateTime.Now - lastWork).TotalSeconds < idleSecs)
            {
                foreach (string entry in Directory.GetFiles(queue, "*.job").OrderBy(f => f))
                {
                    string claimed = entry + "." + Process.GetCurrentProcess().Id;
                    try { File.Move(entry, claimed); } // another instance may have taken it
                    catch (IOException) { continue; }
                    Encode(File.ReadAllLines(claimed));
                    File.Delete(claimed);
                    lastWork = DateTime.Now;
                }
                Thread.Sleep(1000);
            }
            return 0;
        }

        static void Encode(string[] entry)
        {
            string source = entry[0], output = entry[1];
            if (entry.Length > 2 && int.TryParse(entry[2], out int aePid))
                try { Process.GetProcessById(aePid).WaitForExit(); } catch (ArgumentException) { } // already exited
            Thread.Sleep(8000); // the render is marked finished after After Effects exits; the log must be newer
            DateTime start = DateTime.Now;
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            string text = $"Adobe Media Encoder stand-in: {output} from {source}{Environment.NewLine}";
            File.WriteAllText(output, string.Concat(Enumerable.Repeat(text, 1 + 2048 / text.Length)));
            File.AppendAllLines(Path.Combine(AmeFolder, "AMEEncodingLog.txt"), new[]
            {
                "",
                $"{start:dd/MM/yyyy HH:mm:ss} : Queue Started",
                $" - Source File: {source}",
                $" - Output File: {output}",
                " - Preset Used: Stand-in",
                $" - Encoding Time: {DateTime.Now - start:hh\\:mm\\:ss}",
                $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} : File Successfully Encoded",
            });
            Console.WriteLine("Encoded " + output);
        }
    }
}
