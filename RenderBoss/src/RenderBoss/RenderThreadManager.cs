using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using QuaviBex;
using Newtonsoft.Json;

namespace RenderBoss
{
    /// <summary>
    /// Watches and controls the threads that perform the renders
    /// </summary>
    public class RenderThreadManager : SelfLogging
    {
        readonly Logger log;
        readonly RenderBoss boss;
        public static int MinMillisTimeBetweenThreadChecks = 4000; // 4 seconds

        /// <summary>
        /// The main render thread, the one that handles the video (given that mac doesn't let a AE to render videos, only AfterFX.exe can)
        /// </summary>
        internal RenderProcess oldTh;
        /// <summary>
        /// The new main render thread (used for the backup plan)
        /// </summary>
        internal RenderProcess newTh;
        private DateTime lastAddedThread = DateTime.MinValue;
        private string lastThreadNotification = null;
        private readonly List<RenderProcess> renderThreads = new List<RenderProcess>();
        private Dictionary<int, RenderProcess> threadsByPID = new Dictionary<int, RenderProcess>();
        private ThreadRecorder threadRecord = new ThreadRecorder();

        /// <summary>
        /// The number of threads that should be running
        /// </summary>
        internal int targetThreads { get; set; } = 1;
        internal int maxRqiToWrite { get; set; } = -1;
        /// <summary>
        /// The thread which should be affected (with less RAM) when total RAM use  reching the ramLimit
        /// </summary>
        internal int maxThreadToAffectByRqiLimit { get; set; } = 1;
        /// <summary>
        /// The maximum frame to render (render after fx thread should already have this information, but sometimes the info gets lost on the way
        /// </summary>
        internal long maxFrameToWrite { get; set; } = -1;
        internal long framesPending { get; set; } = -1;

        /// <summary>
        /// Returns the estimated (it's affected by how many threads were actually created at the moment) RAM usage by all the after effects processes
        /// </summary>
        public long totalMemoryUsage
        {
            get
            {
                long totalRam = 0;
                int ramStats=0;

                foreach(RenderProcess th in renderThreads.ToArray())
                {
                    try
                    {
                        if(!th.HasExited)
                        {
                            totalRam += th.adobeRamUsage;
                            if (th.adobeRamUsage > 0)
                                ramStats++;
                        }
                    }catch (Exception x)
                    {
                        LogError(x, $"Counting Thread {th.threadNumber}", false, false);
                    }
                }

                int runningCount = getRunningThreadCount();
                if( ramStats == 0) return totalRam;

                if (ramStats != runningCount)
                {
                    long avgRam = totalRam / ramStats;
                    totalRam = avgRam * runningCount;
                }
                return totalRam;
            }
            private set
            { }
        }

        #region Update State

        /// <summary>
        /// To not overload the thread manager with access request, use this thread to perform the changes requested during other  threadmanager use
        /// </summary>
        Thread pendingThreadsToAddTh = null;

        internal RenderThreadManager(RenderBoss main)
        {
            boss = main;
            log = main.log;
        }

        // Thread handler
        public void processPendingRequestedChanges()
        {
            for (int t = getRunningThreadCount(); targetThreads != t ; t = getRunningThreadCount())
            {
                double millisSinceLastAdded = (DateTime.Now - lastAddedThread).TotalMilliseconds;
                RenderJob rj = boss.getCurrentJob();
                if (rj == null) break;

                if (!rj.isRendering()) break;
                if (rj.isRenderingVideos) break;
                if (RenderBoss.Exiting) break;

                if (targetThreads > t && millisSinceLastAdded > boss.settings.averageAeBootTime * 750 ) 
                    addThread();

                if (targetThreads < t && millisSinceLastAdded > MinMillisTimeBetweenThreadChecks) writeThFile();

                
                Thread.Sleep(MinMillisTimeBetweenThreadChecks);// wait a second either to add more or to remove the remaining threads
            }
            pendingThreadsToAddTh = null;
        }
        private void startProcessPendingRequests()
        {
            if (pendingThreadsToAddTh != null) if (pendingThreadsToAddTh.IsAlive) return;
            pendingThreadsToAddTh = new Thread(processPendingRequestedChanges);
            pendingThreadsToAddTh.Start();
        }

