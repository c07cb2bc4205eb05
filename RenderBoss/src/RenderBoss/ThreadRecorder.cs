/*
 * Records the ids and names of the application's processes and of render processes in a list
 * without duplicate ids. It saves that list as JSON to a file in the app folder and can read it
 * back. Processes whose details cannot be read yet are registered through their onStart callback,
 * so they are added once they start. Additions reach the file only when save is called, and load
 * replaces the list with the file's contents.
 */
using QuaviBex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace RenderBoss
{
    /// <summary>
    /// One recorded process; isAE defaults to true, and addSelf sets it to false for the processes
    /// it collects.
    /// </summary>
    public class SavedThread
    {
        public int id;
        public string name;
        public bool isAE = true;
    }

    class ThreadRecorder : SelfLogging
    {
        FileInfo _thSaveFile = null;

        /// <summary>
        /// This class's own channel field; save logs through it under the class name.
        /// </summary>
        string logChannel = typeof(ThreadRecorder).Name;


        List<SavedThread> threads = new List<SavedThread>();

        public ThreadRecorder()
        {

        }

        /// <summary>
        /// Collects the running processes found by a fixed name plus the current process, marks
        /// them all as not isAE, then saves the list.
        /// </summary>
        internal void addSelf()
        {
            List<Process> AERBs = new List<Process>();
            AERBs.AddRange(Process.GetProcessesByName("AE Render Boss"));

            Process CurrentProcess = Process.GetCurrentProcess();

            // Contains compares Process objects by reference, so the current process may be listed
            // twice; add then skips the repeated id.
            if (! AERBs.Contains(CurrentProcess))
                AERBs.Add(CurrentProcess);

            foreach (Process proc in AERBs)
            {
                SavedThread savedTh = new SavedThread();
                savedTh.id = proc.Id;
                savedTh.name = proc.ProcessName;
                savedTh.isAE = false;

                add(savedTh);
            }

            save();
        }

        /// <summary>
        /// The file path is built on first use and then cached.
        /// </summary>
        FileInfo threadSaveFile
        {
            get
            {
                if (_thSaveFile == null)
                    _thSaveFile = new FileInfo(IO.GetFilepathInAppFolder("AE Threads.json"));
                return _thSaveFile;
            }
        }


        internal bool exists(int id)
        {
            foreach (SavedThread thread in threads)
                if (thread.id == id)
                    return true;

            return false;
        }

        /// <summary>
        /// Reading Id or ProcessName throws when the process has not started. A RenderProcess then
        /// gets an onStart callback that retries through the RenderProcess overload, replacing any
        /// callback it already had; any other process is only logged.
        /// </summary>
        internal void add(Process process)
        {
            try
            {
                SavedThread savedTh = new SavedThread();
                savedTh.id = process.Id;
                savedTh.name = process.ProcessName;
                add(savedTh);
            }
            catch (Exception E)
            {
                    Func<RenderProcess, string> waitForProc = (RenderProcess proc) =>
                     {
                         add(proc);
                         return null;
                     };

                    if (process is RenderProcess renderProc)
                        renderProc.onStart = waitForProc;
                    else
                        Logger.LogError(E, "Trying to Record Thread");
            }
        }


        /// <summary>
        /// Same deferral as above: if the process cannot be read yet, the callback retries this
        /// method once the process starts.
        /// </summary>
        internal void add(RenderProcess thread)
        {
            try
            {
                SavedThread savedTh = new SavedThread();
                savedTh.id = thread.Id;
                savedTh.name = thread.ProcessName;
                add(savedTh);
            }
            catch (Exception E) 
            {
                    Func<RenderProcess, string> waitForProc = (RenderProcess proc) => 
                     {
                         add(proc);
                         return null;
                     };
             
                    thread.onStart = waitForProc;
            }
        }

        /// <summary>
        /// An entry whose id is already recorded is dropped, so the first entry for an id is kept.
        /// </summary>
        internal void add(SavedThread thread)
        {
            if (! exists(thread.id)) 
                threads.Add(thread);
        }

        /// <summary>
        /// Deletes and then rewrites the whole file from the list in memory; FileInfo.Delete does
        /// not throw for a missing file, and any failure is logged rather than thrown.
        /// </summary>
        internal void save()
        {
            try
            {
                Logger.Add("Saving Threads", logChannel, false);
                string threadString = JsonConvert.SerializeObject(threads);

                threadSaveFile.Delete();
                File.WriteAllText(threadSaveFile.FullName, threadString);
            }
            catch (Exception E)
            {
                Logger.LogError(E, "Trying to Save Thread File");
            }
        }

        internal void load()
        {
            threads = getFromFile();
        }

        /// <summary>
        /// Read and parse errors are not caught here, so they pass through load to its caller.
        /// </summary>
        internal List<SavedThread> getFromFile()
        {
            string content = File.ReadAllText(threadSaveFile.FullName);
            List<SavedThread> ThreadList = JsonConvert.DeserializeObject<List<SavedThread>>(content);

            return ThreadList;
        }

        


    }
}
