/*
 * Keeps a queue of render jobs whose files are due for cleanup, and handles each one according to
 * a cleanup policy: it deletes, archives or unhides the job's boss file, status files, project
 * file and log folders. Add filters jobs by their next cleanup time and by file path. clean drains
 * the queue (or a given array) through CleanupJob on a background thread, drops the jobs it
 * handled, updates machine status, then sweeps status files whose .jboss file is gone. Files and
 * folders that fail to delete collect in undeletableFiles and undeletableDirs, which
 * tryDeleteUndeletables retries later. RemoveRender pushes a job's next cleanup time forward so
 * that Add skips it until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RenderBoss
{
    class JobFileCleaner : SelfLogging
    {
        /// <summary>
        /// Policy values compared against the cleanupPolicy argument of clean and the setting of
        /// the same name; clean treats -1 as "use the setting". CleanupJob turns Auto into
        /// AlwaysDelete once a job has waited long enough.
        /// </summary>
        public static readonly int CLEANUP_Auto = 0;
        public static readonly int CLEANUP_AlwaysDelete = 1;
        public static readonly int CLEANUP_KeepOnErrors = 2;
        public static readonly int CLEANUP_ArchiveProjects = 3;
        public static readonly int CLEANUP_TempImagesOnly = 4;
        public static readonly int CLEANUP_NeverDelete = 5;

        /// <summary>
        /// Files whose Delete threw, kept for retry by tryDeleteUndeletables. RemoveRender(name,
        /// ...) drops the entries whose path starts with that job's path.
        /// </summary>
        internal List<FileInfo> undeletableFiles = new List<FileInfo>();
        /// <summary>
        /// Folders that could not be deleted, only added while the job's project file still exists.
        /// </summary>
        internal List<DirectoryInfo> undeletableDirs = new List<DirectoryInfo>();

        /// <summary>
        /// Non-null while a clean run is in progress, which makes further clean calls return at
        /// once. It is reset before the orphan sweep and the onEnd callback run, so a new run can
        /// start during those steps.
        /// </summary>
        Thread CleanupThread;
        readonly List<RenderJob> pendingCleanQueue;
        readonly RenderBoss boss;

        public JobFileCleaner(RenderBoss boss)
        {
            this.boss = boss;
            pendingCleanQueue = new List<RenderJob>();
        }

        public void log(string text)
        {
            boss.log.add(text, this);
        }

        public void log(Exception E, string text)
        {
            Logger.Add(E, text, GetType().Name);
        }

        public string[] getRenderNames()
        {
            string[] names = new string[pendingCleanQueue.Count];
            for (int i = 0; i < pendingCleanQueue.Count; i++) names[i] = pendingCleanQueue[i].getName();
            return names;
        }


        public int Count()
        {
            return pendingCleanQueue.Count;
        }

        public void Clear()
        {
            pendingCleanQueue.Clear();
        }

        public bool Contains(RenderJob render)
        {
            return pendingCleanQueue.Contains(render);
        }
        /// <summary>
        /// Skips the job while its nextCleanupTime is still in the future, unless force is set.
        /// CompareTo returns 1 when that time is later than now.
        /// </summary>
        public void Add(RenderJob renderJob, bool force = false)
        {
            if (renderJob == null) return;
            try
            {
                if (renderJob.currentStatus.nextCleanupTime.CompareTo(DateTime.Now) == 1 && !force)
                {
                    log("Skipping cleaning list for " + renderJob.getName() + " because it's not time yet. Next Cleanup: " + renderJob.currentStatus.nextCleanupTime.ToString());
                    return;
                }


                String name = renderJob.getName();
                string filepath = renderJob.filepath;

                // A job with the same file path (case-insensitive) already queued makes this call
                // return without adding or logging, even if it is a different RenderJob object.
                foreach (RenderJob job in pendingCleanQueue) if (filepath.Equals(job.filepath, StringComparison.OrdinalIgnoreCase)) return;

                log("Adding to cleaning list: " + QuaviBex.IO.FilenameOnly(renderJob.filepath));
                pendingCleanQueue.Add(renderJob);
            }
            catch (Exception ex)
            {
                // Any exception, such as one from a job with no file path, is logged and the job
                // is not queued.
                LogError(ex, "Adding " + renderJob?.getName() + " to render cleaner list");
            }
        }

        /// <summary>
        /// Deletes status-type files in the render jobs folder whose matching .jboss file no longer
        /// exists; failures are remembered in undeletableFiles.
        /// </summary>
        public void cleanOrphanFiles()
        {
            var logsDir = boss.getRenderJobsDir();
            if (logsDir == null) return;
            if (!logsDir.Exists) return;

            string[] extensions = { ".machinestatus", ".status", ".rbneg", ".progress" };
            List<FileInfo> deleted = new List<FileInfo>();
            List<FileInfo> undeletable = new List<FileInfo>();
            foreach (string ext in extensions)
            {
                // Each extension has its own try, so failing to list one extension still lets the
                // others be processed.
                try
                {
                    FileInfo[] files = logsDir.GetFiles("*" + ext);
                    foreach (FileInfo file in files)
                    {
                        // For the single-part extensions the .jboss name is the same base name,
                        // e.g. "Job.status" -> "Job.jboss".
                        string jbossFile = file.FullName.Replace(ext, ".jboss");
                        if (ext == ".machinestatus")
                        {
                            // Machine status files carry an extra segment, e.g.
                            // "Job.PC1.machinestatus" -> "Job.PC1" -> cut at the last dot ->
                            // "Job.jboss". A name with no further dot is skipped rather than
                            // deleted.
                            int lastIndex = file.FullName.Replace(ext, "").LastIndexOf('.');
                            if (lastIndex > 0) jbossFile = file.FullName.Substring(0, lastIndex) + ".jboss";
                            else continue;
                        }
                        if (!File.Exists(jbossFile))
                        {
                            try
                            {
                                file.Delete();
                                deleted.Add(file);
                            }
                            catch (Exception)
                            {
                                undeletable.Add(file);
                                if (!undeletableFiles.Contains(file)) undeletableFiles.Add(file);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Add(e, "Trying to get files for extension " + ext, true);
                }
            }

            log($"Cleaned {deleted.Count} orphan files ({undeletable.Count} undeletable)");
        }

        public void clean(RenderJob[] jobs = null, bool overrideAuto = false, bool forceDeleteAME = false, int cleanupPolicy = -1, Func<String> onEnd = null)
        {
            // -1 means no policy was passed, so the configured policy is used.
            if (cleanupPolicy == -1) cleanupPolicy = boss.settings.cleanupPolicy;

            if (CleanupThread != null) return;

            // All cleanup work, including onEnd, runs on this new thread, and clean itself returns
            // immediately. onEnd's return value is ignored.
            CleanupThread = new Thread(() =>
            {
                try
                {
                    // jobsToClean is a copy, so CleanupJob can remove items from pendingCleanQueue
                    // through RemoveRender without disturbing this iteration. q holds the jobs
                    // CleanupJob reported as handled.
                    List<RenderJob> q = new List<RenderJob>();
                    List<RenderJob> jobsToClean = new List<RenderJob>();
                    if (jobs == null) jobsToClean.AddRange(pendingCleanQueue);
                    else jobsToClean.AddRange(jobs);

                    foreach (RenderJob item in jobsToClean)
                    {
                        try
                        {
                            // A job that returns false (not due, or waiting for AME) stays queued
                            // for a later run.
                            if (CleanupJob(item, cleanupPolicy, overrideAuto, forceDeleteAME)) q.Add(item);
                        }
                        catch (Exception ex)
                        {
                            // The nested try keeps a failure while logging from stopping the loop,
                            // so the remaining jobs are still processed.
                            try
                            {
                                log(ex, "Cleaning up " + item.getName());
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    foreach (RenderJob item in q)
                    {
                        // Jobs already removed by RemoveRender inside CleanupJob are simply not
                        // found here.
                        pendingCleanQueue.Remove(item);
                    }

                    boss.autoSetMachineStatus();
                    CleanupThread = null;

                    cleanOrphanFiles();
                }
                catch (Exception e)
                {
                    Logger.Add(e, "Cleaning Files");
                }
                // Runs after both success and a caught exception.
                if (onEnd != null) onEnd();
            });
            CleanupThread.Start();
        }


        /// <summary>
        /// Removes a render from the cleaning job list
        /// Returns false if it was not found
        /// </summary>
        public bool RemoveRender(RenderJob itemToRemove, int minutesBeforeCanReAdd = -1)
        {
            // -1 selects the configured delay. E.g. 30 sets nextCleanupTime to now + 30 minutes,
            // so Add skips the job until then. The time is updated even when the job is not in the
            // queue.
            if (minutesBeforeCanReAdd == -1) minutesBeforeCanReAdd = boss.settings.minBeforeCleaningRenders;
            itemToRemove.currentStatus.nextCleanupTime = DateTime.Now.AddMinutes(minutesBeforeCanReAdd);
            return pendingCleanQueue.Remove(itemToRemove);
        }

        /// <summary>
        /// Removes a render from the cleaning job list
        /// Returns false if it was not found
        /// </summary>
        public bool RemoveRender(String name, DateTime minTimeToAddBack)
        {
            // Only jobs currently queued can be found by name, so an unqueued job returns false
            // with nothing changed.
            RenderJob itm = FindRenderByName(name);
            if (itm == null) return false;

            // E.g. "C:\R\Job.jboss" gives the prefix "C:\R\Job", which covers that job's status
            // and project-related files recorded as undeletable.
            string filepath = itm.filepath.Replace(".jboss", "");
            undeletableFiles.RemoveAll(file => file.FullName.StartsWith(filepath, StringComparison.OrdinalIgnoreCase));

            itm.currentStatus.nextCleanupTime = minTimeToAddBack;
            return pendingCleanQueue.Remove(itm);
        }


        public RenderJob FindRenderByName(String name)
        {
            // Returns the first queued job whose name matches case-insensitively, or null.
            foreach (RenderJob item in pendingCleanQueue) if (item.getName().Equals(name,StringComparison.OrdinalIgnoreCase)) return item;
            return null;
        }

        public void ForceCleanup(RenderJob item)
        {
            try
            {
                // Runs synchronously on the caller's thread. AlwaysDelete with both overrides set
                // skips the Auto timing rules and the wait for AME.
                CleanupJob(item, JobFileCleaner.CLEANUP_AlwaysDelete, true, true);
            }
            catch (Exception exp)
            {
                LogError(exp, "Force-cleaning " + item.getName() + " (file: " + item.file.FullName);
            }
        }

        internal void tryDeleteUndeletables()
        {
            // Nothing is started when both lists are empty.
            if (undeletableDirs.Count > 0 || undeletableFiles.Count > 0)
            {
                new Thread(() =>
                {
                    try
                    {
                        foreach (var item in undeletableFiles)
                        {
                            // Exceptions during the retries are swallowed, so one failure ends the
                            // retry pass silently but still lets the pruning below run.
                            QuaviBex.IO.TryDeleteFile(item, 1, 0);
                        }
                        foreach (var item in undeletableDirs)
                        {
                            QuaviBex.IO.TryDeleteDir(item, 1, 0);
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        // Iterates backwards so RemoveAt does not shift the entries still to be
                        // checked; only entries that no longer exist are dropped.
                        for (int i = undeletableFiles.Count - 1; i >= 0; i--) if (!undeletableFiles[i].Exists) undeletableFiles.RemoveAt(i);
                        for (int i = undeletableDirs.Count - 1; i >= 0; i--) if (!undeletableDirs[i].Exists) undeletableDirs.RemoveAt(i);

                    }
                    catch (Exception) { }
                }).Start();

            }
        }

        /// <summary>
        /// Returns true when the job was handled (files deleted, archived or left unhidden) and
        /// false when it was skipped. clean uses the result to decide what leaves the queue.
        /// </summary>
        private bool CleanupJob(RenderJob item, int optionSelected, bool overrideAuto, bool forceDeleteAME)
        {
            // autoCleanAfterMin's default of 30 only applies under Auto to statuses other than
            // Success, Error and Stopped. totalAutoWaitingTime (24 hours) caps how long cleanup
            // waits for AME.
            int autoCleanAfterMin = 30;
            int totalAutoWaitingTime = 24 * 60;

            int MinutesSinceFinished = 0;
            DateTime lastFinishedRender = DateTime.MinValue;
            // For split jobs the latest finish time across all parts is used. If any part has no
            // finish time, the whole set counts as unfinished (MinValue).
            if (item.bossInfoOriginal.rqisAreSplitIntoDifferentJobs)
            {
                var jobs = boss.renderJobQueue.getAllJobsFromSplit(item, false);
                if (jobs != null)
                {
                    foreach (RenderJob j in jobs)
                    {
                        DateTime timeFinished = j.getTimeFinished();
                        if (timeFinished == DateTime.MinValue)
                        {
                            lastFinishedRender = timeFinished;
                            break;
                        }
                        if (timeFinished.CompareTo(lastFinishedRender) == 1) lastFinishedRender = timeFinished;
                    }
                }
            }
            else lastFinishedRender = item.getTimeFinished();

            // Unfinished jobs use half the minutes since they were added, e.g. added 120 minutes
            // ago -> 60.
            if (lastFinishedRender == DateTime.MinValue) MinutesSinceFinished = (int)(DateTime.Now - item.getTimeAdded()).TotalMinutes / 2;
            else MinutesSinceFinished = (int)(DateTime.Now - lastFinishedRender).TotalMinutes;

            // With overrideAuto the policy stays Auto, which matches none of the branches below,
            // so files are deleted as with AlwaysDelete.
            if (optionSelected == CLEANUP_Auto && !overrideAuto)
            {
                boss.log.add($"Considering Cleanup of {item.getName()}: ({item.currentStatus.status}) Min Since Finished: {MinutesSinceFinished}", Logger.print_debug_cleanup);
                if (item.currentStatus.status == "Pending") return false;
                if (item.currentStatus.nextCleanupTime.CompareTo(DateTime.Now) == 1) return false;

                // Success waits 1440 minutes, Error or Stopped 4320. E.g. a Success job finished
                // 1500 minutes ago passes (1500 >= 1440) and becomes AlwaysDelete.
                if (item.currentStatus.status == "Success")
                {
                    autoCleanAfterMin = 60 * 24; //a day
                }
                else if (item.currentStatus.status == "Error" || item.currentStatus.status == "Stopped")
                {
                    autoCleanAfterMin = 4320; //3 days
                }
                else if (item.getTimeFinished() == DateTime.MinValue)
                {
                    log("Skipped item " + item.getName() + " (" + item.currentStatus.status + ") - because Date Finished is not recorded.");
                    return false;
                }

                if (MinutesSinceFinished < autoCleanAfterMin) return false;

                optionSelected = CLEANUP_AlwaysDelete;
                log($"Auto Cleaning {QuaviBex.IO.FilenameOnly(item.filepath)}. Minutes since finished: {MinutesSinceFinished} / {autoCleanAfterMin}");
            }

            bool deleteFiles = optionSelected != CLEANUP_ArchiveProjects;

            // This local list shadows the field. It gathers the "<project> Logs" and "<job>_AME"
            // folders beside the project file so they can be deleted or unhidden later.
            List<DirectoryInfo> undeletableDirs = new List<DirectoryInfo>();
            bool aelogFolderExists = false, amelogFolderExists = false, ameFinished = false;
            try
            {
                string Idealaelogsfoldername = new QuaviBex.LongFileInfo(item.bossInfoLocal.aepFilepath).Name;
                // Characters replaced with "?" act as single-character wildcards in the
                // GetDirectories search pattern.
                string aelogsfoldername = (QuaviBex.TextTools.ReplaceNonAlphanumericAndSymbols(Idealaelogsfoldername, "?") + " Logs");
                DirectoryInfo[] aelogDirs = new QuaviBex.LongFileInfo(item.bossInfoLocal.aepFilepath).Directory.GetDirectories(aelogsfoldername, SearchOption.TopDirectoryOnly);

                foreach (DirectoryInfo dir in aelogDirs)
                {
                    undeletableDirs.Add(dir);
                    aelogFolderExists = true;
                }

                aelogsfoldername = QuaviBex.TextTools.ReplaceNonAlphanumericAndSymbols(item.getName(), "?") + "_AME";
                aelogDirs = new QuaviBex.LongFileInfo(item.bossInfoLocal.aepFilepath).Directory.GetDirectories(aelogsfoldername, SearchOption.TopDirectoryOnly);
                foreach (DirectoryInfo dir in aelogDirs)
                {
                    undeletableDirs.Add(dir);
                    amelogFolderExists = true;
                }
            }
            catch (IOException) { }
            catch (ArgumentException) { }

            ameFinished = AdobeTools.WasRenderFileRenderedInAME(item);

            log($"Force AME Deletion:{forceDeleteAME} AME Finished:{ameFinished} Min Since Finished:{MinutesSinceFinished} AELogFolderExists:{aelogFolderExists} AMELogFolderExists:{amelogFolderExists} finalRenderAction:{item.bossInfoLocal.finalVideoProcessing}");



            // Skips while all of the following hold: AME has not rendered the file, no override,
            // frames were not copied out, less than 24 hours since finishing, an AE log folder
            // exists, and final video processing is requested. After 24 hours cleanup proceeds
            // anyway.
            if (!ameFinished && !forceDeleteAME && !item.framesWereCopiedOut)
                if (MinutesSinceFinished < totalAutoWaitingTime)
                    if (aelogFolderExists && item.bossInfoLocal.finalVideoProcessing > 0)
                    {
                        log("Skipping cleanup of '" + item.getName() + "' because it looks like AME was not launched.");
                        return false;
                    }

            // Runs for every policy except NeverDelete, before any files are moved or deleted.
            if (!(optionSelected == CLEANUP_NeverDelete))
            {
                item.checkAllFrames(true, true, false, true, false, -1, -1, null, true);
            }

            // Archive moves the files itself, and deleteFiles is already false for it.
            // KeepOnErrors keeps only status "Error", so "Stopped" jobs are still deleted.
            if (optionSelected == CLEANUP_ArchiveProjects) Archive(item);
            else if (optionSelected == CLEANUP_TempImagesOnly) deleteFiles = false;
            else if (optionSelected == CLEANUP_KeepOnErrors) deleteFiles = item.currentStatus.status != "Error";
            else if (optionSelected == CLEANUP_NeverDelete) deleteFiles = false;

            if (deleteFiles)
            {
                // Null entries are skipped in the delete loop.
                List<FileInfo> filesToDelete = new List<FileInfo> { item.file, item.statusFile, item.statusFileAllMachines };

                bool DeleteAE = true;
                // Split jobs share one project file, so it is deleted only when at most one split
                // job remains, or when the split lookup returns null.
                if (item.bossInfoOriginal.rqisAreSplitIntoDifferentJobs)
                {
                    RenderJob[] jobs = boss.renderJobQueue.getAllJobsFromSplit(item, false);
                    if (jobs != null) DeleteAE = jobs.Length <= 1;
                }
                if (DeleteAE) filesToDelete.Add(new QuaviBex.LongFileInfo(item.bossInfoLocal.aepFilepath).info);

                FileInfo logFile = new QuaviBex.LongFileInfo(item.filepath).info;
                DirectoryInfo folder = logFile.Directory;
                if (folder.Exists)
                {
                    // E.g. "Job.jboss" yields the patterns "Job*.machinestatus", "Job*.status",
                    // "Job.rbneg" and "Job*.outputResults". Files already listed above may appear
                    // twice, and deleting a file that is already gone does not throw.
                    filesToDelete.AddRange(folder.GetFiles(logFile.Name.Replace(".jboss", "*.machinestatus"), SearchOption.TopDirectoryOnly)); //Note that multi-machine means there could be multiple machine status files
                    filesToDelete.AddRange(folder.GetFiles(logFile.Name.Replace(".jboss", "*.status"), SearchOption.TopDirectoryOnly));
                    filesToDelete.AddRange(folder.GetFiles(logFile.Name.Replace(".jboss", ".rbneg"), SearchOption.TopDirectoryOnly));
                    filesToDelete.AddRange(folder.GetFiles(logFile.Name.Replace(".jboss", "*.outputResults"), SearchOption.TopDirectoryOnly));
                }
                log("Cleaning up render files (" + item.filepath + " and " + item.bossInfoLocal.aepFilepath + ")");

                foreach (FileInfo file in filesToDelete)
                {
                    if (file == null) continue;
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception)
                    {
                        if (!undeletableFiles.Contains(file)) undeletableFiles.Add(file);
                    }
                }

                foreach (DirectoryInfo file in undeletableDirs)
                {
                    try
                    {
                        // Recursive delete; a failure is queued for retry only if the project file
                        // still exists.
                        file.Delete(true);
                    }
                    catch (Exception)
                    {
                        if (item.aepFileExists)
                        {
                            this.undeletableDirs.Add(file);
                        }
                    }
                }


                // -1 applies the configured re-add delay and drops the job from the queue.
                RemoveRender(item, -1);

                // Counts the whole shared undeletableFiles list, including entries left by earlier
                // jobs.
                if (undeletableFiles.Count == 1) log(String.Format("    Couldn't delete file {0}", undeletableFiles[0]));
                else if (undeletableFiles.Count > 1) log(String.Format("    Couldn't delete {0} files", undeletableFiles.Count));

            }
            else
            {
                // When files are kept, the project file and its log folders are unhidden instead.
                // Failures are only logged while the project file exists.
                if (File.Exists(item.bossInfoLocal.aepFilepath))
                {
                    try
                    {
                        QuaviBex.IO.UnhideFile(item.bossInfoLocal.aepFilepath);
                    }
                    catch (IOException iox)
                    {
                        if (item.aepFileExists) log("Couldn't unhide " + item.bossInfoLocal.aepFilepath + "  " + iox.Message);
                    }
                }

                foreach (DirectoryInfo file in undeletableDirs) if (file.Exists)
                    {
                        try
                        {
                            QuaviBex.IO.SetDirHideState(file, false, false);
                        }
                        catch (IOException iox)
                        {
                            if (item.aepFileExists) log("Couldn't unhide dir " + file + "  " + iox.Message);
                        }
                    }
            }

            // Reached on every handled path, including archive and keep.
            item.cleanupPending = false;
            return true;
        }

        /// <summary>
        /// Moves the boss file, project file and logs folder into "Finished Boss Files" and
        /// "Finished After Effects Files" under the work folder. Each step has its own try, so one
        /// failure does not stop the rest.
        /// </summary>
        private void Archive(RenderJob renderToArchive)
        {
            DirectoryInfo aeLogsFolder = new DirectoryInfo(AdobeTools.GetLogsFolderPath(renderToArchive));

            // File names are appended directly to these folder strings below.
            string bossArchiveFolder = QuaviBex.IO.NormalizeDir(QuaviBex.IO.NormalizeDir(boss.settings.workfolder, '|') + "Finished Boss Files", '|');
            string aeArchiveFolder = QuaviBex.IO.NormalizeDir(QuaviBex.IO.NormalizeDir(boss.settings.workfolder, '|') + "Finished After Effects Files", '|');

            Directory.CreateDirectory(bossArchiveFolder);
            Directory.CreateDirectory(aeArchiveFolder);

            string bossLogArchived = bossArchiveFolder + renderToArchive.getFilename(true, true);
            // The archived project is named after the job file, with ".jboss" swapped for ".aep".
            string aeLogArchived = aeArchiveFolder + renderToArchive.getFilename(true, true).Replace(".jboss", ".aep");

            // Derived from the archived project path, so the logs folder ends up beside the
            // archived project.
            string aelogsFolderArchived = AdobeTools.GetLogsFolderPath(aeLogArchived);

            try
            {
                // Removes any earlier archived copy first, because File.Move fails when the
                // destination already exists.
                File.Delete(bossLogArchived);
            }
            catch (Exception exc)
            {
                log(exc, "Deleting " + bossLogArchived);
            }
            try
            {
                File.Delete(aeLogArchived);
            }
            catch (Exception exc)
            {
                log(exc, "Deleting " + aeLogArchived);
            }

            try
            {
                File.Move(renderToArchive.filepath, bossLogArchived);
            }
            catch (Exception exc)
            {
                log(exc, "Trying to move " + renderToArchive.filepath + " -> " + bossLogArchived);
            }

            try
            {
                File.Move(renderToArchive.bossInfoLocal.aepFilepath, aeLogArchived);
            }
            catch (Exception exc)
            {
                log(exc, "Trying to move " + renderToArchive.bossInfoLocal.aepFilepath + " -> " + aeLogArchived);
            }

            try
            {
                aeLogsFolder.MoveTo(aelogsFolderArchived);
            }
            catch (Exception exc)
            {
                log(exc, "Trying to move dir " + aeLogsFolder + " -> " + aelogsFolderArchived);
                try
                {
                    // If the folder cannot be moved it is deleted. If it still exists after that,
                    // it is at least unhidden.
                    aeLogsFolder.Delete(true);
                }
                catch (Exception ex)
                {
                    log(ex, "Couldn't delete either ");
                }

                if (aeLogsFolder.Exists)
                {
                    try
                    {
                        QuaviBex.IO.SetDirHideState(aeLogsFolder, false, true);
                    }
                    catch (Exception exc2)
                    {
                        log(exc2, "Couldn't unhide either");
                    }
                }
            }
        }
    }
}
