/*
 * Polls a directory on a separate thread and reports files that changed, appeared or disappeared
 * between polls through optional callbacks. Each pass lists the files matching the filters and
 * compares them with snapshots from the previous pass: newest write time, lengths and paths. It
 * then sleeps for Interval milliseconds. Start creates the thread and Stop flags it. The stop flag
 * is kept per thread, so a thread still winding down after Stop exits on its own even if Start has
 * already launched a replacement. Callbacks run on the polling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace QuaviBex
{
    public class FileChangeDetector
    {
        public DirectoryInfo dir { get; private set; }
        /// <summary>
        /// Setting true calls Start with the current callback and interval; setting false calls
        /// Stop.
        /// </summary>
        public bool EnableRaisingEvents { get => isRunning; set { if (value) Start(); else Stop(); } }
        internal string name;
        public int Interval { get; set; } = 1000;
        /// <summary>
        /// Reads and writes the flag of the current checker thread only. With no thread, get
        /// returns false and set does nothing.
        /// </summary>
        public bool stopping { get { return isThreadStopping(checkerThread); } set { setThreadStopping(checkerThread,value); } }

        /// <summary>
        /// Stop flags keyed by thread, guarded by locking the dictionary itself.
        /// </summary>
        public Dictionary<Thread, bool> threadIsStopping = new Dictionary<Thread, bool>();

        /// <summary>
        /// A thread with no entry, or a null thread, reads as not stopping because the lookup
        /// exception is caught.
        /// </summary>
        public bool isThreadStopping(Thread th)
        {
            try
            {
                lock (threadIsStopping) return threadIsStopping[th];
            }
            catch (Exception e)
            {
                return false;                
            }
        }

        /// <summary>
        /// Adds the flag. When the thread already has one, the fallback overwrites it instead, and
        /// any failure there is swallowed.
        /// </summary>
        public void setThreadStopping(Thread th, bool value)
        {
            try
            {
                lock (threadIsStopping) threadIsStopping.Add(th, value);
            }
            catch (Exception e)
            {
                try
                {
                    lock (threadIsStopping) threadIsStopping[th] = value;
                }
                catch (Exception e2)
                {

                }
            }
        }

        public bool isRunning
        {
            get
            {
                if (checkerThread != null) if (checkerThread.IsAlive) return true;
                return false;
            }
        }

        public string path { get { if (dir == null) return null; else return dir.FullName; }
        set { dir = new DirectoryInfo(value); } }

        /// <summary>
        /// Path snapshot from the previous pass, used to find created and deleted files.
        /// </summary>
        private Dictionary<string, bool> lastFileDictionary;
        /// <summary>
        /// Lengths from the previous pass, so a rewrite that keeps an older timestamp is still
        /// caught by a size change.
        /// </summary>
        private Dictionary<string, long> lastFileLengthDictionary;
        /// <summary>
        /// Newest write time seen so far. hasChanged and getFilesThatChanged share it, so calling
        /// one moves the baseline of the other.
        /// </summary>
        private DateTime latestChanged = DateTime.MinValue;

        private Thread checkerThread = null;

        public string[] filters = new string[] { "*.*" };
        public bool checkForChangedFiles = true;
        public bool checkForDeletedFiles = true;
        public bool checkForCreatedFiles = true;

        public Func<List<FileInfo>, string> onFileChange = null;
        public Func<List<FileInfo>, string> onFileDeleted = null;
        public Func<List<FileInfo>, string> onFileCreated = null;
        public Func<FilesDeletedOrCreated, string> onFileCreatedOrDeleted = null;
        public Func<bool> exitingCheck = null;
        /// <summary>
        /// Once true, the loop ends and Start returns at once, so the detector cannot be restarted.
        /// </summary>
        public bool exiting = false;

        private bool busyChecking = false;

        public FileChangeDetector(string name, Func<bool> exitingCheckFunction = null)
        {
            this.name = name;
            exitingCheck = exitingCheckFunction;
        }

        /// <summary>
        /// Creates a File Change Detector
        /// </summary>
        /// <param name="path">Path to Directory to check</param>
        public FileChangeDetector(string path, string name, Func<bool> exitingCheckFunction = null)
        {
            this.path = path;
            this.name = name;
            exitingCheck = exitingCheckFunction;
        }

        public FileChangeDetector(DirectoryInfo directory, string name, Func<bool> exitingCheckFunction = null)
        {
            this.dir = directory;
            this.name = name;
            exitingCheck = exitingCheckFunction;
        }

        /// <summary>
        /// Starts checking for file changes. If any files changed, the function is executed.
        /// </summary>
        /// <param name="action"></param>
        public void Start(Func<List<FileInfo>, string> action = null, int intervalMillis = 0)
        {
            if (exiting) return;
            // A thread that is running and not flagged is left alone; a flagged one still winding
            // down is replaced.
            if (isRunning && !stopping) return;

            //Specifying ints above 0 will change it to that number. Else, keep what was previously set.
            if (intervalMillis > 0) Interval = intervalMillis;
            if (action != null) onFileChange = action;
            

            // This is a foreground thread, so it keeps the process alive until stopped. When its
            // loop ends, it clears checkerThread only if the field still points to itself, so a
            // replacement started meanwhile is not forgotten.
            checkerThread = new Thread(
                new ThreadStart(() =>
                {
                    //Create and get the thread that called this function.
                    Thread th = Thread.CurrentThread;

                    //Check if the thread is stopping.
                    while (!isThreadStopping(th) && !stopping && !exiting)
                    {
                        //Skip this iteration if the detector is busy doing some work.
                        if (busyChecking) if (isThreadStopping(th) || stopping || exiting) break; else continue;

                        //Get the list of all files in the current directory.
                        List<FileInfo> files = getFilesInFilter();
                        if (files != null)
                        {
                            //If Check for Changed Files is enabled, and the callback exists, then check any file changes.
                            if (checkForChangedFiles && onFileChange != null)
                            {
                                List<FileInfo> filesChanged = getFilesThatChanged(files);
                                if (filesChanged != null && filesChanged.Count > 0)
                                {
                                    onFileChange?.Invoke(filesChanged);
                                }
                            }

                            if ((checkForDeletedFiles && onFileDeleted != null)
                                || (checkForCreatedFiles && onFileCreated != null)
                                || (onFileCreatedOrDeleted != null && (checkForCreatedFiles || checkForDeletedFiles)))
                            {
                                // On the first pass this only records the snapshot and returns
                                // null lists. onFileCreatedOrDeleted still runs and receives those
                                // nulls, while the null checks below skip the per-kind callbacks.
                                FilesDeletedOrCreated newOldFiles = getFilesThatWereDeletedOrCreated(files, true, true);

                                onFileCreatedOrDeleted?.Invoke(newOldFiles);

                                if (newOldFiles.deleted != null && newOldFiles.deleted.Count > 0) onFileDeleted?.Invoke(newOldFiles.deleted);
                                if (newOldFiles.created != null && newOldFiles.created.Count > 0) onFileCreated?.Invoke(newOldFiles.created);
                            }
                        }

                        // exitingCheck is polled once per pass; once it returns true, exiting
                        // stays true.
                        if (!exiting && exitingCheck != null) exiting = exitingCheck();
                        if (isThreadStopping(th) || stopping || exiting) break;

                        //Allows for more iterations.
                        busyChecking = false;

                        //Give a small rest before continuing to the next iteration.
                        
                        Thread.Sleep(Interval);
                    }

                    //Forget this thread
                    Interlocked.CompareExchange(ref checkerThread, null, th);
                }
                ));

            // Set after the new thread is assigned, so it clears the flag of the new thread and
            // leaves the old thread's flag set.
            stopping = false;
            checkerThread.Start();
        }

        /// <summary>
        /// Only flags the thread. The thread exits at the end of its current pass or after its
        /// sleep, so isRunning can stay true for up to one interval.
        /// </summary>
        public void Stop(bool exiting = false)
        {
            stopping = true;
            if (exiting) this.exiting = true;
        }

        internal void setFilter(string filter)
        {
            filters = new string[] { filter };
        }

        internal void setFilters(string[] filterArray)
        {
            filters = filterArray;
        }

        /// <summary>
        /// Reports whether any matching file has a newer write time than the stored baseline, then
        /// moves the baseline. It does not look at lengths.
        /// </summary>
        public bool hasChanged()
        {
            if (dir == null) return false;
            if (!dir.Exists) return false;

            List<FileInfo> files = new List<FileInfo>();
            foreach (string filter in filters)
                files.AddRange(dir.GetFiles(filter));

            //Get the latest file change.
            DateTime latestChange = DateTime.MinValue;
            foreach (FileInfo file in files)
            {
                if (latestChange < file.LastWriteTime) latestChange = file.LastWriteTime;
            }

            bool result = latestChange > latestChanged;
            latestChanged = latestChange;
            return result;
        }

        /// <summary>
        /// Get a list of all files in the filter directory.
        /// </summary>
        public List<FileInfo> getFilesInFilter()
        {
            // Returns null for a missing directory or when any filter lookup throws. A file
            // matched by several filters appears once per filter.
            if (dir == null) return null;
            if (!dir.Exists) return null;

            List<FileInfo> files = new List<FileInfo>();
            foreach (string filter in filters)
            {
                try
                {
                    files.AddRange(dir.GetFiles(filter));
                }
                catch (Exception e)
                {
                    return null;
                }
            }

            return files;
        }

        /// <summary>
        /// Get a list of all files that changed since last time the function was called.
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        public List<FileInfo> getFilesThatChanged(List<FileInfo> files)
        {
            // The first call stores the current lengths. Because the baseline starts at
            // DateTime.MinValue, every file is reported as changed on that call unless hasChanged
            // ran first.
            if(lastFileLengthDictionary == null)
                lastFileLengthDictionary = makeFileLengthDictionary(files);

            DateTime latestChange = latestChanged;
            List<FileInfo> newFiles = new List<FileInfo>();

            foreach (FileInfo file in files)
            {
                DateTime changeTime = file.LastWriteTime;
                // A file counts as changed when its write time is newer than the previous
                // baseline, or its length differs from the last pass. With a baseline of 10:00, a
                // file written at 09:58 whose length went from 100 to 120 is reported, as is one
                // written at 10:05, and the baseline becomes 10:05.
                bool isNew = changeTime > latestChanged;
                if (!isNew)
                {
                    // Files not present in the last pass have no stored length, so only the time
                    // test applies to them.
                    if(lastFileLengthDictionary.TryGetValue(file.FullName, out long len))
                        isNew = len != file.Length;
                }

                if (isNew) newFiles.Add(file);

                //If the last change in this file is the latest one, mark it down.
                if(changeTime > latestChange) latestChange = changeTime;
            }

            lastFileLengthDictionary = makeFileLengthDictionary(files);

            latestChanged = latestChange;

            return newFiles;
        }

        private Dictionary<string, long> makeFileLengthDictionary(List<FileInfo> files)
        {
            Dictionary<string, long> dictionary = new Dictionary<string, long>();
            foreach (FileInfo file in files) dictionary[file.FullName] = file.Length;

            return dictionary;
        }

        private Dictionary<string, bool> makePathDictionary(List<FileInfo> files)
        {
            Dictionary<string, bool> dictionary = new Dictionary<string, bool>();
            foreach (FileInfo file in files) dictionary[file.FullName] = true;

            return dictionary;
        }

        public FilesDeletedOrCreated getFilesThatWereDeletedOrCreated(List<FileInfo> files, 
            bool fillFilesCreated = true, bool fillFilesDeleted = true)
        {
            FilesDeletedOrCreated filesChanged = new FilesDeletedOrCreated();

            // The first call only records the snapshot; created and deleted stay null.
            if (lastFileDictionary == null)
            {
                lastFileDictionary = makePathDictionary(files);
                return filesChanged;
            }

            filesChanged.created = new List<FileInfo>();
            filesChanged.deleted = new List<FileInfo>();

            // Paths are compared with the dictionary's default case-sensitive comparison.
            Dictionary<string, bool> currentDictionary = makePathDictionary(files);

            if (fillFilesCreated)
            {
                foreach (var current in currentDictionary)
                {
                    bool lastHasKey = false;
                    lastFileDictionary.TryGetValue(current.Key, out lastHasKey);

                    if (!lastHasKey) filesChanged.created.Add(new FileInfo(current.Key));
                }
            }

            // Deleted files are rebuilt as FileInfo objects from their old paths, so they describe
            // files that no longer exist.
            if (fillFilesDeleted)
            {
                foreach (var last in lastFileDictionary)
                {
                    bool hasKey = false;
                    currentDictionary.TryGetValue(last.Key, out hasKey);

                    if (!hasKey) filesChanged.deleted.Add(new FileInfo(last.Key));
                }
            }

            // The snapshot is replaced even when only one kind was filled, so the skipped kind is
            // lost for that pass.
            lastFileDictionary = currentDictionary;

            return filesChanged;
        }
    }
}
