/*
 * Tracks one render job on this machine. The job's JSON file is deserialized into BossFileInfo,
 * and the job keeps its own status file plus the statuses other machines wrote or sent. initialize
 * derives every sibling file path from the job file's name. setStatus writes this machine's status
 * file, can pass the status to other machines through boss, and then fires onStatusChange. load
 * resolves the project and media files to local paths and checks the effects used against the
 * installed list. For rendering, the job finds the AfterFX executable, builds one process per
 * thread, and reads packets from each thread's output file; the time of the last packet is used to
 * detect a stuck thread.
 */
using QuaviBex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace RenderBoss
{
    /// <summary>
    /// One render job: its '.jboss' file in the Work Folder's 'Render Items' and the status files beside it
    /// ('name.status' for all machines, 'name.MACHINE.machinestatus' written by each machine).
    /// </summary>
    public partial class RenderJob : SelfLogging
    {
        #region Static
        public static Color COLOR_Error = Color.FromArgb(192, 57, 43);
        public static Color COLOR_Pending = Color.FromArgb(127, 140, 141);
        public static Color COLOR_Rendering = Color.FromArgb(41, 128, 185);
        public static Color COLOR_Skipped = Color.FromArgb(90, 90, 90);
        public static Color COLOR_Stopped = Color.FromArgb(211, 84, 0);
        public static Color COLOR_Success = Color.FromArgb(39, 174, 96);
        public static Color COLOR_Warning = Color.FromArgb(214, 162, 0);

        /// <summary>
        /// Keys are the exact status strings this class compares against, such as "Rendering",
        /// "Error" and "Pending". The dictionary uses the default comparer, so a lookup must match
        /// the case exactly.
        /// </summary>
        public static Dictionary<string, Color> ColorPerStatus = new Dictionary<string, Color>()
        {
            { "Error", COLOR_Error },
            { "Pending", COLOR_Pending },
            { "Rendering", COLOR_Rendering },
            { "Skipped", COLOR_Skipped },
            { "Stopped", COLOR_Stopped },
            { "Success", COLOR_Success },
            { "Warning", COLOR_Warning },
        };

        /// <summary>
        /// Where archiveFiles() keeps the render info of finished jobs.
        /// </summary>
        internal static DirectoryInfo ArchiveFolder => new DirectoryInfo(IO.GetFilepathInAppFolder("Render Archive"));
        /// <summary>
        /// Compared with a file's age in fractional days, so a file last written 30.5 days ago is
        /// deleted and one written 29.9 days ago is kept.
        /// </summary>
        private const int DAYS_TO_KEEP_ARCHIVE = 30;
        /// <summary>
        /// isThreadStuck turns true once more than this many minutes pass without a packet from
        /// After Effects.
        /// </summary>
        private const int MINUTES_WITHOUT_PACKETS_FOR_STUCK_THREAD = 10;

        /// <summary>
        /// Deletes the files in the render info archive (see archiveFiles()) older than DAYS_TO_KEEP_ARCHIVE days.
        /// </summary>
        public static void DeleteOldArchiveFiles()
        {
            // The whole loop sits inside one try block, so the first delete that throws ends the
            // pass. The remaining old files wait for the next call.
            try
            {
                // Each access to ArchiveFolder builds a new DirectoryInfo, so both the existence
                // check and the listing see the folder as it is now.
                if (!ArchiveFolder.Exists) return;
                // The search is recursive, so files in subfolders are aged and deleted too. The
                // folders themselves are left in place.
                foreach (FileInfo fi in ArchiveFolder.GetFiles("*", SearchOption.AllDirectories))
                    if ((DateTime.Now - fi.LastWriteTime).TotalDays > DAYS_TO_KEEP_ARCHIVE) fi.Delete();
            }
            catch (Exception e)
            {
                LogError(e, "Deleting old archive files");
            }
        }
        #endregion

        #region Identity/files
        /// <summary>
        /// Full path of the .jboss file. getName and every sibling status path are derived from it.
        /// </summary>
        public string filepath;
        /// <summary>
        /// statusFile belongs to this machine and is the only status file this machine writes.
        /// statusFileAllMachines is only read, and only when this machine has no file of its own
        /// yet.
        /// </summary>
        public FileInfo file, statusFile, statusFileAllMachines;
        /// <summary>
        /// The job file's write time, captured by initialize. It becomes timeAdded when no status
        /// file exists yet.
        /// </summary>
        public DateTime fileDateTime;
        public string videoDistributionFile;
        /// <summary>
        /// Stays null after the parameterless constructor, which is why every call through boss
        /// uses the null-conditional operator.
        /// </summary>
        internal RenderBoss boss;
        #endregion

        #region Data
        /// <summary>
        /// Two separate deserializations of the same file. bossInfoLocal is the one that gets
        /// edited (aepFilepath, aeExeInUse), while bossInfoOriginal keeps the values as read. Both
        /// are null when the file can't be parsed.
        /// </summary>
        public BossFileInfo bossInfoLocal, bossInfoOriginal;
        /// <summary>
        /// Starts as an empty list and is replaced only by a non-null list from the job, so the
        /// loops over it never meet null.
        /// </summary>
        public List<AERenderQueueItem> renderQueueItems = new List<AERenderQueueItem>();
        public AERenderQueueItem currentRqi;
        #endregion

        #region Status
        public RenderJobStatus currentStatus;
        public DateTime timeLastStatusChanged = DateTime.MinValue;
        /// <summary>
        /// onStatusChange is invoked last in setStatus, after the status file is written and the
        /// other machines are notified.
        /// </summary>
        public Func<RenderJob, string> onStatusChange, onProgressChange;
        /// <summary>
        /// Keyed by machine name, ignoring case. Both paths that fill it skip this machine, so this
        /// machine's own status lives only in currentStatus.
        /// </summary>
        private readonly Dictionary<string, RenderJobStatus> statusPerMachine = new Dictionary<string, RenderJobStatus>(StringComparer.OrdinalIgnoreCase);
        #endregion

        #region Loading
        /// <summary>
        /// loadIfNeeded checks both flags, so a load in progress isn't started again and a finished
        /// load isn't repeated.
        /// </summary>
        public bool loaded, loading;
        public DateTime nextCheck = DateTime.MinValue;
        public int syncBeats = 0;
        public bool aepFileExists, fileSearched;
        /// <summary>
        /// True when this machine had no .machinestatus file at the moment initialize ran.
        /// </summary>
        public bool firstTimeLoadingInThisMachine;
        #endregion

        #region Media/effects
        /// <summary>
        /// Set by processAllMediaNeeded when it updates the job. It makes
        /// shouldStopBecauseOfMissingAssets true whatever the stop settings are.
        /// </summary>
        public bool hasOfflineMediaFiles;
        /// <summary>
        /// Grows across calls to checkForMissingEffects, with no duplicate matchName. write passes
        /// this list into the status file.
        /// </summary>
        public List<AEEffect> missingEffects = new List<AEEffect>();
        public bool isMissingEffects, checkedMissingEffects;
        public List<string> lines_MissingEffectWarnings = new List<string>();
        public bool missingFonts;
        public string missingFootage;
        #endregion

        #region AE
        private string aeInstallationPath;
        /// <summary>
        /// One AEComm per thread output file, keyed by full path. Every access locks the dictionary
        /// itself.
        /// </summary>
        private readonly Dictionary<string, AEComm> aeComms = new Dictionary<string, AEComm>();
        /// <summary>
        /// Starts at construction and moves forward only when a read returns packets. isThreadStuck
        /// measures the silence from this time.
        /// </summary>
        private DateTime lastPacketTime = DateTime.Now;
        public bool aeInstallationIsTooOld, scriptsCanReadWriteInAE;
        public bool aeExecuted;
        public string aeConsoleLog = string.Empty;
        public List<string> linesWithErrors = new List<string>(), linesWithWarnings = new List<string>();
        public bool softErrors, stopped, softStopped, stoppedByUser, forcedToSkip, finished, finishing;
        public string remoteStopRequestedBy;
        public bool mainThreadLaunched, canDetectStuckThread, announcedThreadStuck, threadClosedIncorrectly;
        public int maxThreadsUsedInAllMachines;
        /// <summary>
        /// canSkipBecauseIsNotNeeded starts true, unlike the other flags here.
        /// </summary>
        public bool isOnlyMachineRendering, isLastMachineRendering, canSkipBecauseIsNotNeeded = true, sentToAme, wasPutInAmeAgain,
            restartedForMissingFrames, restartedForMissingVideos;
        #endregion

        #region Ctors
        /// <summary>
        /// Leaves file, boss and currentStatus null. initialize must run before any method that
        /// reads them.
        /// </summary>
        public RenderJob() { }

        public RenderJob(string filepath, RenderBoss boss, BossFileInfo bossInfo, RenderJobStatus status)
        {
            // initialize runs first, so the bossInfo and status passed in replace the ones it read
            // from disk.
            initialize(new FileInfo(filepath), boss);
            if (bossInfo != null)
            {
                bossInfoLocal = bossInfo;
                // Keeps the list read from the file (or the empty default) when the given info has
                // no items.
                renderQueueItems = bossInfo.renderQueueItems ?? renderQueueItems;
            }
            if (status != null)
            {
                currentStatus = status;
                // Re-parents the given status so it belongs to this job.
                currentStatus.parent = this;
            }
        }

        /// <summary>
        /// Reads the job file and this machine's status. bossInfoLocal stays null if the job file can't be parsed.
        /// </summary>
        public void initialize(FileInfo jboss, RenderBoss boss)
        {
            this.boss = boss;
            file = jboss;
            filepath = jboss.FullName;
            fileDateTime = jboss.LastWriteTime;
            // For example, "C:\W\Render Items\Promo.jboss" gives "C:\W\Render Items\Promo". The
            // siblings are then "Promo.PC1.machinestatus" on machine PC1, "Promo.status" and
            // "Promo.rbneg".
            string pathWithoutExtension = Path.Combine(jboss.DirectoryName, getName());
            statusFile = new FileInfo(pathWithoutExtension + "." + Environment.MachineName + ".machinestatus");
            statusFileAllMachines = new FileInfo(pathWithoutExtension + ".status");
            videoDistributionFile = pathWithoutExtension + ".rbneg";

            // Captured before anything writes the status file, because the first write creates it.
            firstTimeLoadingInThisMachine = !statusFile.Exists;
            // Reads this machine's file if it exists, otherwise the shared status file if that
            // exists. When neither exists, the machine file's path is passed in.
            currentStatus = new RenderJobStatus(statusFile.Exists || !statusFileAllMachines.Exists ? statusFile : statusFileAllMachines, this, null);
            // Points the status back at the machine file, so a status seeded from the shared file
            // is still written only to this machine's file.
            currentStatus.file = statusFile;
            currentStatus.machineName = Environment.MachineName;
            currentStatus.jobName = getName();
            if (!statusFile.Exists && !statusFileAllMachines.Exists) currentStatus.timeAdded = fileDateTime;

            // Reading the file twice gives two independent objects, so edits to bossInfoLocal
            // never change bossInfoOriginal.
            bossInfoOriginal = readBossFile();
            bossInfoLocal = readBossFile();
            if (bossInfoLocal?.renderQueueItems != null) renderQueueItems = bossInfoLocal.renderQueueItems;
        }

        private BossFileInfo readBossFile()
        {
            try
            {
                // Any read or parse exception ends in null. The caller then keeps its defaults,
                // and load does nothing.
                return JsonConvert.DeserializeObject<BossFileInfo>(File.ReadAllText(filepath));
            }
            catch (Exception e)
            {
                LogError(e, "Reading job file " + filepath, false);
                return null;
            }
        }
        #endregion

        #region Identity
        public string getName()
        {
            // Only the last extension is removed, so "Promo.v2.jboss" gives "Promo.v2". The status
            // file prefixes rely on this name.
            return Path.GetFileNameWithoutExtension(filepath);
        }

        public string getPrettyName()
        {
            return TextTools.Capitalize(getName());
        }

        public string getFilename(bool includeExtension, bool capitalize)
        {
            string name = includeExtension ? Path.GetFileName(filepath) : getName();
            return capitalize ? TextTools.Capitalize(name) : name;
        }
        #endregion

        #region Status
        /// <summary>
        /// Sets and writes this machine's status for the job.
        /// </summary>
        /// <param name="notifyMachines">send the new status to the other machines</param>
        /// <param name="applyToAllMachines">the other machines take the status as their own (implies notifyMachines)</param>
        public void setStatus(string status, string reason = null, bool notifyMachines = false, bool applyToAllMachines = false)
        {
            // The status is set, stamped, written and sent before the callback runs, so the
            // callback sees the status already saved.
            currentStatus.set(status, reason);
            timeLastStatusChanged = DateTime.Now;
            write();
            // applyToAllMachines alone also sends the status, with the other machines told to
            // adopt it.
            if (notifyMachines || applyToAllMachines)
                boss?.sendRenderJobStatusToMachines(this, applyToOtherMachines: applyToAllMachines);
            onStatusChange?.Invoke(this);
        }

        public bool canChangeStatusTo(string status)
        {
            // A job can never be switched to "Rendering" this way, and its status can't change
            // while this machine is rendering it.
            return status != "Rendering" && !isRendering();
        }

        public string getStatusForUI()
        {
            return currentStatus.getStatusForUI();
        }

        /// <summary>
        /// Reads the status files the other machines wrote for this job.
        /// </summary>
        public void updateStatusFromAllMachines(bool forceRead, string reason)
        {
            LogDebug("Updating status from all machines " + reason);
            string prefix = getName() + ".";
            foreach (FileInfo fi in file.Directory.GetFiles(prefix + "*.machinestatus"))
            {
                // Takes the text between the prefix and the extension, so
                // "Promo.PC2.machinestatus" gives "PC2".
                string machine = fi.Name.Substring(prefix.Length, fi.Name.Length - prefix.Length - ".machinestatus".Length);
                // A dot in the result means the file belongs to another job whose name starts with
                // this one, as "Promo.v2.PC2.machinestatus" gives "v2.PC2" for job "Promo". This
                // machine's own file is skipped as well.
                if (machine.Contains(".") || machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) continue;
                // A machine seen for the first time gets a new status built from its file. A known
                // machine is re-read only when forced or when the file's write time differs from
                // status.lastRead.
                if (!statusPerMachine.TryGetValue(machine, out RenderJobStatus status))
                    statusPerMachine[machine] = new RenderJobStatus(fi, null, null);
                else if (forceRead || fi.LastWriteTime != status.lastRead)
                    status.read(forceRead);
            }
        }

        /// <summary>
        /// Keeps the status another machine sent for this job.
        /// </summary>
        public void updateStatusOnAllListsAndDictionaries(RenderJobStatus status)
        {
            // Statuses with no machine name, and this machine's own status, are ignored. A later
            // status from the same machine replaces the earlier one.
            if (status?.machineName == null || status.machineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return;
            statusPerMachine[status.machineName] = status;
        }

        /// <summary>
        /// Statuses of this job in every machine (this one included).
        /// </summary>
        public List<RenderJobStatus> getAllMachinesUsingFile(bool updateFromFiles)
        {
            if (updateFromFiles) updateStatusFromAllMachines(false, "(machines using file)");
            // This machine's status always comes first in the list, followed by the cached
            // statuses of the other machines.
            List<RenderJobStatus> list = new List<RenderJobStatus> { currentStatus };
            list.AddRange(statusPerMachine.Values);
            return list;
        }

        public List<RenderJobStatus> getAllMachinesRendering(bool updateFromFiles = false)
        {
            // The status must equal "Rendering" exactly, with case counted.
            return getAllMachinesUsingFile(updateFromFiles).Where(s => s.status == "Rendering").ToList();
        }

        public int activeThreadsInAllMachines
        {
            get
            {
                // Uses the cached statuses without reading the files again. For example, machines
                // using 2 and 3 threads give 5, and the peak rises to 5 if it was lower.
                int threads = getAllMachinesRendering().Sum(s => s.threadsInUse);
                if (threads > maxThreadsUsedInAllMachines) maxThreadsUsedInAllMachines = threads;
                return threads;
            }
        }

        public void requestInfoFromAllMachines(string reason, int secsToWait = 0)
        {
            Log($"Requesting status of {getName()} from all machines ({reason})");
            // The action is the RefreshRenderStatus constant, then ";", then the job name.
            boss?.sendActionToAllMachines(ActionDictionary.RefreshRenderStatus + ";" + getName(), true, true);
            // Blocks the calling thread for the given seconds (0 means no wait), then reads
            // whatever status files the machines have written by then.
            Thread.Sleep(secsToWait * 1000);
            updateStatusFromAllMachines(false, reason);
        }

        public void broadcastInfo(bool amLastMachine)
        {
            // The own file is written first, then the status is sent. When amLastMachine is true,
            // the other machines take the status as their own.
            write();
            boss?.sendRenderJobStatusToMachines(this, applyToOtherMachines: amLastMachine);
        }

        /// <summary>
        /// Writes the machines rendering this job (one per line) for the After Effects script.
        /// </summary>
        public void writeMachinesInfo()
        {
            try
            {
                // Overwrites the file with one name per line, taken from the cached statuses that
                // are "Rendering". This machine is included when it is rendering.
                File.WriteAllLines(RenderBoss.MachineInfoFile, getAllMachinesRendering().Select(s => s.machineName));
            }
            catch (Exception e)
            {
                LogError(e, "Writing " + RenderBoss.MachineInfoFile);
            }
        }

        public void write()
        {
            // Points the status at the job's current lists rather than copying them, so the file
            // gets the errors, warnings and missing effects as they are at write time.
            currentStatus.jobName = getName();
            currentStatus.writeTime = DateTime.Now;
            currentStatus.errorLines = linesWithErrors;
            currentStatus.warningLines = linesWithWarnings;
            currentStatus.missingEffects = missingEffects;
            currentStatus.missingEffectWarnings = lines_MissingEffectWarnings;
            currentStatus.write();
        }

        public DateTime getTimeAdded() => currentStatus.timeAdded;
        public DateTime getTimeStarted() => currentStatus.timeStarted;
        public DateTime getTimeFinished() => currentStatus.timeFinished;

        public void setTimeStarted()
        {
            // Clearing aeComms drops the readers of the previous run, so the next
            // getPendingPackets call starts a new AEComm for each output file.
            currentStatus.timeStarted = DateTime.Now;
            currentStatus.hasRendered = true;
            lock (aeComms) aeComms.Clear();
        }

        public void setTimeFinished()
        {
            currentStatus.timeFinished = DateTime.Now;
            // The finish time is written to this machine's file only. Unlike setStatus, nothing is
            // sent to the other machines.
            write();
        }

        public void setFinished(bool finished)
        {
            // Only the flag changes here. isRendering and isFinished read it.
            this.finished = finished;
        }
        #endregion

        #region Loading
        public void loadIfNeeded()
        {
            if (!loaded && !loading) load();
        }

        public void load()
        {
            // With no parsed job file, the job stays not loaded, so every later loadIfNeeded call
            // comes back here.
            if (bossInfoLocal == null) return;
            loading = true;
            try
            {
                refreshAllFileLocations();
                checkForMissingEffects(false);
                nextCheck = DateTime.Now;
                // loaded is set only after both steps succeed. After an exception, loading is
                // still reset below, so a later call tries again.
                loaded = true;
            }
            catch (Exception e)
            {
                LogError(e, "Loading " + filepath);
            }
            loading = false;
        }

        public bool isRemoteRender
        {
            get
            {
                // The render is local when there is no source machine or the source is this
                // machine. It is remote when the source is unknown (or boss is null) or is marked
                // remote.
                string source = bossInfoLocal?.sourceMachine;
                if (string.IsNullOrWhiteSpace(source) || source.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return false;
                RenderMachine machine = boss?.machineList?.getMachineByName(source);
                return machine == null || machine.isRemote;
            }
        }

        /// <summary>
        /// Looks for the project file (as sent, or through the Folder Dictionary) and keeps its local path.
        /// </summary>
        public bool precheck_projectFiles()
        {
            // A null aepFilepath stays null, and File.Exists(null) is false.
            string aep = getLocalPath(bossInfoLocal.aepFilepath);
            aepFileExists = File.Exists(aep);
            // The sent path is replaced only by a local path that exists, so later checks start
            // from the resolved path.
            if (aepFileExists) bossInfoLocal.aepFilepath = aep;
            fileSearched = true;
            return aepFileExists;
        }

        public void autoDetectMissingAepAndSetStatus()
        {
            // A job in Error returns to Pending once the project is found. Other statuses are left
            // alone.
            if (!precheck_projectFiles()) setStatus("Error", "No AE Project file found");
            else if (currentStatus.status == "Error") setStatus("Pending");
        }

        public void refreshAllFileLocations()
        {
            precheck_projectFiles();
            // Updates each item's missing and offline lists without writing to the log.
            processAllMediaNeeded(true, false);
        }

        private string getLocalPath(string path)
        {
            if (path == null) return null;
            // The URI is converted first. If that file exists, it is returned. Otherwise the
            // Folder Dictionary is asked, using the source machine, and the converted path is the
            // fallback, so a non-null input always gives a path.
            string local = IO.UriToLocalPath(path);
            if (File.Exists(local) || bossInfoLocal == null) return local;
            return RenderBoss.FolderDictionary.findLocalEquivalentInDictionary(path, bossInfoLocal.sourceMachine) ?? local;
        }
        #endregion

        #region Media/effects
        public string[] getAllFilesNeeded()
        {
            // Duplicates are removed by exact string, so two spellings of the same path are both
            // kept.
            return renderQueueItems.SelectMany(rqi => rqi.filesNeeded).Distinct().ToArray();
        }

        public MediaInfo getMediaInfo(string filepath)
        {
            string local = getLocalPath(filepath);
            FileInfo fi = new FileInfo(local);
            // notSynced means the file exists but carries the Offline attribute.
            return new MediaInfo { filepath = local, fileInfo = fi, exists = fi.Exists, notSynced = fi.Exists && (fi.Attributes & FileAttributes.Offline) != 0 };
        }

        /// <param name="updateJob">keep the missing/offline files in each render queue item and hasOfflineMediaFiles</param>
        public MediaNeededLists processAllMediaNeeded(bool updateJob = true, bool log = true)
        {
            MediaNeededLists lists = new MediaNeededLists { mediaMissing = new List<string>(), mediaOffline = new List<string>() };
            foreach (AERenderQueueItem rqi in renderQueueItems)
            {
                if (updateJob)
                {
                    // The per-item lists are rebuilt only when the job is updated, so entries from
                    // an earlier check don't linger.
                    rqi.missingFiles = new List<string>();
                    rqi.mediaOffline = new List<string>();
                }
                foreach (string f in rqi.filesNeeded)
                {
                    MediaInfo info = getMediaInfo(f);
                    // A file that exists and is synced is fine. One that exists but is offline
                    // goes to the offline list, and one that doesn't exist goes to the missing
                    // list.
                    if (info.exists && !info.notSynced) continue;
                    List<string> list = info.exists ? lists.mediaOffline : lists.mediaMissing;
                    // The returned lists hold each path once, even when several items need it.
                    if (!list.Contains(f)) list.Add(f);
                    if (updateJob) (info.exists ? rqi.mediaOffline : rqi.missingFiles).Add(f);
                }
            }
            // Only offline files set the flag. Missing files don't.
            if (updateJob) hasOfflineMediaFiles = lists.mediaOffline.Count > 0;
            if (log) Log($"{getName()}: {lists.mediaMissing.Count} media file(s) missing, {lists.mediaOffline.Count} not synced");
            return lists;
        }

        /// <summary>
        /// Missing assets found while rendering, e.g. "footage, effects".
        /// </summary>
        /// <param name="onlyThoseThatStopRender">only the kinds of assets the job stops on</param>
        public string getShortMissingAssetList(bool onlyThoseThatStopRender = true)
        {
            List<string> assets = new List<string>();
            // bossInfoLocal is read only when filtering by stop settings. For example, with fonts
            // and effects missing but only stopOnMissingEffects set, the default call gives
            // "effects" and a call with false gives "fonts, effects".
            if (!string.IsNullOrWhiteSpace(missingFootage) && (!onlyThoseThatStopRender || bossInfoLocal.stopOnMissingFootage)) assets.Add("footage");
            if (missingFonts && (!onlyThoseThatStopRender || bossInfoLocal.stopOnMissingFonts)) assets.Add("fonts");
            if (missingEffects.Count > 0 && (!onlyThoseThatStopRender || bossInfoLocal.stopOnMissingEffects)) assets.Add("effects");
            return string.Join(", ", assets);
        }

        public bool isMissingAssets()
        {
            // Counts any kind of missing asset, whatever the stop settings are.
            return getShortMissingAssetList(false).Length > 0;
        }

        public bool shouldStopBecauseOfMissingAssets()
        {
            // Always false once the job is stopped. Offline media counts regardless of the stop
            // settings.
            return !stopped && (getShortMissingAssetList().Length > 0 || hasOfflineMediaFiles);
        }

        /// <summary>
        /// Adds the effects the job uses that are not in this machine's effects list (effects_VERSION.aefx).
        /// </summary>
        /// <param name="remote">share the result with the other machines (through this machine's status file)</param>
        public void checkForMissingEffects(bool remote)
        {
            // With no effects list for this version, the method returns before
            // checkedMissingEffects is set.
            string[] installed = AdobeTools.GetAEEffectsList(bossInfoLocal?.aeVersion);
            if (installed == null) return;
            // Each entry is split on ';' and ',' and trimmed, so "A; B,C" gives the three names A,
            // B and C.
            HashSet<string> matchNames = new HashSet<string>(installed.SelectMany(l => l.Split(';', ',')).Select(t => t.Trim()));
            foreach (AEEffect fx in bossInfoLocal.effectsUsed ?? new AEEffect[0])
                if (!matchNames.Contains(fx.matchName) && !missingEffects.Exists(m => m.matchName == fx.matchName))
                    missingEffects.Add(fx);
            isMissingEffects = missingEffects.Count > 0;
            checkedMissingEffects = true;
            // Writing the status file is how the result reaches the other machines.
            if (remote) write();
        }
        #endregion

        #region AE
        /// <summary>
        /// Keeps the After Effects installation folder chosen in the Options and finds the executable again.
        /// </summary>
        public void copyAeInstallationSettings(string aeInstallationPath, bool forceAeVersionPath)
        {
            this.aeInstallationPath = aeInstallationPath;
            findAeExe(forceAeVersionPath);
        }

        /// <summary>
        /// Sets bossInfoLocal.aeExeInUse to the AfterFX executable of the installation folder of the job's AE version
        /// or of the one set in the Options (tried first if forceAeVersionPath), in the folder or its 'Support Files'.
        /// </summary>
        public void findAeExe(bool forceAeVersionPath)
        {
            // On Windows, the console executable AfterFX.com is used. Other systems use "AfterFX".
            string exeName = QuaviBex.Tools.IsOSWindows() ? "AfterFX.com" : "AfterFX";
            string byVersion = AdobeTools.FindAEInstallFolder(bossInfoLocal.aeVersion, true);
            // With forceAeVersionPath, the folder from the Options is tried before the one found
            // for the job's version.
            string[] folders = forceAeVersionPath ? new[] { aeInstallationPath, byVersion } : new[] { byVersion, aeInstallationPath };
            // Blank folders are skipped. Each folder is tried directly, then its "Support Files"
            // subfolder, and the first executable that exists wins.
            foreach (string folder in folders.Where(f => !string.IsNullOrWhiteSpace(f)))
                foreach (string exe in new[] { Path.Combine(folder, exeName), Path.Combine(folder, "Support Files", exeName) })
                    if (File.Exists(exe))
                    {
                        bossInfoLocal.aeExeInUse = exe;
                        return;
                    }
            // Reached only when nothing is found. aeExeInUse keeps whatever value it already had.
            Log($"AfterFX not found (version {bossInfoLocal.aeVersion}, folder '{aeInstallationPath}'). Using {bossInfoLocal.aeExeInUse}");
        }

        /// <summary>
        /// After Effects process for a render thread:
        /// "AfterFX" -m -noui -r "JSX/AE Render Boss.jsxbin" THREAD "JOB.jboss" VIDEOS_ONLY FORCE_NEXT CAN_RENDER_VIDEOS
        /// (the last three are True/False).
        /// </summary>
        public RenderProcess getNewRenderProcess(int threadNum, bool videosOnly, bool showUI, bool forceNext, bool canRenderVideos)
        {
            // The script is looked up in a "JSX" folder under the application's base directory.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JSX", AdobeTools.ScriptFilename);
            RenderProcess process = new RenderProcess();
            process.threadNumber = threadNum;
            process.StartInfo.FileName = bossInfoLocal.aeExeInUse;
            // Booleans print as True/False. For example, thread 2 with no UI, videosOnly false,
            // forceNext and canRenderVideos true gives -m -noui -r "script" 2 "job path" False
            // True True.
            process.StartInfo.Arguments = $"-m{(showUI ? "" : " -noui")} -r \"{script}\" {threadNum} \"{filepath}\" {videosOnly} {forceNext} {canRenderVideos}";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            // Output redirection needs UseShellExecute to be false, which is set above.
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            return process;
        }

        /// <summary>
        /// New packets an After Effects thread appended to its 'ae#.out' file since the last read.
        /// </summary>
        public AECommPacket[] getPendingPackets(string filepath)
        {
            AEComm comm;
            // Keyed by the full path, so different spellings of the same file share one reader.
            string key = new FileInfo(filepath).FullName;
            lock (aeComms)
                if (!aeComms.TryGetValue(key, out comm)) aeComms[key] = comm = new AEComm(key);
            AECommPacket[] packets = comm.readPending();
            // Only a read that returns packets moves lastPacketTime forward.
            if (packets.Length > 0) lastPacketTime = DateTime.Now;
            return packets;
        }

        public bool isFinished()
        {
            return finished;
        }

        public bool isRendering()
        {
            // A null boss gives null, which never equals this job, so the result is false.
            return boss?.getCurrentJob() == this && !finished && currentStatus.status == "Rendering";
        }

        public bool isThreadStuck()
        {
            // For example, a last packet 11 minutes ago makes this true, but only once detection
            // is enabled and After Effects has run.
            return canDetectStuckThread && aeExecuted && (DateTime.Now - lastPacketTime).TotalMinutes > MINUTES_WITHOUT_PACKETS_FOR_STUCK_THREAD;
        }
        #endregion
    }
}
