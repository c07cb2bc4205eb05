/*
 * Keeps one shared log file in the app folder, fed by static calls and by instances bound to a
 * channel name, with a per-channel on/off table that can be saved and loaded as JSON beside the
 * log. Each line that passes its channel check is appended to an in-memory buffer under a lock,
 * and the first such line starts a background thread that drains the buffer into the file until it
 * is empty. Only one writer thread runs at a time, because the thread reference is set and cleared
 * under the same lock that guards the buffer. Readers can fetch the whole file or only what was
 * added past a remembered length, and the log can be copied or moved into a Logs folder.
 */
using System.Collections.Generic;
using System.Threading;
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace QuaviBex
{
    /// <summary>
    /// The program's one log: static calls (Logger.Add, Logger.LogError) and instances (log.add) bound to a channel
    /// all write to the log file in the app folder. Channels can be turned on and off, and are saved beside the log.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Lines waiting to be written, already formatted with timestamp and newline where needed;
        /// guarded by bufferLock, never by its own lock.
        /// </summary>
        static List<string> Buffer = new List<string>();
        private static readonly object bufferLock = new object();
        public static Dictionary<string, bool> Channels { get; private set; } = new Dictionary<string, bool>();
        private string logChannel;
        /// <summary>
        /// Width that channel prefixes are padded to; -1 means not computed yet, and PadChannel
        /// computes it once from the channels known at its first call.
        /// </summary>
        private static int padLength = -1;

        /// <summary>
        /// Non-null exactly while a writer thread owns the buffer; AddAndWrite starts one only when
        /// this is null, and writePending sets it back to null under bufferLock.
        /// </summary>
        private static Thread logWriterTh;

        public static string print_renderFinish = "Render Finish";
        public static string print_renderStartInfo = "Render Start Info";
        public static string print_renderSetup = "Render Setup";
        public static string print_renderErrors = "Render Errors";
        public static string print_renderAdvisor = "Render Advisor";
        public static string print_RenderProgressSummary = "Render Progress Summary";
        public static string print_threadInfo = "Thread Info";
        public static string print_scrollInfo = "Scroll Info";
        public static string print_etaDetails = "ETA Details";
        public static string print_outputAnalysis = "Output Analysis";
        public static string print_aeOutputInfo = "AE Output Info";
        public static string print_aeStartingThreadInfo = "AE Starting Thread Info";
        public static string print_aeNotification = "AE Notification";
        public static string print_Adobe_StdOut = "Adobe StdOut";
        public static string print_Adobe_StdError = "Adobe StdError";
        public static string print_Adobe_EffectsUpdater = "Adobe Effects Updater";
        /// <summary>
        /// Debug channels are the same names with a "Debug " prefix, which is how ResetChannels and
        /// SetAll tell them apart.
        /// </summary>
        public static string print_debug_ETA = GetDebugChannel("ETA");
        public static string print_debug_masterLoop = GetDebugChannel("Master Loop");
        public static string print_debug_threads = GetDebugChannel("Threads");
        public static string print_debug_license = GetDebugChannel("License");
        public static string print_debug_renderMachine = GetDebugChannel("Render Machine");
        public static string print_debug_outputAnalysis = GetDebugChannel("Output Analysis");
        public static string print_debug_cleanup = GetDebugChannel("Cleanup");
        public static string print_debug_updates = GetDebugChannel("Updates");
        public static string print_debug_percentDone = GetDebugChannel("Percent Done");

        /// <summary>Length of the log file now, and as far as it was last read (see ReadFromFile).</summary>
        public static long CurrentLen => File.Exists(GetLogFile()) ? new FileInfo(GetLogFile()).Length : 0;
        /// <summary>
        /// ReadFromFile only reads this value; UpdateFileLen, Archive and clear are what move it,
        /// so a caller reading new text must call UpdateFileLen afterwards to mark it as read.
        /// </summary>
        public static long PreviousLen;

        /// <summary>
        /// Static field initializers run before this body, so Channels and every print_ value
        /// already exist when ResetChannels reflects over them.
        /// </summary>
        static Logger()
        {
            ResetChannels();
        }

        public Logger() { }

        public Logger(object owner)
        {
            // A null owner leaves the channel null, and channel-less lines are always written with
            // no prefix.
            logChannel = owner?.GetType().Name;
        }

        public Logger(string channel)
        {
            logChannel = channel;
        }

        public static string GetLogFile()
        {
            return IO.GetFilepathInAppFolder("log.txt");
        }

        static string GetChannelsFile() => IO.GetFilepathInAppFolder("logchannels.json");

        public static string GetDebugChannel(string name) => "Debug " + name;

        static bool IsDebugChannel(string channel) => channel.StartsWith("Debug ");

        /// <summary>Every print_* channel on, but the debug ones.</summary>
        public static void ResetChannels()
        {
            lock (Channels)
            {
                Channels.Clear();
                // GetFields with no flags returns public fields only, so any channel must be a
                // public static field named print_ to be picked up here.
                foreach (var f in typeof(Logger).GetFields().Where(f => f.IsStatic && f.Name.StartsWith("print_")))
                {
                    var channel = (string)f.GetValue(null);
                    // Debug channels start off, all others on.
                    if (channel != null) Channels[channel] = !IsDebugChannel(channel);
                }
            }
        }

        /// <summary>Turns every channel to :on; the debug channels only if :includeDebug, else off.</summary>
        public static void SetAll(bool on, bool includeDebug)
        {
            lock (Channels)
                foreach (var channel in Channels.Keys.ToList())
                    Channels[channel] = on && (includeDebug || !IsDebugChannel(channel));
        }

        public static void LoadChannels()
        {
            try
            {
                if (!File.Exists(GetChannelsFile())) return;
                // Entries from the file are merged over the current table: keys missing from the
                // file keep their current values, and unknown keys are added; a read or parse
                // failure is logged and changes nothing.
                var saved = JsonConvert.DeserializeObject<Dictionary<string, bool>>(File.ReadAllText(GetChannelsFile()));
                lock (Channels)
                    foreach (var kvp in saved) Channels[kvp.Key] = kvp.Value;
            }
            catch (Exception E)
            {
                Add(E, "Loading log channels");
            }
        }

        public static void SaveChannels()
        {
            try
            {
                lock (Channels)
                    File.WriteAllText(GetChannelsFile(), JsonConvert.SerializeObject(Channels, Formatting.Indented));
            }
            catch (Exception E)
            {
                Add(E, "Saving log channels");
            }
        }

        public static string PadChannel(string channel)
        {
            // pad channel to length of longest channel if not set
            if (padLength == -1)
            {
                // Example: if this first runs with only the print_ channels, the longest is 23
                // characters ("Render Progress Summary"), so "Render Setup" gets 11 trailing
                // spaces. Channels added later are not counted; PadRight leaves a longer name
                // unchanged.
                foreach (var kvp in Channels)
                {
                    if (kvp.Key.Length > padLength)
                        padLength = kvp.Key.Length;
                }
            }

            // if we didn't find any channels, skip padding
            if (padLength == -1)
                return channel;

            return channel.PadRight(padLength);
        }

        /// <summary>A channel not seen before is added, on.</summary>
        public static bool IsChannelOn(string channel)
        {
            // No channel means an unfiltered line, so it is always written.
            if (String.IsNullOrEmpty(channel))
                return true;
            lock (Channels)
            {
                // An unknown channel is registered as on, so it shows up in later saves and SetAll
                // calls.
                if (!Channels.TryGetValue(channel, out bool on))
                    Channels[channel] = on = true;
                return on;
            }
        }

        /// <summary>The text the log file gained since it was last read (:all = false), or all of it.</summary>
        public static string ReadFromFile(bool all = true)
        {
            using (var fs = new FileStream(GetLogFile(), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // If the file got shorter than the saved length (moved, deleted or replaced),
                // reading falls back to the start. Example: PreviousLen 500, file now 120 bytes,
                // so all 120 are returned.
                if (!all && PreviousLen <= fs.Length)
                    fs.Seek(PreviousLen, SeekOrigin.Begin);
                using (var reader = new StreamReader(fs))
                    return reader.ReadToEnd();
            }
        }

        static void WaitForPending()
        {
            // Polls every 50 ms for up to 100 tries, so it waits about five seconds at most for
            // the writer thread to finish, then gives up.
            for (int i = 0; i < 100 && logWriterTh != null; i++) Thread.Sleep(50);
        }

        public static void UpdateFileLen()
        {
            PreviousLen = CurrentLen;
        }

        /// <summary>Moves the log into the Logs folder of the app folder (dated), once pending lines are written.</summary>
        public static void Archive(bool waitForPending, bool clear)
        {
            try
            {
                if (waitForPending) WaitForPending();
                if (!File.Exists(GetLogFile())) return;
                var dir = Directory.CreateDirectory(IO.GetFilepathInAppFolder("Logs"));
                // The timestamp in the name has no colons so it is valid in a file name; two
                // archives in the same second would share a name and the second one fails into the
                // catch.
                var archived = Path.Combine(dir.FullName, "log " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt");
                if (clear) File.Move(GetLogFile(), archived);
                else File.Copy(GetLogFile(), archived);
                // After a move the log file is gone, so this becomes 0; after a copy it marks the
                // current text as already read.
                PreviousLen = CurrentLen;
            }
            catch (Exception E)
            {
                Console.WriteLine("Couldn't archive log - " + E.Message);
            }
        }

        public static void Add(string txt) => AddAndWrite(txt, true, true);

        public static void Add(string txt, string channel) => Add(txt, channel, false);

        /// <summary>Logged if the channel is on, or :alwaysLog.</summary>
        public static void Add(string txt, string channel, bool alwaysLog)
        {
            // The channel check runs before formatting, so a line on an off channel costs no
            // string work; alwaysLog skips the check entirely.
            if (alwaysLog || IsChannelOn(channel))
                AddAndWrite(String.IsNullOrEmpty(channel) ? txt : $"{PadChannel(channel)} {txt}", true, true);
        }

        public static void Add(Exception E, string message) => Add(E, message, false, false);

        public static void Add(Exception E, string message, string channel)
        {
            // This overload keeps the channel filter and includes E.Source, but prints no stack
            // trace.
            Add($"EXCEPTION: {message} | Type: {E.GetType()} | Location: {E.Source} {E.TargetSite} | Message: {E.Message}", channel);
        }

        public static void Add(Exception E, string message, bool printTrace, bool printInnerExceptions = false)
        {
            Add($"EXCEPTION: {message} | Type: {E.GetType()} | Location: {E.TargetSite} | Message: {E.Message}");
            if (printTrace)
                Add(E.StackTrace);
            // Recursion passes printInnerExceptions as true, so the whole inner chain is logged,
            // each level marked with one more " (inner)".
            if (printInnerExceptions && E.InnerException != null)
                Add(E.InnerException, message + " (inner)", printTrace, true);
        }

        /// <summary>Logs an error with its trace; not :silent also shows it; :stopApp ends the program.</summary>
        public static void LogError(Exception E, string message, bool silent = true, bool stopApp = false)
        {
            Add(E, "ERROR " + message, true, true);
            if (!silent)
                System.Windows.Forms.MessageBox.Show(message + Environment.NewLine + E?.Message, "Error");
            if (stopApp)
            {
                // Gives the writer thread time to flush queued lines, since it is a background
                // thread and Environment.Exit would not wait for it.
                WaitForPending();
                Environment.Exit(1);
            }
        }

        /// <summary>An unstarted thread that reports an error to support.</summary>
        public static Thread GetErrorReportThread(string message, object license, string detail)
        {
            // The thread is returned unstarted; the report is sent only when the caller calls
            // Start.
            return new Thread(() => WebTools.AutoReportIssue(message, ReportInfo(license, detail)));
        }

        /// <summary>An unstarted thread that reports an event to support.</summary>
        public static Thread GetEventReportThread(string message, object license, string version = null)
        {
            return new Thread(() => WebTools.AutoReportIssue(message, ReportInfo(license, version == null ? null : "Version: " + version)));
        }

        static string ReportInfo(object license, string detail)
        {
            string email = null;
            // The license is read through dynamic, so any object with an email member works; a
            // null license gives null, and a missing member throws and is swallowed, leaving the
            // user field empty.
            try { email = ((dynamic)license)?.email; } catch (Exception) { }
            return $"Machine: {Environment.MachineName}{Environment.NewLine}User: {email}{Environment.NewLine}{detail}";
        }

        public void LogInlineWithTime(dynamic txt)
        {
            // Inline lines get a timestamp here but no newline, so consecutive inline writes run
            // together on one line in the file.
            addInline(DateTime.Now.ToString() + "   " + txt, true);
        }

        public void LogInlineWithTime(dynamic txt, string channel)
        {
            addInline(DateTime.Now.ToString() + "   " + txt, channel);
        }

        public void addInline(dynamic txt)
        {
            addInline(txt, true);
        }

        public void addInline(dynamic txt, bool alwaysLog)
        {
            // With alwaysLog false nothing is written at all; inline lines carry no channel prefix
            // and no timestamp of their own.
            AddAndWrite((string)txt, alwaysLog, false);
        }

        public void addInline(dynamic txt, string channel)
        {
            if (IsChannelOn(channel))
            {
                AddAndWrite((string)txt, true, false);
            }
        }

        /// <summary>
        /// Every instance add returns null, whatever the outcome.
        /// </summary>
        public string add(string txt)
        {
            Add(txt, logChannel);
            return null;
        }

        public string add(Exception E, string message)
        {
            // Unlike the static Add(Exception, string), this default includes the stack trace.
            return add(E, message, true, false);
        }

        public string add(Exception E, string message, bool printTrace, bool printInnerExceptions = false)
        {
            Add(E, (logChannel == null ? "" : logChannel + ": ") + message, printTrace, printInnerExceptions);
            return null;
        }

        public string add(string txt, bool alwaysLog)
        {
            return add(txt, logChannel, alwaysLog);
        }

        public string add(string txt, object owner, bool alwaysLog = false)
        {
            // A string owner is taken as the channel name itself; any other owner uses its type
            // name, and null gives an unfiltered line.
            return add(txt, owner is string channel ? channel : owner?.GetType().Name, alwaysLog);
        }

        public string add(string txt, string channel, bool alwaysLog = false)
        {
            Add(txt, channel, alwaysLog);
            return null;
        }

        public static void AddAndWrite(string txt, bool alwaysLog, bool lineBreak)
        {
            try
            {
                if (alwaysLog)
                {
                    string str = txt;
                    if (lineBreak)
                        str = DateTime.Now.ToString() + "   " + str + Environment.NewLine;

                    lock (bufferLock)
                    {
                        // append string to buffer
                        Buffer.Add(str);

                        // if the thread is still running
                        // exit. That thread will have already grabbed the latest version of the log list.
                        if (logWriterTh != null)
                        {
                            // The running writer re-checks the buffer under this same lock before
                            // it exits, so a line added here is always picked up by it.
                            return;
                        }

                        // Background, so a pending write never keeps the process alive on exit.
                        logWriterTh = new Thread(writePending) { IsBackground = true };
                        logWriterTh.Start();
                    }
                }
            }
            catch (Exception E)
            {
                // Failures are reported to the console because logging them through the buffer
                // could fail the same way again.
                Console.WriteLine("EXCEPTION LOGGING! - " + txt + "\n" + E.Message + "\n" +E.StackTrace);
            }
        }

        public string clear()
        {
            if (false == System.IO.File.Exists(GetLogFile()))
                return "Logs were already cleared.";
            try
            {
                // Lines still in the buffer are unaffected and will create a new log file when
                // they are written.
                System.IO.File.Delete(GetLogFile());
                PreviousLen = 0;
                return "Logs Cleared Successfully";
            }
            catch (Exception E)
            {
                return ("Couldn't clear logs - " + E.Message);
            }
        }

        /// <summary>
        /// call in a thread to write log messages to disk; gives up on a file it can't write after a few tries
        /// </summary>
        public static void writePending()
        {
            int failures = 0;
            while (true)
            {
                string[] pending;
                lock (bufferLock)
                {
                    // Five failed writes in a row drop every buffered line, including ones added
                    // while retrying, and end the thread; clearing logWriterTh under the lock lets
                    // the next Add start a fresh writer.
                    if (Buffer.Count == 0 || failures >= 5)
                    {
                        Buffer.Clear();
                        logWriterTh = null;
                        return;
                    }
                    // Writing from a copy keeps the lock released during file I/O, so other
                    // threads can keep adding lines.
                    pending = Buffer.ToArray();
                }
                try
                {
                    // try to write to file if we can
                    System.IO.File.AppendAllText(GetLogFile(), string.Concat(pending));
                    // Removes only the lines that were written; lines added during the write stay
                    // queued for the next pass.
                    lock (bufferLock) Buffer.RemoveRange(0, pending.Length);
                    failures = 0;
                }
                catch (Exception)
                {
                    // wait for other thread to release file
                    failures++;
                    // About 2.5 seconds of retries in total at 500 ms each before the buffer is
                    // dropped.
                    Thread.Sleep(500);
                }
            }
        }
    }
}