        /// <summary>
        /// Makes the thread manager add/remove threads until it reaches X number
        /// </summary>
        /// <param name="newTarget"></param>
        public void requestNewThreadTarget(int newTarget)
        {
            if (newTarget == targetThreads) {
                Log($"Requested to change threads to {newTarget}, but target is already there.");
                return;
            }

            try
            {
                int currentTarget = targetThreads;

                targetThreads = newTarget;

                int threadChange = Math.Abs(currentTarget - newTarget);
                string feedBack = "";

                if(newTarget > currentTarget) feedBack = "add";
                else feedBack = "remove";

                if(threadChange > 1) feedBack += $" {threadChange} threads";
                else feedBack += " thread";

                Log($"Requested to {feedBack} (Current Threads:{getRunningThreadCount()} New Target:{targetThreads})");

                startProcessPendingRequests();
            }
            catch (Exception x)
            {
                Logger.Add(x, $"Changing target thread count to {newTarget}. (RenderThreadManager.requestNewThreadTarget(...))", true, true);
            }
        }
        public void requestRemoveThread() => requestNewThreadTarget(targetThreads - 1);
        public void requestAddThread() => requestNewThreadTarget(targetThreads + 1);

        /// <summary>
        /// Adds one thread
        /// </summary>
        private void addThread()
        {
            try
            {
                lastAddedThread = DateTime.Now;
                int running = getRunningThreadCount();

                Log($"Adding thread. Current count: {running} Target: {targetThreads}");
                if (targetThreads >= running)
                    if (!insertNewThread(-1))
                    {
                        Logger.Add("Couldn't add new thread. (trying again in 3 secs)");
                        Thread.Sleep(3000);
                        try
                        {
                            insertNewThread(-1);
                        }
                        catch (Exception x)
                        {
                            Logger.Add(x, "Couldn't add new thread (reattempted)", true, false);
                        }
                    }
            }
            catch (Exception x)
            {
                Logger.Add(x, "Adding new thread. (RenderThreadManager.AddThread())", true, true);
            }
        }

        private int getNextThreadNumber()
        {
            int minNumberNotUsed = renderThreads.Count;
            int maxNumberUsed = 0;
            var usedNumbers = new Dictionary<int, bool>();
            for (int c = 0; c < renderThreads.Count; c++)
                try
                {
                    usedNumbers.Add(renderThreads[c].threadNumber, false);
                }
                catch (Exception) { }
            for (int c = 0; c < renderThreads.Count; c++)
                try
                {
                    int th = renderThreads[c].threadNumber;
                    if (!renderThreads[c].HasExited)
                    {
                        usedNumbers[th] = true;
                        if (th > maxNumberUsed) maxNumberUsed = th;
                    }
                }catch(Exception) { }

            for (int c = 0; c < renderThreads.Count; c++)
                try
                {
                    int th = renderThreads[c].threadNumber;
                    if (!usedNumbers[th])
                        if (th < minNumberNotUsed)
                            minNumberNotUsed = th;
                }catch(Exception) { }

            int nextThreadNumber = maxNumberUsed + 1;// start with the max thread number used and +1
            if (minNumberNotUsed < maxNumberUsed) nextThreadNumber = minNumberNotUsed;// if one thread number was skiped because  the thread exited, use it
            Logger.Add($"Next Thread #:{nextThreadNumber}   |   Max used:{maxNumberUsed} Min Unused:{minNumberNotUsed}", Logger.print_debug_threads);
            return nextThreadNumber;

        }
        private bool insertNewThread(int position)
        {
            int thNum = getNextThreadNumber();
            if( getMainRenderThread() != null)            
                if (targetThreads <= Environment.ProcessorCount) // the target was raised already; tryAddThread allows up to one thread per core
                {
                    log.add($"Adding target thread #{thNum}");
                    log.add("Creating subthread script. Thread: " + thNum, Logger.print_aeStartingThreadInfo);

                    RenderJob rj= boss.getCurrentJob();
                    RenderProcess newThread = rj.getNewRenderProcess(thNum, false, false, false, false);
                    
                    newThread.ErrorDataReceived += MainTh_ErrorDataReceived;
                    newThread.OutputDataReceived += MainTh_DataReceived;
                    newThread.Exited += SubThread_Exited;
                    newThread.Start();
                    
                    if (position != -1 && position < renderThreads.Count) renderThreads.Insert(position, newThread);
                    else renderThreadsAdd(newThread);
                    int running = getRunningThreadCount();
                    if (running > targetThreads) targetThreads = running;  // every time a thread starts, best we can do wwith user input is set it as the target

                    // Inform rqi and maxFrame, and the total of threads the manager wants
                    writeThFile();

                    Process[] currentAfterFXProcesses = Process.GetProcessesByName("AfterFX.com");

                    assignThreadToUnassignedPIDs(newThread, currentAfterFXProcesses);
                    foreach (Process pro in currentAfterFXProcesses)
                    {
                        RenderProcess prs;
                        if (!threadsByPID.TryGetValue(pro.Id, out prs))
                            threadsByPID.Add(pro.Id, newThread);
                    }

                    recordAllAfterFXThreads(currentAfterFXProcesses);
                    return true;
                }
            return false;
        }
        #endregion

