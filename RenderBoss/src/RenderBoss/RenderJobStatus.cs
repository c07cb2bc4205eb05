/*
 * Keeps one render job's status, timing, activity log and error and warning lists, and stores it
 * as JSON in a per-job file. The constructor stores the file and loads any existing contents.
 * Later, read() reloads from the file and write() saves back to it. set() and copyStatusFrom()
 * change status and reason and add a timestamped activity entry whenever either changes.
 * threadsInUse and videoRenderPolicy return live values from the parent job's boss or machine when
 * those are reachable, and fall back to the stored value otherwise. Reading retries and tries
 * several text variants, because the file may be empty or half-written while another process
 * writes it.
 */
using JWT;
using JWT.Algorithms;
using QuaviBex;
using Newtonsoft.Json;
using NvAPIWrapper.Native.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace RenderBoss {

    public class RenderJobStatus : SelfLogging {

        /// <summary>
        /// These are internal, so Newtonsoft does not serialize them; only public members go into
        /// the JSON file.
        /// </summary>
        internal RenderJob parent = null;
        internal RenderMachine machine = null;
        internal FileInfo file = null;

        internal string filepath {
            get {
                return file?.FullName;
            }
        }

        public string jobName { get; set; }


        public DateTime timeStarted { get; set; } = DateTime.MinValue;

        public DateTime timeAdded { get; set; } = DateTime.Now;

        public DateTime timeFinished { get; set; } = DateTime.MinValue;

        public DateTime writeTime { get; set; }

        public DateTime nextCleanupTime { get; set; } = DateTime.Now;

        public bool hasRendered { get; set; } = false;

        public bool deleteTempFramesOnRestart { get; set; } = false;

        /// <summary>
        /// Serializing writes the live running-thread count when a thread manager is reachable.
        /// Deserializing only fills the fallback value, which an instance without a boss then
        /// reports.
        /// </summary>
        public int threadsInUse {
            get {
                if (parent?.boss?.threadManager != null) {
                    int tInUse = parent.boss.threadManager.getRunningThreadCount();
                    return tInUse;
                } else return _savedThreadNumber;
            }
            set {
                _savedThreadNumber = value;
            }
        }
        private int _savedThreadNumber = 0;

        public long estimatedMillisPerVideoFrame { get; set; }

        public long fastestThreadCountMillisPerThread { get; set; } = 0;

        public int fastestThreadCount { get; set; } = 0;

        public int mmEta { get; set; } = -1;

        internal string statusSumForHash {
            // Status, reason and the three timestamps joined into one string, so a change to any
            // of them changes the result.
            get => status + reason + timeAdded.ToString() + timeStarted.ToString() + timeFinished.ToString();
            private set { }
        }

        public string status { get; set; } = "Pending";

        public string reason { get; set; } = "";

        public string machineName { get; set; } = Environment.MachineName;

        private readonly List<string> activityList = new List<string>();
        public string[] activity {
            get {
                // activityList is readonly and created at construction, so in practice only the
                // empty check applies.
                if (activityList == null) return new string[0];
                else if (activityList.Count == 0) return new string[0];
                else return activityList.ToArray();
            }
            set {
                activityList.Clear();
                // A null value makes AddRange throw after the list has already been cleared.
                activityList.AddRange(value);
            }
        }

        private int _videoRenderPolicy = -1;
        /// <summary>
        /// Lookup order is the assigned machine, then the boss's own machine, then the stored
        /// value.
        /// </summary>
        public int videoRenderPolicy {
            get {
                if (machine != null) return machine.VideoRenderPolicy;
                else {
                    var m = parent?.boss?.thisMachine;
                    if (m != null) return m.VideoRenderPolicy;
                    else return _videoRenderPolicy;
                }
            }
            set {
                _videoRenderPolicy = value;
            }
        }


        public List<string> errorLines = new List<string>();
        public List<string> warningLines = new List<string>();
        public List<string> missingEffectWarnings = new List<string>();
        public List<AEEffect> missingEffects = new List<AEEffect>();

        internal DateTime lastRead = DateTime.MinValue;


        /// <summary>
        /// Returns the serialized writeTime property, not the file's last write time; that is kept
        /// in lastRead.
        /// </summary>
        public DateTime getWriteTime() {
            return writeTime;
        }

        public void AddActivity(string name) {
            AddActivity(DateTime.Now, name);
        }

        public void AddActivity(DateTime time, string name) {
            activityList.Add(DateTimeTools.ZuluTime(time) + "    |   " + name);

        }

        /// <summary>
        /// For example ("Failed", "disk full") gives "Failed (disk full)", and ("Pending", "")
        /// gives "Pending " with a trailing space.
        /// </summary>
        public static string StatusWithReason(string status, string reason) {
            string r = "";
            if (!string.IsNullOrWhiteSpace(reason)){
                r = "(" + reason + ")";
            }

            return status + " " + r;
        }

        public void copyStatusFrom(RenderJobStatus origin, string activityEntry = null){
            // This logs even when this status is already Rendering, because only the origin's
            // status is checked.
            if (origin.status == "Rendering") Log("Changing status to Rendering");
            if (activityEntry == null) activityEntry = "Status: " + StatusWithReason(origin.status, origin.reason);
            set(origin.status, origin.reason, activityEntry);
        }

        public void set(string status, string reason){
            set(status, reason, null);
        }

        public void set(string status, string reason, string activityLog) {
            // An activity entry is added only on a change, but status and reason are assigned
            // either way.
            if(status != this.status || reason != this.reason) {
                if (activityLog == null) AddActivity("Status: " + StatusWithReason(status, reason));
                else AddActivity(activityLog);
            }
            this.status = status;
            this.reason = reason;
        }

        public bool write() {
            // Paths ending in ".status" are never written and report failure.
            if (filepath.EndsWith(".status")) return false;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            FlexFile fi = new FlexFile(filepath);
            // Creates a missing parent folder so the write below doesn't fail.
            if (fi.Directory != null && !fi.Directory.Exists) IO.CreateAllDirs(fi.Directory);


            string JSON = JsonConvert.SerializeObject(this);
            try {
                fi.write(JSON);
            }
            catch (Exception e) {
                // Write errors are logged and turned into a false result instead of being thrown.
                Logger.Add(e, "Writing RenderJobStatus to " + filepath, true, true);
                return false;
            }

            LogDebug($"Status written in {sw.ElapsedMilliseconds} millis");

            return true;
        }

        public string readFile() {
            if (filepath == null) return null;
            FlexFile fi = new FlexFile(filepath);
            string readText = fi.readText();
            // The text is passed through TextTools.UrlDecode before being returned, so callers get
            // decoded text.
            readText = TextTools.UrlDecode(readText);

            return readText;
        }

        public string truncateActivityFromJson(string readText) {
            try {

                string aLabel = "\"activity\":[";
                int index = readText.IndexOf(aLabel);
                // Keeps everything before "activity":[ and closes it with an empty array and
                // brace. For example {"status":"x","activity":["a",… becomes
                // {"status":"x","activity":[]}. Anything serialized after the label is dropped. If
                // the label is missing, IndexOf gives -1, Substring throws, and the method returns
                // null; a null input also ends in null.
                return readText.Substring(0, index) + aLabel + "]}";
            } catch (Exception) {
                return null;
            }
        }


        public void read() {
            read(false);
        }

        public void read(bool force) {
            string hostName = null;

            // For a path such as "jobs\a.PC1.machinestatus", the text before ".machinestatus" is
            // "jobs\a.PC1", and the part after its last dot gives hostName "PC1".
            int i = filepath.LastIndexOf(".machinestatus");
            if (i == -1) {
            }else{
                string judgeOtherMachines = filepath.Substring(0, i);
                i = judgeOtherMachines.LastIndexOf('.');
                if(i != -1 && i + 1 < judgeOtherMachines.Length) hostName = judgeOtherMachines.Substring(i + 1);
            }

            if (!force) {
                // Unless forced, this machine's own machinestatus file is skipped, because this
                // machine writes it.
                if (filepath.EndsWith("." + Environment.MachineName + ".machinestatus")) {
                    return;
                }
            }

            var fileInfo = file;
            fileInfo.Refresh();
            if (!fileInfo.Exists) {
                return;
            }
            LogDebug($"Reading {fileInfo.Length} chars in {fileInfo.Name}");
            // The write time is captured before reading, and lastRead is set from it at the end,
            // even when parsing fails.
            DateTime lwt = fileInfo.LastWriteTime;

            string t = "";
            string tMod = null;
            RenderJobStatus status = null;
            string[] labels = { "URL Decoded", "URL Decoded (truncated activity)", "Read directly", "Read Directly (truncated activity)" };


            // Up to 10 attempts, with a random 20–99 ms pause after each failed one, to ride out a
            // file that is being rewritten.
            for (int abc = 0; abc < 10; abc++) {
                t = readFile();
                if (!string.IsNullOrWhiteSpace(t)) {
                    string urlDecoded = HttpUtility.UrlDecode(t);
                    // The variants are tried in the order of labels: the HttpUtility-decoded text,
                    // that text with activity truncated, the text as returned by readFile, and
                    // that text truncated. The first one that parses wins.
                    var sources = new[] { urlDecoded, truncateActivityFromJson(urlDecoded), t, truncateActivityFromJson(t) };

                    for (int iP = 0; iP < 4; iP++) {
                        tMod = sources[iP];
                        if (tMod == null) continue;
                        try {
                            status = JsonConvert.DeserializeObject<RenderJobStatus>(tMod);

                            // Only fallback variants or repeated attempts are logged; a clean
                            // first parse stays quiet.
                            if (iP > 0 || abc > 0) Log($"Read Status JSON ({labels[iP]}, attempt {abc + 1})");
                            break;
                        } catch (Exception) {
                        }
                    }
                }
                if (status != null) break;
                int i2 = new Random().Next(20, 100);
                System.Threading.Thread.Sleep(i2);
            }


            // If every attempt read nothing, the method returns here and lastRead keeps its
            // earlier value.
            if (string.IsNullOrWhiteSpace(t)) {
                this.LogDebug("   Status JSON file was null or empty");
                return;
            }


            LogDebug("   Read. JSON is valid: " + (status != null) + " | " + fileInfo.Name);

            if (status != null) {

                Tools.CopyPropertiesT(status, this);
                // After the property copy, the four public list fields are taken by reference from
                // the parsed instance.
                warningLines = status.warningLines;
                errorLines = status.errorLines;
                missingEffects = status.missingEffects;
                missingEffectWarnings = status.missingEffectWarnings;
            } else {
                if(hostName != null) {
                    // When the file names another host, that machine is asked to refresh its
                    // status for this job.
                    parent?.boss?.sendActionToMachine("refresh render status;" + parent?.getName(), hostName);
                    Log("Error Converting JSON (RenderJobStatus) (asked machine '" + hostName + "' to refresh)" + "\nFile:" + this.filepath + "\nRead Text:\n" + t);

                } else
                Log("Converting JSON (RenderJobStatus)" + "\nFile:" + this.filepath + "\nRead Text:\n" + t);
            }
            lastRead = lwt;
        }

        public RenderJobStatus() { }

        public RenderJobStatus(FileInfo file, RenderJob parent, RenderMachine machine) {
            this.parent = parent;
            this.machine = machine;
            initialize(file);


        }

        private void initialize(FileInfo file) {
            this.file = file;

            string contents = null;
            // A missing or empty file leaves every member at its default.
            if (file.Exists) {
                LogDebug($"Initializing from {file.Length} chars in {file.FullName}");
                if (file.Length > 0) {

                    // Up to 20 reads, 25 ms apart, until the text is non-blank.
                    for (int i = 0; i < 20; i++) {
                        contents = readFile();
                        if (string.IsNullOrWhiteSpace(contents)) {
                            System.Threading.Thread.Sleep(25);
                        } else {
                            break;
                        }
                    }
                    LogDebug($"  Initialized {file.Length} chars in {file.Name}");
                } else {
                    LogDebug($"  Couldn't initialize {file.Name}. Exists: {file.Exists}");
                }
            }

            if (!string.IsNullOrWhiteSpace(contents)) {
                try {
                    RenderJobStatus status = null;
                    try {
                        status = JsonConvert.DeserializeObject<RenderJobStatus>(contents);


                    } catch (JsonReaderException) {

                        // Only a JsonReaderException triggers the URL-decoded retry. Any other
                        // failure, or a failed retry, is swallowed by the outer catch and leaves
                        // the defaults in place.
                        var decoded = System.Web.HttpUtility.UrlDecode(contents);
                        status = JsonConvert.DeserializeObject<RenderJobStatus>(decoded);
                    }

                    if (status != null) {

                        Tools.CopyPropertiesT(status, this);
                        warningLines = status.warningLines;
                        errorLines = status.errorLines;
                        missingEffects = status.missingEffects;
                        missingEffectWarnings = status.missingEffectWarnings;
                    }
                } catch (Exception) {

                }
            }
        }



        public string getStatusForUI(bool includeReason = true) {
            string s = status;
            // For example, status "Pending" with hasRendered true and no temp-frame deletion gives
            // "Resume pending"; adding reason "queued" gives "Resume pending - queued".
            if (status == "Pending" && hasRendered) {
                if (deleteTempFramesOnRestart) s = "Restart " + s.ToLower();
                else s = "Resume " + s.ToLower();
            }
            if (includeReason && !string.IsNullOrEmpty(reason)) s = s + " - " + reason;
            return s;
        }

    }
}
