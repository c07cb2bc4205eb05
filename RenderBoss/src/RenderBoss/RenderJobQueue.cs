/*
 * Keeps the in-memory list of render jobs built from *.jboss files in the boss's render-jobs
 * folder and mirrors it into a seven-column UI table. updateStatusFromFiles scans the folder,
 * creates RenderJob objects for new files, indexes them by path and by lowercased name, decides
 * which jobs go into the boss's JobCleaner, drops vanished Pending or Skipped jobs, and re-sorts
 * the list by file date. getNextRender walks that date order to pick the next Pending job, pacing
 * file-sync checks with per-job beat counters. Table writes toggle a busy flag, and a single
 * deferred callback registered through runWhenTableIsAvailable runs when that flag clears.
 */
using QuaviBex;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace RenderBoss
{
    #region RenderJobQueue

    class RenderJobQueue : SelfLogging
    {
        private RenderBoss boss { get; }

        /// <summary>
        /// Cache for getAllJobsFromSplit: every job in a group maps to the same array of jobs that
        /// share its original project path, so a lookup from any member returns the whole group.
        /// </summary>
        private Dictionary<RenderJob, RenderJob[]> splitJobsDictionary = new Dictionary<RenderJob, RenderJob[]>();

        /// <summary>
        /// Master list in render order; sortRenderOrder rearranges it in place and whole-table
        /// refreshes build their rows from it.
        /// </summary>
        internal readonly List<RenderJob> renderJobs = new List<RenderJob>();
        /// <summary>
        /// Filled in updateStatusFromFiles with the file's FullName as key; Remove deletes by the
        /// same FullName.
        /// </summary>
        internal Dictionary<string, RenderJob> renderJobsByFilepath { get; set; } = new Dictionary<string, RenderJob>();
        /// <summary>
        /// Keys are lowercased job names; jobs whose name is blank are not indexed here.
        /// </summary>
        internal Dictionary<string, RenderJob> renderJobsByName { get; set; } = new Dictionary<string, RenderJob>();

        internal Tables.TableForUI table;

        /// <summary>
        /// Starts true, so a callback passed to runWhenTableIsAvailable before the first
        /// setTableBusy(false) waits until the first row fill or folder scan finishes.
        /// </summary>
        private bool tableIsBusy = true;
        /// <summary>
        /// Holds one pending callback only; a second registration while busy replaces the first.
        /// </summary>
        private Func<string> onTableEndsBeingBusy = null;

        private bool updatingFromFiles = false;
        private bool updatingJobInTable = false;
        /// <summary>
        /// Last folder checksum seen by updateStatusFromFiles; cleared to empty after a failed scan
        /// attempt in tryUpdateStatusFromFiles.
        /// </summary>
        private string BossFilesChecksum = "";
        /// <summary>
        /// Stays false until the first scan completes; until then each scan ends with a whole-table
        /// rebuild.
        /// </summary>
        internal bool allJobsWereInitialized = false;
        /// <summary>
        /// With 3, a pending job in a synced work folder has its files checked on beats 1, 3, 6, 9
        /// and so on.
        /// </summary>
        private const int BEATS_BETWEEN_SYNC_CHECKS = 3;

        public RenderJobQueue(string wf, RenderBoss dad)
        {
            boss = dad;

            // The table starts empty but already has the column layout, so rows can be added
            // before the first refresh.
            table = premadeTable();
        }

        internal void refreshAllFileLocations(bool includeAll = true)
        {
            // Runs the refresh on a new thread, so the method returns before any job is touched
            // and callers get no completion signal.
            new Thread(new ThreadStart(() =>
            {
                Stopwatch sw = Stopwatch.StartNew();
                foreach (RenderJob job in renderJobs)
                {
                    job.refreshAllFileLocations();
                }
                Log($"Refreshed {renderJobs.Count} job file locations in {sw.ElapsedMilliseconds} millis");
            })).Start();
        }

        /// <summary>
        /// Bubble sort by fileDateTime, oldest first, done in place with n passes over adjacent
        /// pairs. A comparison that throws leaves that pair as it is and the pass continues.
        /// </summary>
        public void sortRenderOrder()
        {
            for (int i = 0; i < renderJobs.Count; i++)
            {
                int j = 0;
                while (j < renderJobs.Count - 1)
                {
                    try
                    {
                        if (renderJobs[j].fileDateTime > renderJobs[j + 1].fileDateTime)
                        {
                            RenderJob swap = renderJobs[j + 1];
                            renderJobs[j + 1] = renderJobs[j];
                            renderJobs[j] = swap;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    j++;
                }
            }
        }

        /// <summary>
        /// Returns a new list and leaves originalList's order as it is. valueToSortFor picks the
        /// key: 1 status text, 2 source machine, 3 added, 4 started, 5 finished time, anything else
        /// the job name; keys are compared through dynamic CompareTo.
        /// </summary>
        internal List<RenderJob> getSortedJobs(List<RenderJob> originalList, int valueToSortFor, bool descending)
        {
            List<RenderJob> sortedList = new List<RenderJob>();
            sortedList.AddRange(originalList);

            for (int i = 0; i < sortedList.Count; i++)
            {
                for (int j = 0; j < sortedList.Count - 1; j++)
                {
                    RenderJob A = sortedList[j];
                    RenderJob B = sortedList[j + 1];
                    // For ascending, A is the later element and B the earlier one, so the single
                    // test below (A less than B) serves both directions.
                    if (!descending)
                    {
                        A = sortedList[j + 1];
                        B = sortedList[j];
                    }
                    var sw = Stopwatch.StartNew();
                    dynamic subA = null, subB = null;
                    switch (valueToSortFor)
                    {
                        case 1:
                            subA = A.getStatusForUI();
                            subB = B.getStatusForUI();
                            break;
                        case 2:
                            subA = A.bossInfoLocal.sourceMachine;
                            subB = B.bossInfoLocal.sourceMachine;
                            break;
                        case 3:
                            subA = A.getTimeAdded();
                            subB = B.getTimeAdded();
                            break;
                        case 4:
                            subA = A.getTimeStarted();
                            subB = B.getTimeStarted();
                            break;
                        case 5:
                            subA = A.getTimeFinished();
                            subB = B.getTimeFinished();
                            break;
                        default:
                            subA = A.getName();
                            subB = B.getName();
                            break;
                    }
                    // Descending: if list[j] is smaller than list[j+1], B (the later one) moves to
                    // index j, putting larger values first. Ascending: if list[j+1] is smaller
                    // than list[j], A moves to j. Example ascending names [c, a]: A=a, B=c, a<c,
                    // so a moves to 0 giving [a, c].
                    if (subA.CompareTo(subB) == -1)
                    {
                        RenderJob swap = B;
                        if (!descending) swap = A;
                        sortedList.Remove(swap);
                        sortedList.Insert(j, swap);
                    }
                }
            }

            return sortedList;
        }

        internal void saveAll()
        {
            // Writes every job in the queue back through its own write method, in list order.
            foreach (RenderJob job in renderJobs) job.write();
        }

        internal Tables.TableForUI getSortedTable(int columnToSort, bool ascendent)
        {
            // Sorts whatever table the table field holds at the moment, which
            // refreshWholeTableForUI replaces and updateJobInTable edits.
            return table.getSortedByColumn(columnToSort, ascendent , true);
        }

        /// <summary>
        /// Runs toRun at once when the table is free; otherwise stores it to be run from
        /// setTableBusy(false).
        /// </summary>
        internal void runWhenTableIsAvailable(Func<string> toRun)
        {
            if (tableIsBusy) onTableEndsBeingBusy = toRun;
            else
            {
                if (toRun != null) toRun?.Invoke();
            }
        }
        private void setTableBusy(bool isBusy = true)
        {
            tableIsBusy = isBusy;
            // The stored callback is cleared before it is invoked, so a callback that marks the
            // table busy and free again does not run itself a second time.
            if (!isBusy && onTableEndsBeingBusy != null) { Func<string> toRun = onTableEndsBeingBusy; onTableEndsBeingBusy = null; toRun.Invoke(); }
        }

        /// <summary>
        /// Fills one row from a job while marking the table busy. Because it ends with
        /// setTableBusy(false), a stored callback can fire after any row, including rows written
        /// during refreshWholeTableForUI.
        /// </summary>
        internal void updateTableRowForJob(Tables.TableForUI workTable, Tables.Row row, RenderJob job, bool updateFromAllMachines)
        {
            setTableBusy(true);

            Stopwatch sw = Stopwatch.StartNew();
            //use this machine info to update the status
            if (updateFromAllMachines)
            {
                job.updateStatusFromAllMachines(false, "for job " + job.getPrettyName());
                LogDebug($"Updated status from all machines in {sw.ElapsedMilliseconds} millis");
                sw.Restart();
            }

            // These two loops bring the cell count to the column count before cells 0 to 6 are
            // indexed; each loop logs and stops at its first error.
            while (row.cells.Count > workTable.columns.Count)
            {
                try
                {
                    row.cells.RemoveAt(workTable.columns.Count - 1);
                }
                catch (Exception ex)
                {
                    LogError(ex, "Removing extra cells from Job Queue row");
                    break;
                }
            }
            while (row.cells.Count < workTable.columns.Count)
            {
                try
                {
                    row.Add("");
                }
                catch (Exception ex)
                {
                    LogError(ex, "Adding empty cell to Job Queue row");
                    break;
                }
            }

            try
            {
                row.cells[0].Text = job.getPrettyName();
                row.cells[1].Text = job.getStatusForUI();
                row.cells[2].Text = job.bossInfoLocal?.sourceMachine;
                row.cells[3].Text = job.getTimeAdded().ToShortDateString() + " " + job.getTimeAdded().ToShortTimeString();

                // Started is shown only when it is later than Added, so a job whose start time is
                // not after its added time gets a blank cell.
                if (job.getTimeStarted().CompareTo(job.getTimeAdded()) == 1)
                    row.cells[4].Text = job.getTimeStarted().ToShortDateString() + " " + job.getTimeStarted().ToShortTimeString();
                else row.cells[4].Text = string.Empty;

                string duration = "";
                // Finished and Duration are filled only when the finish time is after the start
                // time. Example: started 10:00:00 and finished 10:05:30 passes 330 seconds to
                // SecondsToHumanReadable.
                if (job.getTimeFinished().CompareTo(job.getTimeStarted()) == 1)
                {
                    row.cells[5].Text = job.getTimeFinished().ToShortDateString() + " " + job.getTimeFinished().ToShortTimeString();
                    duration = DateTimeTools.SecondsToHumanReadable((long)(job.getTimeFinished() - job.getTimeStarted()).TotalSeconds);
                }
                else
                {
                    row.cells[5].Text = string.Empty;
                }
                try
                {
                    if (job.getTimeFinished().CompareTo(job.getTimeStarted()) == 1) row.cells[6].Text = duration;
                    else row.cells[6].Text = string.Empty;
                }
                catch (Exception)
                {
                }
                // Status strings are matched exactly and case-sensitively; any other status gives
                // a transparent background.
                row.ForeColor = Color.White;
                if (job.currentStatus.status == "Error") row.BackColor = RenderJob.COLOR_Error;
                else if (job.currentStatus.status == "Stopped") row.BackColor = RenderJob.COLOR_Stopped;
                else if (job.currentStatus.status == "Warning") row.BackColor = RenderJob.COLOR_Warning;
                else if (job.currentStatus.status == "Skipped") row.BackColor = RenderJob.COLOR_Skipped;
                else if (job.currentStatus.status == "Pending") row.BackColor = RenderJob.COLOR_Pending;
                else if (job.currentStatus.status == "Success") row.BackColor = RenderJob.COLOR_Success;
                else if (job.currentStatus.status == "Rendering") row.BackColor = RenderJob.COLOR_Rendering;
                else row.BackColor = Color.Transparent;
            }
            catch (Exception e)
            {
                Logger.Add(e, "Adding info to TableForUI row (Render Jobs)", true, false);
            }
            LogDebug($"Filled row for job '{job.getPrettyName()}' in {sw.ElapsedMilliseconds} millis");

            setTableBusy(false);
        }

        /// <summary>
        /// The order of these columns fixes the cell indexes 0 to 6 used in updateTableRowForJob;
        /// the number passed with each header is its width.
        /// </summary>
        private Tables.TableForUI premadeTable()
        {
            Tables.Column[] columnDatas =
            {
                new Tables.Column("Job",30),
                new Tables.Column("Status",30),
                new Tables.Column("Source",15),
                new Tables.Column("Added",15),
                new Tables.Column("Started",15),
                new Tables.Column("Finished",15),
                new Tables.Column("Duration",10)
            };
            Tables.TableForUI toReturn = new Tables.TableForUI(columnDatas);
            return toReturn;
        }

        /// <summary>
        /// Builds a fresh table from renderJobs and assigns it to the table field only at the end,
        /// so readers of table keep the old one during the rebuild.
        /// </summary>
        internal Tables.TableForUI refreshWholeTableForUI(bool updateFromAllMachines = true)

        {
            setTableBusy(true);

            Tables.TableForUI newTable = premadeTable();
            //add the render job info
            for (int i = 0; i < renderJobs.Count; i++)
            {
                Tables.Row row = new Tables.Row();
                bool newRow = i >= newTable.RowCount;
                if (i < newTable.RowCount) row = newTable.getRow(i);
                else newTable.addRow(row);

                updateTableRowForJob(newTable, row, renderJobs[i], updateFromAllMachines);
                if (newRow) newTable.addRowToIndex(0, row);
            }

            setTableBusy(false);
            table = newTable;

            return newTable;
        }

        /// <summary>
        /// Applies one status to each selected job; removeTargetMachine blanks the target, which
        /// the cleaner logic in updateStatusFromFiles treats as any machine.
        /// </summary>
        internal void setRenderStatus(RenderJob[] selectedRenders, string status, bool affectAllMachines, bool removeTargetMachine, bool deleteTempFramesOnRestart)
        {
            foreach (RenderJob job in selectedRenders)
            {
                if (removeTargetMachine) job.bossInfoLocal.targetMachine = "";
                //We must make sure the cacheOnLoad is set to false, so the status doesnt get overwritten
                job.setStatus(status, null, false, affectAllMachines);
                job.currentStatus.deleteTempFramesOnRestart = deleteTempFramesOnRestart;
                job.timeLastStatusChanged = DateTime.Now.AddMilliseconds(10d);
            }
        }

        /// <summary>
        /// Names with no job are dropped, so the result can be shorter than names and keeps their
        /// order.
        /// </summary>
        public RenderJob[] searchJobsByName(string[] names)
        {
            List<RenderJob> toReturn = new List<RenderJob>();
            foreach (string name in names)
            {
                RenderJob job = searchJobByName(name);
                if (job != null) toReturn.Add(job);
            }
            return toReturn.ToArray();
        }

        /// <summary>
        /// Tries the lowercased-name index, then the name with the _BossTMP_ suffix as given, then
        /// a case-insensitive scan over every job's getName(); returns null for a null name or no
        /// match.
        /// </summary>
        public RenderJob searchJobByName(string name)
        {
            if (name == null) return null;
            try
            {
                // A missing key throws KeyNotFoundException, which leads to the suffix lookup;
                // other errors are logged and fall through to the scan.
                RenderJob job = renderJobsByName[name.ToLower()];
                if (job != null) return job;
            }
            catch (KeyNotFoundException)
            {
                try
                {
                    string tempName = name + "_BossTMP_";
                    RenderJob tempJob = renderJobsByName[tempName];
                    if (tempJob != null) return tempJob;
                }
                catch (KeyNotFoundException)
                {
                }
            }
            catch (Exception e)
            {
                Logger.Add(e, "Searching by name '" + name + "'", true, true);
            }
            foreach (RenderJob job in renderJobs)
                if (name.Equals(job.getName(), StringComparison.OrdinalIgnoreCase)) return job;
            return null;
        }

        /// <summary>
        /// Looks up the index with the lowercased path; on a miss, a linear scan compares the
        /// trimmed path case-insensitively with each job's filepath, so case or whitespace
        /// differences still match.
        /// </summary>
        public RenderJob searchJobByFilepath(string filepath)
        {
            try
            {
                RenderJob job = renderJobsByFilepath[filepath.ToLower()];
                if (job != null) return job;
            }
            catch (KeyNotFoundException)
            {
                //Do nothing, its fine
            }
            catch (Exception e)
            {
                Logger.Add(e, "Searching by filepath " + filepath, true, true);
            }
            foreach (RenderJob job in renderJobs)
                if (filepath.Trim().Equals(job.filepath, StringComparison.OrdinalIgnoreCase)) return job;
            return null;
        }
        /// <summary>
        /// Paths with no job are dropped from the result.
        /// </summary>
        public RenderJob[] searchJobByFilepath(string[] filepath)
        {
            List<RenderJob> toReturn = new List<RenderJob>();
            foreach (string path in filepath)
            {
                RenderJob job = searchJobByFilepath(path);
                if (job != null) toReturn.Add(job);
            }
            return toReturn.ToArray();
        }

        /// <summary>
        /// Returns the group of jobs sharing item's original project path, from the cache unless
        /// forceUpdate is set; on a miss it rebuilds the group and caches it under item and under
        /// each member. Returns null if item is null or the rebuild throws.
        /// </summary>
        internal RenderJob[] getAllJobsFromSplit(RenderJob item, bool forceUpdate = false)
        {
            RenderJob[] jobs = null;
            if (!forceUpdate)
            {
                try
                {
                    jobs = splitJobsDictionary[item];
                }
                catch (Exception)
                {
                    //do nothing, its fine
                }
            }
            if (jobs == null)
            {
                try
                {
                    jobs = getAllJobsFromSplit_BruteForce(item);
                    try
                    {
                        // Add throws on an existing key, so the catch overwrites the entry through
                        // the indexer.
                        splitJobsDictionary.Add(item, jobs);
                    }
                    catch (Exception)
                    {
                        try { splitJobsDictionary[item] = jobs; } catch (Exception) { }
                    }
                    foreach (RenderJob job in jobs)
                    {
                        try
                        {
                            splitJobsDictionary.Add(job, jobs);
                        }
                        catch (Exception)
                        {
                            try { splitJobsDictionary[job] = jobs; } catch (Exception) { }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogError(e, "Getting all matching split-jobs");
                }
            }
            return jobs;
        }

        /// <summary>
        /// Linear scan matching bossInfoOriginal.aepFilepath case-insensitively; the result
        /// includes item itself when it is in renderJobs.
        /// </summary>
        internal RenderJob[] getAllJobsFromSplit_BruteForce(RenderJob item)
        {
            if (item == null) return null;
            List<RenderJob> jobsFound = new List<RenderJob>();
            foreach (RenderJob job in renderJobs)
            {
                if (job.bossInfoOriginal.aepFilepath.Equals(item.bossInfoOriginal.aepFilepath, StringComparison.OrdinalIgnoreCase))
                    jobsFound.Add(job);
            }
            return jobsFound.ToArray();
        }

        /// <summary>
        /// Sorts first, so pending jobs come back with the oldest file date first; any status
        /// starting with Pending counts, case ignored.
        /// </summary>
        public RenderJob[] getPendingRenders()
        {
            sortRenderOrder();
            List<RenderJob> jobs = new List<RenderJob>();
            foreach (RenderJob job in renderJobs)
                if (job.currentStatus.status.StartsWith("Pending", StringComparison.OrdinalIgnoreCase)) jobs.Add(job);
            return jobs.ToArray();
        }
        /// <summary>
        /// Returns the first job in file-date order that is Pending and ready, or null. Each pass
        /// over a pending job bumps its syncBeats, so readiness depends on how often this method
        /// has been called.
        /// </summary>
        public RenderJob getNextRender()
        {
            sortRenderOrder();

            foreach (RenderJob job in renderJobs)
            {
                job.loadIfNeeded();
                if (job.currentStatus.status.StartsWith("Pending", StringComparison.OrdinalIgnoreCase))
                {
                    job.syncBeats++;
                    if (boss.settings.workFolderIsSyncedFolder)
                    {
                        try //handle missing aep situation
                        {
                            // Between checks the job is skipped outright. Example: beats 2, 4 and
                            // 5 continue here; beats 1, 3 and 6 check the files.
                            if (job.syncBeats > 1 && job.syncBeats % BEATS_BETWEEN_SYNC_CHECKS != 0)
                            {
                                continue;
                            }
                            // Attempt number shown in the logs: beat 1 gives 0, beat 3 gives 1,
                            // beat 6 gives 2.
                            int attempts = job.syncBeats / 3;

                            boss.log.add($"Checking if sync is complete... ({attempts})", "Finding AE Project");
                            // The project counts as present if the precheck passes or the local
                            // path exists; media counts as ready only when no item is offline.
                            bool aep = job.precheck_projectFiles() || File.Exists(job.bossInfoLocal.aepFilepath);
                            bool media = true;

                            media = job.processAllMediaNeeded().mediaOffline.Count == 0;

                            // When both are present the job is returned at once, skipping the
                            // loaded and nextCheck tests below.
                            if (aep && media)
                            {
                                Log("AE Project File found!", "Finding AE Project");
                                return job;
                            }
                            else
                            {
                                // A missing project is reported before missing media; either case
                                // sets a Pending message and moves on to the next job.
                                if (!aep)
                                {
                                    job.setStatus("Pending", "Awaiting AE File to sync - If file already synced, specify its location via right-click -> Change AE Project Location");
                                    Log($"AE Project not found. Waiting for files to sync. Attempts: {attempts}", "Finding AE Project");
                                    continue;
                                }
                                if (!media)
                                {
                                    job.setStatus("Pending", "Waiting for Media to sync");
                                    Log($"Media offline. Waiting for files to sync. Attempts: {attempts}");
                                    continue;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Errors are logged and the job falls through to the general readiness
                            // test below.
                            LogError(e, "Checking files for remote render " + job?.getName(), true);
                        }
                    }
                    // Non-remote jobs, or remote ones whose project exists, are returned once
                    // loaded with nextCheck in the past, or after more than two beats regardless.
                    if (!job.isRemoteRender || job.aepFileExists)
                        if ((job.loaded && job.nextCheck.CompareTo(DateTime.Now) == -1) || job.syncBeats > 2)
                            return job;
                }
            }
            return null;
        }
        /// <summary>
        /// Removes Pending jobs whose file is gone; i-- keeps the index on the element that moved
        /// into the removed slot.
        /// </summary>
        public void cleanupRemovedPending()
        {
            for (int i = 0; i < renderJobs.Count; i++)
                if (renderJobs[i].currentStatus?.status == "Pending")
                    if (!File.Exists(renderJobs[i].filepath))
                    {
                        renderJobs.Remove(renderJobs[i]);
                        i--;
                    }
        }

        /// <summary>
        /// Replaces in place so the replacement keeps the original's position; does nothing if
        /// original is not in the list.
        /// </summary>
        public void replaceRender(RenderJob original, RenderJob replacement)
        {
            int index = renderJobs.IndexOf(original);
            if (index == -1) return;
            renderJobs[index] = replacement;
        }

        /// <summary>
        /// Empties only the list; the name and path indexes, the split cache and the table are not
        /// touched here.
        /// </summary>
        internal void clear()
        {
            renderJobs.Clear();
        }

        /// <summary>
        /// Null entries are skipped.
        /// </summary>
        internal void Remove(RenderJob[] jobsToRemove)
        {
            foreach (RenderJob job in jobsToRemove)
            {
                if (job == null)
                {
                    continue;
                }

                Remove(job);
            }
        }

        /// <summary>
        /// Takes the split group before removal so the remaining siblings can be recached
        /// afterwards, then drops the job from the list, both indexes and its table row.
        /// </summary>
        internal void Remove(RenderJob rf)
        {
            if (rf == null) return;
            RenderJob[] splitsRenders = getAllJobsFromSplit(rf);

            renderJobs.Remove(rf);
            renderJobsByName.Remove(rf.getName().ToLower()); renderJobsByFilepath.Remove(rf.file.FullName);
            bool forceUpdate;
            var rowToFind = table.findRowFor(0, rf.getPrettyName());
            table.removeRow(rowToFind);
            if (splitsRenders == null) return;
            // The first sibling forces a rebuild, which recaches every remaining member; once a
            // sibling still in the queue is seen, later calls read that fresh cache. Example:
            // group [rf, b, c] rebuilds for rf and again for b, then c uses the cache.
            forceUpdate = true;
            foreach (RenderJob j in splitsRenders)
            {
                getAllJobsFromSplit(j, forceUpdate);
                if (renderJobs.Contains(j))
                {
                    forceUpdate = false;
                }
            }
        }

        /// <summary>
        /// Returns at once if a run is in progress; otherwise tries updateStatusFromFiles up to
        /// five times, 400 ms apart. Failures are logged only from the fourth attempt on, and each
        /// one clears the stored checksum.
        /// </summary>
        public void tryUpdateStatusFromFiles(bool updateCleaningStatus = false)
        {
            if (updatingFromFiles) return;
            updatingFromFiles = true;

            for (int repeat = 0; repeat < 5; repeat++)
                try
                {
                    updateStatusFromFiles(updateCleaningStatus);
                    updatingFromFiles = false;
                    return;
                }
                catch (Exception e)
                {
                    BossFilesChecksum = "";
                    if (repeat > 2) boss.log.add(e, "RenderFileQueue.refresh()", true);
                    Thread.Sleep(400);
                }
            updatingFromFiles = false;
        }

        /// <summary>
        /// Exact, case-sensitive match of each job's currentStatus.status against the given
        /// strings.
        /// </summary>
        public List<RenderJob> getAllRendersByStatus(string[] statuses)
        {
            List<RenderJob> jobs = new List<RenderJob>();
            foreach (RenderJob j in renderJobs) if (statuses.Contains(j.currentStatus.status)) jobs.Add(j);
            return jobs;
        }

        /// <summary>
        /// Removes the jobs from the queue before handing them to JobCleaner with always-delete
        /// cleanup; onEnd is passed through to the cleaner.
        /// </summary>
        public void clearRenders(RenderJob[] toClear, Func<string> onEnd = null)
        {
            foreach (RenderJob j in toClear) Remove(j);
            boss.JobCleaner.clean(toClear, true, true, JobFileCleaner.CLEANUP_AlwaysDelete, onEnd);
        }

        /// <summary>
        /// A call arriving while another is running returns without doing anything, so updates from
        /// the status callbacks can be dropped rather than queued. Rows are found by pretty name in
        /// column 0; a job with no row gets a new one, which is also placed at index 0 after it is
        /// filled.
        /// </summary>
        public void updateJobInTable(RenderJob jobToUpdate, bool updateFromAllMachines = false)
        {
            if (updatingJobInTable) return;
            updatingJobInTable = true;

            try
            {
                var row = table.findRowFor(0, jobToUpdate.getPrettyName());
                bool newRow = row == null;
                if (row == null)
                {
                    row = new Tables.Row();
                    table.addRow(row);
                }
                updateTableRowForJob(table, row, jobToUpdate, updateFromAllMachines);
                if (newRow) table.addRowToIndex(0, row);
            }
            catch (Exception ex)
            {
                LogError(ex, "Updating Job info in TableForUI");
            }

            updatingJobInTable = false;
        }

        /// <summary>
        /// Syncs renderJobs with the render-jobs folder: checksum test, adding new jobs, cleaner
        /// bookkeeping per file, then pruning of vanished jobs. Returns early if the boss or the
        /// folder is missing.
        /// </summary>
        public void updateStatusFromFiles(bool updateCleaningStatus = true)
        {
            DirectoryInfo dir = boss?.getRenderJobsDir();
            if (dir == null) return;
            if (!dir.Exists) return;
            List<FileInfo> files = dir.GetFiles("*.jboss").ToList();

            //create or get checksum for all relevant files
            DirectoryInfo root = boss.getRenderJobsDir();
            // The checksum covers the job, status and machinestatus files in the top folder, so a
            // status file change alone counts as a change.
            var filesForChecksum = root.GetFiles("*.jboss", SearchOption.TopDirectoryOnly)
                            .Concat(root.GetFiles("*.status", SearchOption.TopDirectoryOnly))
                            .Concat(root.GetFiles("*.machinestatus", SearchOption.TopDirectoryOnly))
                            .ToArray();

            string checkSum = null;
            try
            {
                QuaviBex.IO.GetFilesChecksum(filesForChecksum);
            }
            catch (Exception e)
            {
                LogError(e, "Getting Job Files Checksum");
            }
            // The scan is skipped only when the new checksum is non-null and equal to the stored
            // one.
            if (BossFilesChecksum == checkSum && checkSum != null) return;
            BossFilesChecksum = checkSum;

            // Marks the table busy so runWhenTableIsAvailable callbacks wait until the scan ends.
            setTableBusy(true);

            for (int i = 0; i < files.Count; i++)
            {
                // Dot-prefixed files are ignored.
                if (files[i].Name.StartsWith(".")) continue;
                if (RenderBoss.Exiting) return;
                RenderJob foundJob = searchJobByFilepath(files[i].FullName);
                if (foundJob == null)
                {
                    foundJob = new RenderJob();
                    foundJob.initialize(files[i], boss);

                    // A file that did not yield local boss info is skipped and not added to the
                    // queue.
                    if (foundJob.bossInfoLocal == null) continue;
                    //Let this be temporary, until the next update to check the machine files
                    updateJobInTable(foundJob, true);

                    // Status and progress callbacks refresh the row on a new thread each time, so
                    // the caller of the callback does not wait on the table.
                    Func<RenderJob, string> jobChangeFunction = (jobToUpdate) =>
                    {
                        new Thread(() => updateJobInTable(jobToUpdate, true)).Start();
                        return null;
                    };
                    foundJob.onStatusChange = jobChangeFunction;
                    foundJob.onProgressChange = jobChangeFunction;

                    FileInfo file = files[i];
                    try
                    {
                        string cacheName = foundJob.getName();
                        // The job is added to renderJobs before the indexes, so if an index Add
                        // throws on a duplicate key the job stays listed and the error is logged.
                        renderJobs.Add(foundJob);
                        renderJobsByFilepath.Add(file.FullName, foundJob);
                        if (!string.IsNullOrWhiteSpace(cacheName)) renderJobsByName.Add(cacheName.ToLower(), foundJob);
                    }
                    catch (Exception e)
                    {
                        Logger.Add(e, $"Adding {file} to Job Queue", true, false);
                    }
                }
                else
                {
                    string hashBeforeUpdate = foundJob.currentStatus.statusSumForHash;
                    string hashAfterUpdate = foundJob.currentStatus.statusSumForHash;
                    if (hashBeforeUpdate != hashAfterUpdate)
                    {
                        try
                        {
                            RenderJob freshGrabbedJob = new RenderJob(files[i].FullName, boss, foundJob.bossInfoLocal, foundJob.currentStatus);
                            // The rebuilt job replaces the existing one only when neither copy is
                            // rendering, so a running render is not swapped out.
                            if (!foundJob.isRendering() && foundJob.currentStatus.status != "Rendering" && freshGrabbedJob.currentStatus.status != "Rendering")
                            {
                                replaceRender(foundJob, freshGrabbedJob);
                            }
                        }
                        catch (Exception e)
                        {
                            boss.log.add(e, "Re-adding file to queue because it changed - " + files[i]);
                        }
                    }
                }

                // With updateCleaningStatus set, a job already in the cleaner list enters this
                // block even while this machine renders or the job is Pending.
                var cleanupWasForced = boss.JobCleaner.Contains(foundJob);
                if ((updateCleaningStatus && (!boss.thisMachineIsRendering()) | cleanupWasForced))
                    if (foundJob?.currentStatus != null)
                        if (foundJob.currentStatus.status != "Pending" | cleanupWasForced)
                        {
                            string action = "";
                            boss.isRendering(out bool isRendering, out bool isFinishing, new[] { foundJob });
                            var status = foundJob.currentStatus.status;
                            var deleteableStatus = false;
                            var targetIsAnyMachine = true;
                            var targetIsThisMachine = true;
                            string debug2 = string.Empty;
                            // If reading the target throws, both target flags keep their default
                            // of true, which leads to the Added branch unless the job is
                            // rendering.
                            try
                            {
                                deleteableStatus = status == "Skipped";
                                debug2 += "Deleteable status done\n";
                                targetIsAnyMachine = string.IsNullOrWhiteSpace(foundJob?.bossInfoLocal.targetMachine);
                                debug2 += "targetIsAnyMachine done\n";
                                targetIsThisMachine = foundJob.bossInfoLocal.targetMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                            }
                            catch (Exception e)
                            {
                                LogError(e, "Getting flags: " + debug2);
                            }

                            // Rendering or finishing jobs leave the cleaner list; Skipped jobs and
                            // jobs targeted at any machine or this one are added; others aimed at
                            // another machine are left out.
                            if (isRendering | isFinishing)
                            {
                                action = "Removed (rendering)";
                                boss.JobCleaner.RemoveRender(foundJob);
                            }
                            else if (!deleteableStatus && !targetIsAnyMachine && !targetIsThisMachine)
                            {
                                action = "Not Added";
                            }
                            else
                            {
                                action = "Added";
                                boss.JobCleaner.Add(foundJob);
                            }

                            // Logs only when cleaner membership changed during this pass.
                            if (cleanupWasForced != boss.JobCleaner.Contains(foundJob))
                                Log($"Render Cleanup List Change: {action}. {foundJob.getName()} Status:{foundJob.currentStatus.status} Target:{foundJob.bossInfoLocal.targetMachine} Time Added:{foundJob.getTimeAdded()} Started:{foundJob.getTimeStarted()} Finished:{foundJob.getTimeFinished()}");
                        }
            }

            //remove nonexistant renders
            List<RenderJob> toRemove = new List<RenderJob>();
            // Vanished jobs are matched by normalized path, case ignored; only Pending or Skipped
            // ones are dropped, so jobs in other states stay listed after their file is gone.
            for (int i = 0; i < renderJobs.Count; i++)
            {
                bool foundFile = false;
                string currentPath = QuaviBex.IO.NormalizeDir(renderJobs[i].filepath);
                foreach (FileInfo file in files)
                    if (QuaviBex.IO.NormalizeDir(file.FullName).Equals(currentPath, StringComparison.OrdinalIgnoreCase))
                    {
                        foundFile = true;
                        break;
                    }
                if (!foundFile)
                    if (renderJobs[i].currentStatus.status.Equals("Pending") || renderJobs[i].currentStatus.status.Equals("Skipped"))
                        toRemove.Add(renderJobs[i]);
            }
            foreach (RenderJob job in toRemove) renderJobs.Remove(job);

            setTableBusy(false);
            // Down here so it updates after old jobs are deleted and after new ones that were deleted are added
            if (!allJobsWereInitialized) refreshWholeTableForUI(true); //Updates first because its maybe pretty slow with remote connections
            allJobsWereInitialized = true;
            // Runs after the table is marked free again; removes Pending jobs whose file no longer
            // exists, then restores file-date order.
            cleanupRemovedPending();
            sortRenderOrder();
        }
    }
    #endregion
}