        internal void assignThreadToUnassignedPIDs(RenderProcess th, Process[] currentAfterFXProcesses = null)
        {
            if (currentAfterFXProcesses == null)
                currentAfterFXProcesses = Process.GetProcessesByName("AfterFX.com");

            foreach (Process pro in currentAfterFXProcesses)
                if (!threadsByPID.ContainsKey(pro.Id))
                {
                    threadsByPID.Add(pro.Id, th);
                    th.afterFXProcesses.Add(pro);

                    Log($"PID {pro.Id} assigned to thread {th.threadNumber}");
                }
        }
        /// <summary>
        /// Sve all the afterfx in a file, so it can be easily closed later
        /// pid is only generated when starting the proccess
        /// name is always AfterFx.com so is not unique
        /// maybe they keep a unique handle but not shared, otherwise we could claim them with interlocked
        /// </summary>
        public void recordAllAfterFXThreads(Process[] afterFxProcs = null)
        {
            try
            {
                if (afterFxProcs == null)
                    afterFxProcs = Process.GetProcessesByName("AfterFX.com");

                foreach (Process thInfo in afterFxProcs)
                {
                    threadRecord.add(thInfo);
                }
                threadRecord.save();
            }
            catch(Exception x)
            {
                Logger.LogError(x, "Adding thread to record");
            }
        }


        #region Change States of Threads
        public void launchVideoThread(int attemptsLeft = 10, bool killOldThread = false, bool force = false)
        {
            log.add("Launching VideoThread");
            RenderProcess oldMainTh = renderThreads[0];
            RenderJob rj = boss?.getCurrentJob();
            if (rj.alreadyLaunchedVideoThread && !force)
            {
                Log("Can't launch video thread more than once.");
                return;
            }

            RenderProcess consoleTh = generateNewMainThread(true, true, rj);
            consoleTh.swapNumber = oldMainTh.swapNumber + 1;


            if (!consoleTh.Start() && attemptsLeft > 0)
            {
                new Thread( delegate ()
                {
                    log.add("Could not start video thread. Trying again in one second.");
                    Thread.Sleep(1000);
                    launchVideoThread(attemptsLeft - 1, killOldThread, force);
                }).Start();
            }
            else
            {
                rj.alreadyLaunchedVideoThread = true;
                if (renderThreads.Count > 0) renderThreads.Insert(0, consoleTh);
                else renderThreadsAdd(consoleTh);

                oldMainTh.threadNumber++;
                if (killOldThread) killThread(oldMainTh);
            }
        }
        /// <summary>
        /// Swap Main Thread to perform actions that AeRenderEngine is not able to accomplish, like splitting a video, or extending a video length
        /// </summary>
        /// <param name="attemptsLeft"></param>
        public void swapMainThread(int attemptsLeft = 10)
        {
            log.add("Swapping Main Thread");
            RenderProcess oldMainTh = renderThreads[0];

            RenderProcess consoleTh = generateNewMainThread(true);
            consoleTh.swapNumber = oldMainTh.swapNumber + 1;
            
            bool newMainStarted = consoleTh.Start();
            if (!newMainStarted && attemptsLeft > 0)
            {
                new Thread(delegate ()
                {
                    log.add("Could not start new main thread (did not swap). Trying again in one second.");
                    Thread.Sleep(1000);
                    swapMainThread(attemptsLeft - 1);
                }).Start();
            }
            else if (newMainStarted)
            {
                if (renderThreads.Count > 0) renderThreads.Insert(0, consoleTh);
                else renderThreadsAdd(consoleTh);
                oldMainTh.threadNumber++;
                killThread(oldMainTh);
            }
        }

