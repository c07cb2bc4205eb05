// Stand-in for Adobe After Effects (AfterFX, the host program Render Boss starts for each render thread). It is not a
// renderer: it plays After Effects running Render Boss's in-AE script, from the job it is given.
// Command line (as RenderJob.getNewRenderProcess builds it):
//   AfterFX -m [-noui] -r "<script>" <thread> "<job .jboss>" <videosOnly> <forceNext> <canRenderVideos>
// - Reads the job's render queue items from the .jboss (the JSON of BossFileInfo).
// - Image sequence outputs 'name[####].ext': writes frames startFrame..endFrame (more than 10 bytes each). Items that skip
//   existing frames (and multi-machine frames) are shared by the threads: a frame is claimed by creating it empty, then
//   written. Other items are rendered by thread 1 only.
// - Video outputs: thread 1 writes them (over 1 KB) once all frames are done; with multimachinifyOnRender only the items
//   listed in vidAgn.in. With finalVideoProcessing > 0 they are queued for the Media Encoder stand-in ("=> sentToAme"),
//   which is started from '<Adobe>/Adobe Media Encoder*/Adobe Media Encoder.exe' beside the After Effects folder.
// - Appends one packet per frame to <AppFolder>/ae<thread>.out ('-' line, then key;value lines), with a pause between
//   packets so the program's watcher reads each; reads maxTh.in before each frame (a thread above the target quits; 0 stops them all);
//   the last packet is log;Closing, and it waits for the watcher before exiting (thread 1 exits last).
// - Requests in the job data: an item (composition) or output whose name contains "error" gets an "After Effects error:"
//   line after its first frame and stops there; with "missing", its last frame is never written.
// - AFTERFX_STANDIN_FRAME_MS: time per frame (default 1200 ms, above the program's 1 s watcher interval).
// Other scripts (AfterFX -m -noui -r "<script>", as AdobeTools runs them), played as the placeholders they stand for:
// - JSX/AEUpdateEffects.jsx: writes this version's installed effects (match name;name per line) to
//   <AppFolder>/effects_<version>.aefx, the list AdobeTools.GetAEEffectsList reads.
// - a script with the line 'RenderBossLoader.bgBossFile = new File("<.bgboss>");' (ScriptBuilder/SendToRB.jsx as
//   AdobeTools.CreateBossFileFromBGRender fills it): writes the job of that .bgboss file to the work folder's Render Items
//   ('<name>.jboss', the .bgboss JSON with name, aepFilepath (its aepFile) and aeVersion (its AeVersion)); the work folder
//   is read from <AppFolder>/wf.dat, where the program keeps it for After Effects.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace AfterEffectsStandIn
{
    public class AfterFX
    {
        class Item
        {
            public int index, fps;
            public string name;
            public long start, end;
            public bool shared;
            public List<string> sequences = new List<string>(), videos = new List<string>();
            public bool Has(string word) => (name + "|" + string.Join("|", sequences.Concat(videos).Select(Path.GetFileName))).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static readonly string AppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Render Boss");
        static readonly Regex FramePattern = new Regex(@"\[#+\]");
        static int thread = 1;
        static int frameMillis = 1200;
        static string outFile, jobName, aep;
        const string Version = "99.0";
        static readonly string[] Effects = { "ADBE Gaussian Blur 2;Gaussian Blur", "ADBE Fill;Fill", "ADBE Ramp;Gradient Ramp", "ADBE Glo2;Glow", "ADBE Tint;Tint", "ADBE Fractal Noise;Fractal Noise" };

        public static int Main(string[] args)
        {
            int r = Array.IndexOf(args, "-r");
            string script = r >= 0 && r + 1 < args.Length ? args[r + 1] : "";
            if (!script.EndsWith(".jsxbin", StringComparison.OrdinalIgnoreCase)) return RunScript(script);
            string[] rest = r >= 0 ? args.Skip(r + 2).ToArray() : new string[0];
            string jobFile = rest.FirstOrDefault(a => a.EndsWith(".jboss", StringComparison.OrdinalIgnoreCase));
            int.TryParse(rest.FirstOrDefault(a => Regex.IsMatch(a, @"^\d+$")) ?? "1", out thread);
            bool[] flags = rest.Where(a => bool.TryParse(a, out _)).Select(bool.Parse).ToArray();
            bool videosOnly = flags.Length > 0 && flags[0], canRenderVideos = flags.Length < 3 || flags[2];
            int.TryParse(Environment.GetEnvironmentVariable("AFTERFX_STANDIN_FRAME_MS") ?? "1200", out frameMillis);
            Directory.CreateDirectory(AppFolder);
            outFile = Path.Combine(AppFolder, "ae" + thread + ".out");
            Console.WriteLine($"After Effects stand-in, thread {thread}, job {jobFile}");

            JObject job;
            try { job = JObject.Parse(File.ReadAllText(jobFile)); }
            catch (Exception e)
            {
                Packet(("info", "aerender ERROR: After Effects error: can't read the job file " + jobFile + " - " + e.Message));
                Close();
                return 1;
            }
            jobName = Path.GetFileNameWithoutExtension(jobFile);
            aep = LocalPath((string)job["aepFilepath"]);
            bool multiMachine = (bool?)job["multimachinifyOnRender"] ?? false;
            int finalVideoProcessing = (int?)job["finalVideoProcessing"] ?? 0;
            List<Item> items = ReadItems(job);
            if (multiMachine) items = items.OrderBy(i => i.sequences.Count == 0).ToList(); // frames first, then videos

            Packet(("log", "Opening " + aep), ("info", $"aerender version 99.0x1 (After Effects stand-in) - Opening project {aep}"));
            bool stopped = false;
            foreach (Item item in items.Where(i => !videosOnly && i.sequences.Count > 0 && (i.shared || thread == 1)))
                if (stopped = RenderFrames(item)) break;

            if (thread == 1)
            {
                if (!stopped)
                {
                    WaitForFrames(items.Where(i => i.shared).ToList());
                    Packet(("info", "--- Frames Finished."));
                    string[] assigned = ReadText(Path.Combine(AppFolder, "vidAgn.in")).Split(',', ';').Select(s => s.Trim()).ToArray();
                    foreach (Item item in items.Where(i => i.videos.Count > 0 && (!multiMachine || assigned.Contains(i.index.ToString()))))
                        if (finalVideoProcessing > 0) QueueInMediaEncoder(item);
                        else if (canRenderVideos) RenderVideo(item);
                }
                WaitForOtherThreads();
            }
            else Packet(("info", "Closing Thread " + thread));
            Close();
            return 0;
        }

        // A script other than the render script: the effects list, or the job of a background .bgboss file
        static int RunScript(string script)
        {
            Directory.CreateDirectory(AppFolder);
            if (Path.GetFileName(script).Equals("AEUpdateEffects.jsx", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllLines(Path.Combine(AppFolder, "effects_" + Version + ".aefx"), Effects);
                Console.WriteLine("After Effects stand-in: effects list written");
                return 0;
            }
            Match bg = Regex.Match(ReadText(script), @"(?m)^\s*RenderBossLoader\.bgBossFile = new File\(""(.*)""\);");
            if (!bg.Success)
            {
                Console.WriteLine("After Effects stand-in: nothing to do for script " + script);
                return 1;
            }
            string bgFile = bg.Groups[1].Value.Replace("\\\\", "\\");
            JObject job = JObject.Parse(File.ReadAllText(bgFile));
            string name = Path.GetFileNameWithoutExtension(bgFile);
            job["name"] = name;
            job["aepFilepath"] = job["aepFilepath"] ?? job["aepFile"];
            job["aeVersion"] = job["aeVersion"] ?? job["AeVersion"] ?? Version;
            string items = Path.Combine(LocalPath(ReadText(Path.Combine(AppFolder, "wf.dat")).Trim()), "Render Items");
            Directory.CreateDirectory(items);
            string jboss = Path.Combine(items, name + ".jboss");
            File.WriteAllText(jboss + ".tmp", job.ToString());
            File.Move(jboss + ".tmp", jboss);
            Console.WriteLine("After Effects stand-in: job written " + jboss);
            return 0;
        }

        static List<Item> ReadItems(JObject job)
        {
            var items = new List<Item>();
            foreach (JObject q in (job["renderQueueItems"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if (!((bool?)q["enabled"] ?? true)) continue;
                Item item = new Item
                {
                    index = (int?)q["rqIndex"] ?? 0,
                    name = (string)q["name"] ?? "",
                    start = (long?)q["startFrame"] ?? 0,
                    end = (long?)q["endFrame"] ?? 0,
                    fps = Math.Max(1, (int)Math.Round((double?)q["fps"] ?? 30)),
                    shared = ((bool?)q["isMultimachineSeq"] ?? false) || ((bool?)q["skipExistingFrames"] ?? false)
                };
                foreach (JObject o in (q["outputs"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string path = LocalPath((string)o["equivalentLocalFilepath"]);
                    if (string.IsNullOrWhiteSpace(path)) path = LocalPath((string)o["filepath"]);
                    (FramePattern.IsMatch(path) ? item.sequences : item.videos).Add(path);
                }
                items.Add(item);
            }
            return items;
        }

        // As the program's IO.UriToLocalPath off Windows: decoded, '/' separators, "C:" as "/c", "~" as the home folder
        static string LocalPath(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) return "";
            string path = Uri.UnescapeDataString(uri).Replace('\\', '/');
            if (path.Length > 2 && path[0] == '/' && path[2] == ':') path = path.Substring(1);
            if (path.Length > 1 && path[1] == ':' && char.IsLetter(path[0])) path = "/" + char.ToLower(path[0]) + path.Substring(2);
            if (path.StartsWith("~")) path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
            return path;
        }

        static string FramePath(string sequence, long frame)
        {
            Match m = FramePattern.Match(sequence);
            return sequence.Replace(m.Value, frame.ToString().PadLeft(m.Length - 2, '0'));
        }

        static void Packet(params (string key, object value)[] values)
        {
            var lines = new List<string> { "-", "nth;" + thread, "now;" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "mem;" + Process.GetCurrentProcess().WorkingSet64 };
            lines.AddRange(values.Select(v => v.key + ";" + v.value));
            File.AppendAllText(outFile, string.Join(Environment.NewLine, lines) + Environment.NewLine);
            Console.WriteLine(string.Join(" | ", values.Select(v => v.value)));
        }

        static string ReadText(string file)
        {
            try { return File.Exists(file) ? File.ReadAllText(file) : ""; }
            catch (IOException) { return ""; }
        }

        static int TargetThreads()
        {
            return int.TryParse(ReadText(Path.Combine(AppFolder, "maxTh.in")).Split(';')[0].Trim(), out int target) ? target : int.MaxValue;
        }

        static void WriteFrame(Item item, long frame, string path, bool video)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string text = $"After Effects stand-in: frame {frame} of '{item.name}' (job {jobName}, thread {thread}){Environment.NewLine}";
            File.WriteAllText(path, video ? string.Concat(Enumerable.Repeat(text, 1 + 2048 / text.Length)) : text);
        }

        static void FramePacket(Item item, long frame, string output, long elapsed, bool video)
        {
            long n = frame - item.start + 1, secs = frame / item.fps;
            string timecode = $"{secs / 3600}:{secs / 60 % 60:00}:{secs % 60:00}:{frame % item.fps:00}";
            Packet(("ind", item.index), ("out", output), ("vid", video ? 1 : 0), ("elapsed", elapsed), ("frame", n),
                ("info", $"PROGRESS:  {timecode} ({n}): {elapsed / 1000} Seconds"));
        }

        // True when the thread has to stop (above the thread target, or an error)
        static bool RenderFrames(Item item)
        {
            for (long k = item.start; k <= item.end; k++)
            {
                if (thread > TargetThreads()) return true; // a target of 0 (stop) closes thread 1 too
                if (k == item.end && item.Has("missing")) continue;
                string first = FramePath(item.sequences[0], k);
                if (item.shared)
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(first));
                        new FileStream(first, FileMode.CreateNew).Dispose(); // claim the frame
                    }
                    catch (IOException) { continue; } // another thread has it, or it exists
                var sw = Stopwatch.StartNew();
                Thread.Sleep(frameMillis);
                foreach (string sequence in item.sequences) WriteFrame(item, k, FramePath(sequence, k), false);
                FramePacket(item, k, item.sequences[0], sw.ElapsedMilliseconds, false);
                if (item.Has("error"))
                {
                    Packet(("ind", item.index), ("info", $"aerender ERROR: After Effects error: rendering '{item.name}' failed (error requested by the job)."));
                    return true;
                }
            }
            return false;
        }

        // Thread 1 waits for the frames other threads claimed; a frame left unfinished (its thread was closed) is rendered here
        static void WaitForFrames(List<Item> items)
        {
            int takeoverMillis = frameMillis * 3 + 5000;
            while (true)
            {
                var unfinished = items.SelectMany(i => Enumerable.Range(0, (int)(i.end - i.start + 1)).Select(d => (item: i, frame: i.start + d)))
                    .Select(f => (f.item, f.frame, file: new FileInfo(FramePath(f.item.sequences[0], f.frame))))
                    .Where(f => f.file.Exists && f.file.Length <= 10).ToList();
                if (unfinished.Count == 0) return;
                foreach (var f in unfinished.Where(f => (DateTime.Now - f.file.LastWriteTime).TotalMilliseconds > takeoverMillis))
                {
                    var sw = Stopwatch.StartNew();
                    Thread.Sleep(frameMillis);
                    foreach (string sequence in f.item.sequences) WriteFrame(f.item, f.frame, FramePath(sequence, f.frame), false);
                    FramePacket(f.item, f.frame, f.item.sequences[0], sw.ElapsedMilliseconds, false);
                }
                Thread.Sleep(500);
            }
        }

        static void RenderVideo(Item item)
        {
            foreach (string video in item.videos)
            {
                for (long k = item.start; k <= item.end; k++)
                {
                    Thread.Sleep(frameMillis / 4);
                    FramePacket(item, k, video, frameMillis / 4, true);
                }
                WriteFrame(item, item.end, video, true);
            }
        }

        // Hands the videos to the Media Encoder stand-in: one file per video in its queue folder (source, output, this process)
        static void QueueInMediaEncoder(Item item)
        {
            string queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Adobe", "Adobe Media Encoder", "Stand-in Queue");
            Directory.CreateDirectory(queue);
            string source = Path.Combine(Path.GetDirectoryName(aep) ?? "", jobName + "_AME.aep");
            foreach (string video in item.videos)
            {
                string entry = Path.Combine(queue, $"{jobName}_{item.index}_{DateTime.Now.Ticks}.job");
                File.WriteAllLines(entry + ".tmp", new[] { source, video, Process.GetCurrentProcess().Id.ToString() });
                File.Move(entry + ".tmp", entry);
            }
            Packet(("ind", item.index), ("log", "=> sentToAme"), ("info", $"Sent '{item.name}' to Adobe Media Encoder"));
            // As After Effects does, start Media Encoder: installed beside After Effects ('<Adobe>/Adobe Media Encoder*/')
            string adobe = Path.GetDirectoryName(Path.GetDirectoryName((Environment.GetEnvironmentVariable("AFTERFX_STANDIN_HOME") ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('/')));
            string ame = Directory.Exists(adobe) ? Directory.GetDirectories(adobe, "Adobe Media Encoder*").Select(d => Path.Combine(d, "Adobe Media Encoder.exe")).FirstOrDefault(File.Exists) : null;
            if (ame != null) // detached, so it does not hold this process's output pipes open
                Process.Start(new ProcessStartInfo("/bin/sh", $"-c 'exec mono \"{ame}\" >/dev/null 2>&1 </dev/null &'") { UseShellExecute = false });
        }

        // Thread 1 closes last: it waits until the other threads' packets end with log;Closing (or stopped changing)
        static void WaitForOtherThreads()
        {
            int staleMillis = frameMillis * 3 + 5000;
            var others = Directory.GetFiles(AppFolder, "ae*.out").Where(f => Regex.IsMatch(Path.GetFileName(f), @"^ae\d+\.out$") && Path.GetFullPath(f) != Path.GetFullPath(outFile));
            while (others.Any(f => !ReadText(f).TrimEnd().EndsWith("log;Closing") && (DateTime.Now - File.GetLastWriteTime(f)).TotalMilliseconds < staleMillis))
                Thread.Sleep(500);
            Thread.Sleep(3000); // they exit after their last packet is read
        }

        static void Close()
        {
            Packet(("log", "Closing"));
            Thread.Sleep(3000); // the program reads the last packet before it sees the process exit
        }
    }
}