        /// <summary>
        /// Kills the thread an it related AfterFX.
        /// </summary>
        /// <param name="th"></param>
        internal void killThread(RenderProcess th)
        {
            if (th == null) return;
            bool killOk = false;
            if (!th.HasExited)
            {
                th.Kill();
                try { KillTask(th.Id); } catch (Exception) { } // no cmd.exe off Windows

                killOk = true;
            }
            foreach (Process afterFxTh in th.afterFXProcesses)
            {
                try
                {
                    afterFxTh.Kill();
                    killOk = true;
                }
                catch (Exception) { }
                try
                {
                    KillTask(afterFxTh.Id);
                    killOk = true;
                }
                catch (Exception) { }
            }

            if (killOk)
                renderThreads.Remove(th);
        }

        /// <summary>
        /// Correctly kills a process (AE family seems to be resilient to normal kills)
        /// </summary>
        /// <param name="id"></param>
        static internal void KillTask(int id)
        {
            Process killtask = new Process();
            killtask.StartInfo.FileName = "cmd.exe";
            killtask.StartInfo.Arguments = $"/c taskkill /F /PID {id} /T";
            killtask.StartInfo.UseShellExecute = false;
            killtask.StartInfo.CreateNoWindow = true;
            killtask.Start();
            killtask.Dispose();
        }


        internal void removeLastThread()
        {
            if (getMainRenderThread() == null) return;
            if (targetThreads > 1)
            {
                requestRemoveThread();
                getThreadNotice();
            }
        }
        internal void KillMainThread()
        {
            RenderProcess mainTh = getMainRenderThread();
            killThread(mainTh);
        }
        internal void killRenderThreads(bool includeMainThread = false)
        {
            RenderProcess mainTh = getMainRenderThread();
            foreach (RenderProcess th in renderThreads.ToArray())
                if ((th != mainTh) | includeMainThread)
                    killThread(th);
        }

        internal void killAllThreads(bool leaveEmpty = false)
        {
            RenderProcess mainTh = getMainRenderThread();
            if(newTh != null) killThread(newTh);
            if(oldTh != null) killThread(oldTh);

            var allTh = renderThreads.ToArray();
            foreach (RenderProcess th in allTh)
                killThread(th);

            if (!leaveEmpty && mainTh != null)
                renderThreadsAdd(mainTh);
        }


        #endregion

        #region Thread dedicated behaviours (rather than regular Render logic)
        /// <summary>
        /// Checks for the thread or starting boot process
        /// </summary>
        /// <returns></returns>
        public string getThreadNotice()
        {
            int runningThreads = getRunningThreadCount();
            if (targetThreads != runningThreads && runningThreads > 0)
            {
                if (targetThreads < runningThreads) return "Threads will reduce after frame in progress";
                return "Adding thread";
            }
            // if the management policy is manual, no thread info should be presented unless there's multiple threads or someting stuck
            else if (boss.settings.threadManagementPolicy == ThreadManagementPolicy.Manual && runningThreads == 0)
            {
                int ram = boss.threadAdvisor.ramBaseline;
                if (ram == 5000)
                    ram = (int) PerformanceData.GetTotalRam();
                string threadInfoText = string.Empty;
                if (boss.getStartingThreadNum() > PerformanceData.CpuCoreCount) 
                    threadInfoText = "WARNING: Using more threads than physical cores might slow renders substantially";
                else if (ram / boss.getStartingThreadNum() < 4100)
                    threadInfoText = "WARNING: There might be not enough RAM for this setting";
                else if (ram / boss.getStartingThreadNum() < 8192)
                    threadInfoText = "WARNING: Renders will slow down if RAM runs too low (usually slower than with fewer threads)";
                else if (boss.getStartingThreadNum() > 2)
                    threadInfoText = "For best results, try starting with a couple of threads and increase acording to how the system responds";
                
                return threadInfoText;
            }
            else
                return "Render Boss will auto-adjust to find the fastest setting";
        }

        internal static bool IsProcessActive(Process p)
        {
            try
            {
                if (p != null)
                    if (!p.HasExited)
                        return true;
            }
            catch (Exception)//To threads killed: InvalidOperationException 
            { }
            return false;
        }
        
        /// <summary>
        /// Returns the count of threads already executed
        /// </summary>
        internal int getRunningThreadCount()
        { 
            try
            {
                return countThreads(true,false);
            }
            catch (Exception x) 
            {
                LogError(x, "Counting running threads");
                return 0;
            }
        }

        /// <summary>
        /// Returns the amount of threads requested
        /// </summary>
        /// <param name="includeRunning"></param>
        /// <param name="includeExecuted"></param>
        /// <returns></returns>
        internal int countThreads(bool includeRunning, bool includeExecuted)
        {
            int threadCount = 0;
            int avgExeTime = 0; // across all threads
            int runningThreads = 0;
            bool firstThreadExecuted=false;

            int sumSecsExecuted = 0;
            int threadsExecuted = 0;
            int errors = 0;
            Exception lastException = null;

            for (int c = 0; c < renderThreads.Count; c++)
                try
                {
                    if (renderThreads[c] != null)
                        if (renderThreads[c].started == true)
                        {
                            try
                            {
                                if (!renderThreads[c].HasExited) 
                                    runningThreads++;

                                if (renderThreads[c].HasExited == false && renderThreads[c].aeExecuted) // count average time taken by executed ones
                                {
                                    sumSecsExecuted += renderThreads[c].secsToExecute;
                                    threadsExecuted++;
                                }
                            }
                            catch (Exception x)
                            {
                                errors++;
                                lastException = x;
                            }
                        }
                }catch(Exception x)
                {
                    errors++;
                    lastException = x;
                }

            if(errors > 0) Logger.Add(lastException, $"Count Threads counted {errors} errors. Last Error: ", true, true);

            if (includeRunning && !includeExecuted) return runningThreads; // if they only want to know how many threads are running, no matter if they are waking up or executed, just return it
            if (runningThreads == threadsExecuted) return threadsExecuted;  // if they are all executed dont waste more time, just return

            //Calculate avg execution time to see if any thread needs to be closed == asleep
            if (threadsExecuted != 0)
                avgExeTime = sumSecsExecuted / threadsExecuted;


            for (int c=0;c < renderThreads.Count; c++)
                try
                {
                    if (renderThreads[c] != null)
                    {
                        bool isAlive = !renderThreads[c].HasExited;
                        bool isExecuted = renderThreads[c].aeExecuted;

                        if (isAlive && renderThreads[c].threadNumber== 1)
                        {
                            firstThreadExecuted = renderThreads[c].aeExecuted;
                        }

                        bool valid = false;
                        if (isAlive & includeRunning)
                        {
                            valid = true;
                            if (!isExecuted && avgExeTime > 0 && firstThreadExecuted)
                            { // check if thread might need to be closed due to taking excessive time
                                double secsSinceLaunched = (DateTime.Now - renderThreads[c].StartTime).TotalSeconds;
                                if (secsSinceLaunched > avgExeTime * 2) valid = false;
                                if(secsSinceLaunched > avgExeTime*runningThreads && secsSinceLaunched > 120)
                                {
                                    
                                    RenderProcess thread = renderThreads[c];
                                    if (!thread.toBeKilledSoon)
                                        new Thread(delegate ()
                                        {
                                            thread.toBeKilledSoon=true;
                                        log.add($"Thread {thread.threadNumber} is asleep. Killing in 5 seconds (avg boot:{avgExeTime} elapsed:{secsSinceLaunched})", this);
                                        Thread.Sleep(5000);
                                            if (thread == null) log.add($"No need. Sleepy Thread {thread.threadNumber} is null.", this);
                                            if (thread.aeExecuted) log.add($"No need. Sleepy Thread {thread.threadNumber} started executing.", this);
                                            else if (thread.HasExited) log.add($"No need. Sleepy Thread {thread.threadNumber} exited.", this);
                                            else
                                            {
                                                try
                                                {
                                                    log.add($"Sleepy Thread {thread.threadNumber} would have been killed (but didn't because it's set to log-only).", this);
                                                }
                                                catch (Exception x) { log.add($"Couldn't kill Sleepy Thread {thread.threadNumber}...{x.Message}"); }
                                            }
                                        }).Start();
                                }
                            }
                        }
                        else if(isAlive & isExecuted & includeExecuted) {
                            valid = true;
                        }
                        log.add($"Thread {c} (#{renderThreads[c].threadNumber}) Alive:{isAlive} Executed:{isExecuted}", Logger.print_debug_threads);
                        if (valid) threadCount++;
                    }
                }
                catch (Exception) { }


            string compareWith = $"Counted {threadCount} threads {(includeRunning?"running ":"") }{(includeExecuted?"where AE Executed ":"") }(Total {renderThreads.Count})";
            if(compareWith != lastThreadNotification)
            {
                log.add(compareWith, Logger.print_debug_threads);
                lastThreadNotification = compareWith;
            }
            return threadCount;
        }

        internal void printThreadInfo()
        {
            Log("---Threads--- (" + getRunningThreadCount() + " active)");
            try
            {
                foreach (RenderProcess th in renderThreads)
                {
                    string afterFxList = "AfterFX: ";
                    foreach (Process afterFx in th.afterFXProcesses)
                        afterFxList += $"{afterFx.Id}{(afterFx.HasExited ? "(exited)" : "")}, ";
                    afterFxList=afterFxList.Trim(',', ' ');

                    Log($"{th.threadNumber} {th.ProcessName}{(th.HasExited ? "(exited)" : "")} {th.Id} {afterFxList}");
                }
            }
            catch (Exception x)
            {
                LogError(x, "Printing Thread Info");
            }
        }


        /// <summary>
        /// Write the current total of render threads, the maxRqi and maxFrame to management files
        /// </summary>
        public void writeThFile()
        {
            if(targetThreads>0)
                writeThreadNum(targetThreads);
        }

        public void writeThreadNum(int newTarget)
        {
            string threadTarget = newTarget.ToString();
            string threadFlags = string.Empty;
            RenderJob rj = boss?.getCurrentJob();
            if (rj != null)
                if (rj.threadClosedIncorrectly) threadFlags = "gpuError";

            if (maxRqiToWrite > 0 && maxFrameToWrite > 0)
                threadTarget += string.Format(";{0};{1};{2};{3};{4};",
                    maxRqiToWrite, maxFrameToWrite, maxThreadToAffectByRqiLimit, threadFlags, framesPending);
            
            QuaviBex.IO.TryWriteLinesToFile(RenderBoss.FileWithThreadNum, new string[] { threadTarget });          

        }
        #endregion

        #region Reporting, Managing and Caching the Thread Objects
        /// <summary>
        /// Returns the main thread or null
        /// </summary>
        internal RenderProcess getMainRenderThread()
        {
            if (renderThreads.Count > 0) return renderThreads[0];
            return null;
        }
        
        /// <summary>
        /// Add a new thread and saves it ID in for future use.
        /// </summary>
        /// <param name="newTh"></param>
        internal void renderThreadsAdd(RenderProcess newTh)
        {
            renderThreads.Add(newTh);
            try
            {
                threadRecord.add(newTh);
                threadRecord.save();
            }
            catch (Exception x)
            {
                Logger.LogError(x, "Adding thread to record");
            }
        }
        /// <summary>
        /// Generate a new main render thread (and kill the already running, if needed).
        /// </summary>
        /// <returns></returns>
        internal RenderProcess resetRenderThreads()
        {
            killAllThreads();

            renderThreads.Clear();
            RenderProcess mainTh = generateNewMainThread();
            renderThreadsAdd(mainTh);

            return mainTh;
        }

        private RenderProcess generateNewMainThread(bool forceNext=false, bool canRenderVideos=true, RenderJob render=null)
        {
            if (render == null) render = boss.getCurrentJob();
            RenderProcess returnThread = render.getNewRenderProcess(1, false, false, forceNext, canRenderVideos);
            boss.log.add("Generated Process for AfterFX | " + returnThread.StartInfo.FileName + " " + returnThread.StartInfo.Arguments, Logger.print_aeStartingThreadInfo, false);
            boss.AnnounceAeStarted();

            returnThread.Exited += MainThread_Exited;
            returnThread.ErrorDataReceived += MainTh_ErrorDataReceived;
            returnThread.OutputDataReceived += MainTh_DataReceived;
            return returnThread;
        }

        /// <summary>
        /// Log a render thread output data (executed for multiple threads)
        /// </summary>
        private void MainTh_DataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e?.Data == null)
                return;
            if (e.Data.Trim().Length == 0)
                return;

            RenderProcess th =(RenderProcess) sender;
            log.add($"Thread {th.threadNumber}: {e.Data}", Logger.print_Adobe_StdOut);
        }

        internal void MainTh_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e?.Data == null)
                return;
            if (e.Data.Trim().Length == 0)
                return;
            RenderProcess th = (RenderProcess)sender;
            log.add($"Thread {th.threadNumber}: {e.Data}", Logger.print_Adobe_StdError);
        }
        /// <summary>
        /// Handle what happens when subThreads are closed
        /// </summary>
        internal void SubThread_Exited(object sender, EventArgs e)
        {
            RenderProcess th = (RenderProcess)sender;

            boss.processAEComms(th.threadNumber);
            Log($"Thread {th.threadNumber} Exited | Closed Correctly: {th.closedCorrectly}");
            if (!th.closedCorrectly)
            {
                boss.takeActionForUnsafelyClosedThread();
            }

        }
        
        /// <summary>
        /// Handle what happens when the main thread is closed (main thread has other behaviours than subthreads)
        /// </summary>
        internal void MainThread_Exited(object sender, EventArgs e)
        {
            
            RenderProcess th = (RenderProcess)sender;

            boss.processAEComms(th.threadNumber);
            boss.log.add($"Thread #{th.threadNumber} Exited | Closed Correctly: {th.closedCorrectly}");
            int runningThreads = getRunningThreadCount();
            int runningThreadsCheck = getActiveThreads().Count;

            if(runningThreads != runningThreadsCheck)
            {
                Log($"getRunningThreadCount(...) = {runningThreads} is not equal to getActiveThreads().Count = {runningThreadsCheck}");
                runningThreads = runningThreadsCheck;
            }

            if (!th.closedCorrectly)
            {
                boss.takeActionForUnsafelyClosedThread(runningThreads);           
            }

            if (runningThreads < targetThreads) targetThreads--;
            
            if (th.threadNumber == 1 && th.swapNumber < 3 && (!th.aeExecuted || !th.closedCorrectly) )
            {
                RenderJob currJob = boss?.getCurrentJob();
                if (currJob != null)
                    if (!currJob.stoppedByUser && !currJob.stopped)
                    {
                        boss.log.add(" Auto-Swapping main thread on exit");
                        swapMainThread();
                    }
            }else if (runningThreads == 0)
            {
                // off the Exited handler: it holds the process' lock, which HasExited on the window's thread waits for while finishRender Invokes it
                new Thread(delegate ()
                {
                boss.finishRender(false, nameof(MainThread_Exited));
                try {
                   boss.processAeCommBuffer(false);
                }
                catch (Exception) { 
                } 
                }).Start();
            }
            
            
            
        }
        /// <summary>
        /// Returns the thread object of that specific ID.
        /// </summary>
        /// <param name="thNum"></param>
        /// <returns></returns>
        internal RenderProcess GetThreadByNumber(int thNum)
        {
            RenderProcess lastExitedTh = null;
            List<RenderProcess> renderThreadsCopy = new List<RenderProcess>();

            renderThreadsCopy.AddRange(renderThreads); // avoid concurrency memory conflicts

            foreach (RenderProcess th in renderThreadsCopy)
                if (th.threadNumber == thNum )
                {
                    try
                    {
                        if (! th.HasExited)
                            return th;
                        lastExitedTh = th;
                    }catch(Exception) { }
                }
            return lastExitedTh;
        }

        /// <summary>
        /// Returns the threads that are running
        /// </summary>
        /// <param name="executedMustBe">if set also select by exection [true] or not [false] result, otherwise return all</param>
        /// <returns></returns>
        internal List<RenderProcess> getActiveThreads(bool? executedMustBe = null)
        {
            var activeTh = new List<RenderProcess>();
            foreach (RenderProcess th in renderThreads.ToArray())
            {
                if (!th.HasExited)
                {
                    if ((executedMustBe == null) || executedMustBe == th.aeExecuted)
                        activeTh.Add(th);
                    
                }
            }
            return activeTh;
        }
        
        /// <summary>
        /// Kills saved threads if they exists and have the same name (for safety)
        /// </summary>
        /// <param name="includeThreadsLaunchedByThis">By default, it doesn't close threads it launched unless this is true</param>
        /// <param name="includeNonAEThreads"></param>
        /// <param name="confirmName">If true, it will not try to kill the thread unlesss it's named as expected</param>
        internal void killSavedThreads(bool includeThreadsLaunchedByThis = false, bool includeNonAEThreads = true, bool confirmName = true)
        {
            try
            {
                var threadsToKill = threadRecord.getFromFile();
                if (!includeThreadsLaunchedByThis)
                {
                    for (int t = threadsToKill.Count - 1; t >= 0; t--)
                        if (getThreadByID(threadsToKill[t].id) != null)
                            threadsToKill.RemoveAt(t);
                }
                foreach (var th in threadsToKill)
                {

                    if(th.isAE || includeNonAEThreads )
                        try
                        {
                            var process = Process.GetProcessById(th.id);
                            
                            if ((!confirmName || process.ProcessName.Equals(th.name)))
                            {
                                Logger.Add($"Killing {th.name} ({th.id})", nameof(RenderThreadManager));
                                
                                KillTask(th.id);
                                process.Kill();
                            }else
                                Logger.Add($"Did not kill {th.name} ({th.id}) because name ('{process.ProcessName}') didn't match.", nameof(RenderThreadManager));
                        }catch(ArgumentException) {
                            Logger.Add($"Did not kill {th.name} ({th.id}) because it doesn't exists.", nameof(RenderThreadManager));
                        }
                        catch (Exception)
                        {
                            threadRecord.add(th);// exists but access is denied, save it as still alive
                        }
            }

            threadRecord.save();
            }
            catch(Exception x)
            {
                Logger.LogError(x, "Trying to Kill Saved Threads");
            }
}
    
        /// <summary>
        /// Included the current process AE thread in the record that will be killed at the begining of the next render.
        /// </summary>
        internal void addSelfThreadToRecord() {
            try
            {
                threadRecord.addSelf();
            }catch(Exception x)
            {
                Logger.LogError(x, "Trying to add self process to record");
            }
        }

        /// <summary>
        /// Returns the thread with that ID, if running
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        internal RenderProcess getThreadByID(int id)
        {
            foreach (RenderProcess th in renderThreads)
            {
                if (th.Id == id)
                    return th;
            }
            return null;
        }

        internal void setClosedCorrectly(int threadNum, bool closed=true)
        {
            RenderProcess thread = GetThreadByNumber(threadNum);
            if (thread != null) thread.closedCorrectly = closed;
        }

        internal void updateMemoryUsage(int threadNum, long memoryUsage)
        {
            RenderProcess thread = GetThreadByNumber(threadNum);
            if (thread != null) thread.adobeRamUsage = memoryUsage;
        }
        #endregion
    }
    
}
