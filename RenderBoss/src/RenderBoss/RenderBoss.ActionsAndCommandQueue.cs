/*
 * Carries out the text commands that machines send each other. executeAction routes each action
 * string, by exact match or by prefix, to render stop, kill and yield handlers, job status
 * changes, and licence, update, sound and system commands. Actions arrive either directly or as
 * action_*.rba files in the shared work folder. checkForNewActionFiles replays those files oldest
 * first on a single worker thread, and writeActionFile creates such files for other machines.
 * Outgoing commands are built by createCommandToSend, registered under their packet ID, and sent
 * one at a time by a queue thread that drops repeats sent less than five seconds apart. The ping,
 * power-event, error-report and first-run-after-update helpers use the same machine list, job
 * queue and settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows.Forms;
using QuaviBex;
using Newtonsoft.Json;

namespace RenderBoss
{
    public partial class RenderBoss : SelfLogging
    {
        /// <summary>
        /// Runs one action string received from the machine named source. Two separate if-chains
        /// run one after the other, so an action handled in the first chain (connection and info
        /// requests) is still tested against every later branch, where it matches nothing.
        /// Parameters follow ':', ';' or '|' inside the string, depending on the command.
        /// sourceMachine is optional and is looked up by name when it is not passed.
        /// </summary>
        private void executeAction(string action, string source, RenderMachine sourceMachine = null)
        {
            // These exact matches are case-sensitive, unlike the kill, yield, stop-file and
            // stop-render checks further down.
            if (action.Equals("close tcp connection"))
            {
                TcpServer.DisconnectMachine(source);
            }
            else if (action.Equals("request job queue info"))
            {
                // The machine is looked up by name only when the caller did not pass it; an
                // unknown name makes the request do nothing.
                if (sourceMachine == null)
                    sourceMachine = machineList.getMachineByName(source);
                if (sourceMachine != null)
                    new Thread(() =>
                    {
                        // Each queued job's status goes to the requester on a background thread,
                        // one job every 100 ms, so a queue of 20 jobs takes about two seconds
                        // without blocking the caller.
                        List<RenderMachine> targetMachines = new List<RenderMachine> { sourceMachine };
                        foreach (RenderJob renderJob in renderJobQueue.renderJobs)
                        {
                            sendRenderJobStatusToMachines(renderJob, targetMachines, false);
                            Thread.Sleep(100);
                        }
                    }).Start();
            }
            else if (action.StartsWith("request job info"))
            {
                // The format is 'request job info:<job name>'. For example, 'request job
                // info:Shot_010' gives split[1] = 'Shot_010'; a name that contains ':' is cut at
                // its first colon.
                string[] split = action.Split(':');
                if (split.Length > 1)
                {
                    RenderJob jobInQuestion = renderJobQueue.searchJobByName(split[1]);
                    if (sourceMachine == null)
                        sourceMachine = machineList.getMachineByName(source);
                    if ((jobInQuestion != null) && (sourceMachine != null))
                        sendRenderJobStatusToMachines(jobInQuestion, sourceMachine, false);
                }
            }
            else if (action.Equals("reconnect tcp client"))
            {
                // Runs on its own thread because it waits one second after connectAsClient before
                // sending the machine info back.
                new Thread(() =>
                {
                    RenderMachine rm = machineList.getMachineByName(source);
                    if (rm != null)
                    {
                        rm.connectAsClient(false);
                        Thread.Sleep(1000);
                        sendMachineInfo(rm, false);
                    }
                }).Start();
            }
            else if (action.Equals("request machine info"))
            {
                RenderMachine rm = machineList.getMachineByName(source);
                if (rm != null)
                    sendMachineInfo(rm, false);
            }

            // This second chain is evaluated for every action, including those already handled
            // above.
            if (action.StartsWith("update all pings"))
            {
                machineList.updateAllPings(1000);
            }
            else if (action.StartsWith("change render status"))
            {
                action_changeRenderStatus(action, source);
            }
            else if (action.StartsWith("refresh render status"))
            {
                // Only refreshes that come from other machines are handled; the name comparison
                // ignores case.
                if (!source.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    action_refreshRenderStatus(action, source);
            }
            else if (action.StartsWith("remove cleanup"))
            {
                action_removeRenderFromCleanupQueue(action);
            }
            else if (action.StartsWith("cleanup now"))
            {
                action_cleanupNow(action);
            }
            else
            {
                // These three are separate prefix tests rather than else-if branches, so each
                // calls its own handler. The handlers parse the job name and flags from the
                // colon-separated rest of the string.
                if (action.StartsWith("kill render", StringComparison.OrdinalIgnoreCase)) action_killRender(action, source);
                if (action.StartsWith("yield render", StringComparison.OrdinalIgnoreCase)) action_yieldRender(action, source);
                if (action.StartsWith("stop file", StringComparison.OrdinalIgnoreCase)) action_stopRenderFile(action, source);

                // This is an exact match, so 'stop render now' falls through to the else branch
                // and gets the forced stop instead.
                if (action.Equals("stop render", StringComparison.OrdinalIgnoreCase))
                {
                    // The label changes only when a job is current but the main render thread is
                    // null.
                    if ((threadManager.getMainRenderThread() == null) && (currentJob != null))
                        setUIStatusLabel("Stopping...");
                    PrintToAEConsole("------ Stop requested by " + source + " ------");
                    // This passes aeSelfStop: true, whereas 'stop render now' calls stopRender with
                    // its default arguments.
                    stopRender(aeSelfStop: true, caller:"executeAction");
                }
                else
                {
                    // The format is 'remove job:<name>'. The job's files are force-cleaned before
                    // it is removed from the queue. Any failure is logged here and does not
                    // propagate out of executeAction.
                    if (action.StartsWith("remove job:"))
                    {
                        try
                        {
                            string[] split = action.Split(':');
                            if (split.Length > 1)
                            {
                                string jobName = split[1];
                                RenderJob job = renderJobQueue.searchJobByName(jobName);
                                if (job == null)
                                    Log("Job to remove not found: '" + jobName + "'");
                                else
                                {
                                    JobCleaner.ForceCleanup(job);
                                    renderJobQueue.Remove(job);
                                }
                            }
                            else
                                Log("No job name found in Action '" + action + "'");

                        }
                        catch (Exception E)
                        {
                            LogError(E, "Trying to remove job (based on action '" + action + "'");
                        }
                    }

                    if (action.Equals("stop render now", StringComparison.OrdinalIgnoreCase))
                    {
                        if ((threadManager.getMainRenderThread() == null) && (currentJob != null))
                            setUIStatusLabel("Force-Stopping...");
                        PrintToAEConsole("------ Force-Stop requested by " + source + " ------");
                        stopRender();
                    }
                    else if (action == "stop queue now")
                    {
                        if ((threadManager.getMainRenderThread() == null) && (currentJob != null))
                            setUIStatusLabel("Force-Stopping...");
                        if (currentJob != null)
                        {
                            // remoteStopRequestedBy is recorded only for an unfinished job and a
                            // source name that is not blank.
                            if ((!currentJob.isFinished()) && (source.Trim().Length > 0))
                            {
                                PrintToAEConsole("------ Force-Stop requested by " + source + " (all renders) ------");
                                currentJob.remoteStopRequestedBy = source;
                            }
                        }
                        // cancelQueue stops the rest of the job's renders as well,
                        // not just the current one.
                        stopRender(cancelQueue: true);
                    }
                    else if (action == "stop queue")
                    {
                        if ((threadManager.getMainRenderThread() == null) && (currentJob != null))
                            setUIStatusLabel("Stopping...");
                        if (currentJob != null)
                        {
                            if ((!currentJob.isFinished()) && (source.Trim().Length > 0))
                            {
                                PrintToAEConsole("------ Stop requested by " + source + " (all renders) ------");
                                currentJob.remoteStopRequestedBy = source;
                            }
                        }
                        // Same as 'stop queue now', but with aeSelfStop set.
                        stopRender(cancelQueue:true,aeSelfStop:true);
                    }
                    else if (action.StartsWith("renegotiate video renders"))
                    {
                        // The format is 'renegotiate video renders;<job name>', where the job part
                        // is optional. The work runs on a background thread.
                        new Thread(() =>
                        {
                            // An idle machine releases its video distributor. A rendering machine
                            // reprocesses its video assignments only when the named job is its
                            // current job (compared without case), or when no job is named.
                            if (!thisMachineIsRendering())
                            {
                                currentJob?.releaseVideoDistributor();
                            }
                            else
                            {
                                string[] spl = action.Split(';');
                                if (spl.Length > 1)
                                {
                                    // If currentJob is null, Equals receives null and returns
                                    // false, so nothing runs.
                                    if (spl[1].Equals(currentJob?.getName(), StringComparison.OrdinalIgnoreCase))
                                        currentJob?.processVideoRenderAssignments(force: false);
                                }
                                else
                                    currentJob?.processVideoRenderAssignments(force: false);
                            }
                        }).Start();
                    }
                    else if (action == "turn on") toggleAutoStart(true, reason: "Remote Action from " + source);
                    else if (action == "turn off") toggleAutoStart(false, reason: "Remote Action from " + source);

                    else if (action == "toggle") toggleAutoStart("Toggled via Remote Action from " + source);

                    else if (action == "update file queue")
                    {
                        // Reloads the queue from the job files. In the branches that follow,
                        // 'restart system' and 'shutdown system' are honoured only when
                        // settings.acceptSystemCommands is on; otherwise those actions match no
                        // branch and do nothing.
                        updateJobQueueFromFiles(false, false);
                    }
                    else if (action == "exit app") exit(RenderMachine.STATUS_OFFLINE, false, false, true);
                    else if (action == "restartApp") exit(false, true, true);
                    else if (action == "set videos always") setVideoPolicy(VideoPlacementPolicy.Always);
                    else if (action == "set videos when needed") setVideoPolicy(VideoPlacementPolicy.When_Needed);
                    else if (action == "set videos never") setVideoPolicy(VideoPlacementPolicy.Never);
                    else if (action == "play render finished sound") playRenderFinishedSound();
                    else if (action == "play render error sound") playRenderErrorSound();
                    else if (action == "play render warning sound") playRenderWarningSound();
                    else if ((action == "restart system") && settings.acceptSystemCommands) restartMachine(source);
                    else if ((action == "shutdown system") && settings.acceptSystemCommands) shutdownMachine(source);
                    else if (action.StartsWith("remove support code"))
                    {
                        // The patch to fbErrorLog is sent only when fbErrorLog is set and the
                        // action does not end in 'all'. Any serialization or web failure is
                        // swallowed so the action handling continues.
                        if (fbErrorLog != null && !action.EndsWith("all"))
                        {
                            try
                            {
                                string patch = JsonConvert.SerializeObject(new SingleEntryDictionary<string, string>("n", "Support Code Removed"));
                                WebTools.Patch(fbErrorLog, patch);
                            }
                            catch (Exception) {}
                        }
                    }
                    else if (action == "refresh status")
                    {
                        // Recomputes this machine's status first, then broadcasts it so other
                        // machines get the new value.
                        autoSetMachineStatus(false);
                        thisMachine.broadcastInfo(false);
                    }
                    else if (action == "show window") UI.showMainWindow();
                    else if (action.StartsWith("update app"))
                    {
                        // Updates run only when settings.acceptUpdates is on. The script update is
                        // installed when the action is exactly 'update app now', or when
                        // watchWorkFolder is off. For example, plain 'update app' with
                        // watchWorkFolder on checks for updates without installing the script.
                        if (settings.acceptUpdates)
                        {
                            if ((action == "update app now") || !settings.watchWorkFolder) checkUpdates(requestedByUser: false, forceCheck: true, customVersion: false, restart: true);
                            else checkUpdates(requestedByUser: false, forceCheck: true, customVersion: false, restart: false);

                        }
                    }
                    else if (action == "copy log") copyLogToWorkFolder();
                    else if (action == "reset log") log.clear();
                    else if (action == "send logs")
                    {
                        WebLogSender wls = new WebLogSender();
                    }
                    else if (action == "recheck license")
                    {
                        // A licence recheck sent by this machine itself is skipped; 'reset
                        // license' below has no such guard.
                        if (!source.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        {
                            log.add("Rechecking License (remote command)", "License");
                            recheckSavedLicense();
                        }
                    }
                    else if (action == "reset license")
                    {
                        log.add("Remote remove", "License");
                        clearLicense();
                    }
                    else if (action.StartsWith("force machine local"))
                    {
                        // The format is 'force machine local|true' or 'force machine local|false'.
                        // The setting is stored for the sending machine (source), not for a name
                        // given in the action.
                        if (!source.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        {
                            string[] split = action.Split('|');
                            string machineName = source;
                            bool success = false;
                            bool forced = true;
                            if (split.Length > 1)
                                success = bool.TryParse(split[1], out forced);
                            // The single & evaluates both sides. With a non-empty source and a
                            // parsed flag, the setting is saved and also applied to the live
                            // machine entry if it exists.
                            if (!String.IsNullOrEmpty(machineName) & success)
                            {
                                settings.saveForceConnectionSetting(machineName, forced);
                                RenderMachine rm = machineList.getMachineByName(machineName);
                                if (rm != null)
                                    rm.ForceConnectionLocal = forced;
                            }
                        }
                    }
                    else if (action.StartsWith("upload support files")) //upload support files
                    {
                        // Requests sent by this machine itself are logged and ignored.
                        if (source.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        {
                            Log(
                                "Ignoring Upload Support Files action because it was sent from this machine.");
                        }
                        else
                        {
                            // The format is 'upload support files|<job name>|<bool>', and both
                            // parts are optional. A missing job name passes an empty string; a
                            // missing or unparseable flag leaves forceFirstVideo false.
                            string[] split = action.Split('|');
                            string jobName = "";
                            bool forceFirstVideo = false;
                            if (split.Length > 1)
                                jobName = split[1];
                            if (split.Length > 2)
                            {
                                try
                                {
                                    forceFirstVideo = bool.Parse(split[2]);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            uploadSupportFiles(jobName, forceFirstVideo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles 'yield render:&lt;job name&gt;' from another machine. When this machine is
        /// rendering that job, the thread manager's RQI, frame and affected-thread limits all drop
        /// to 1, and 1 is written as the thread number. Requests received while idle, and requests
        /// sent by this machine, are logged and ignored.
        /// </summary>
        public void action_yieldRender(string action, string source)
        {
            if (!thisMachineIsRendering())
            {
                Log("Not rendering. So can't kill yield any renders.");
                return;
            }
            if (source.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                Log("Not yielding render because command was sent by this machine.");
                return;
            }
            // Only split[1] is used, and it is compared to the current job's name without case.
            string[] split = action.Split(':');
            if (split.Length > 1)
            {
                string jobName = split[1];
                bool killFound = false;
                if (thisMachineIsRendering())
                    if (currentJob.getName().Equals(jobName, StringComparison.OrdinalIgnoreCase))
                    {
                        Log("Executing Render Yield requested by " + source);
                        PrintToAEConsole("Yielding Frames for Video Render -- Requested by " + source);
                        threadManager.maxRqiToWrite = 1;
                        threadManager.maxFrameToWrite = 1;
                        threadManager.maxThreadToAffectByRqiLimit = 1;
                        threadManager.writeThreadNum(1);
                        killFound = true;
                    }
                if (!killFound)
                    Log(jobName + " wasn't found on this machine, so it couldn't be yield. (Source:" + source + ")");
            }
            else
                Log("ERROR: Yield requested but could not parse request: '" + action + "'");
        }

        /// <summary>
        /// Handles 'kill render:&lt;job name&gt;[:&lt;bool&gt;]' from another machine. The optional
        /// third part is includingVideo; when it is missing or malformed, the parse throws inside
        /// the try and the value stays false.
        /// </summary>
        public void action_killRender(string action, string source)
        {
            if (!thisMachineIsRendering())
            {
                Log("Not rendering. So can't kill any renders.");
                return;
            }
            if (source.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                Log("Not killing render because command was sent by this machine.");
                return;
            }
            string[] split = action.Split(':');
            if (split.Length > 1)
            {
                string jobName = split[1];
                bool includingVideo = false;
                try
                {
                    includingVideo = bool.Parse(split[2]);
                }
                catch (Exception)
                {
                }
                bool killFound = false;
                if (thisMachineIsRendering())
                    if (currentJob.getName().Equals(jobName, StringComparison.OrdinalIgnoreCase))
                    {
                        // finish is true when video is included, or when this machine is neither
                        // rendering the final video nor holding any assigned videos. For example,
                        // includingVideo false, not rendering the final video and 2 assigned
                        // videos gives false, so the threads are killed with finish false.
                        bool finish = includingVideo || ((!currentJob.localProgress.isRenderingFinalVideo) && (currentJob.videoDistributor.videosForThisMachine.Count == 0));
                        threadManager.killRenderThreads(finish);
                        killFound = true;
                        Log(string.Format("Threads killed for {0}. Including video: {1} Source: {2})", jobName,includingVideo,source));
                        // Only the kill that includes video calls finishRender; otherwise just the
                        // frame threads are affected.
                        if (includingVideo)
                        {
                            PrintToAEConsole("Killing Render Threads -- Requested by " + source);
                            finishRender(true);
                        }
                        else
                            PrintToAEConsole("Finishing Frame threads -- Requested by " + source);
                    }
                if (!killFound)
                    Log(jobName + " wasn't found on this machine, so it couldn't be stopped. (Source:" + source + ")");
            }
        }

        /// <summary>
        /// Handles 'stop file:&lt;job name&gt;[:&lt;forced&gt;]'. Unlike kill and yield, it accepts
        /// commands from any source, including this machine, and it acts even while idle.
        /// </summary>
        public void action_stopRenderFile(string action, string source)
        {
            string[] split = action.Split(':');
            if (split.Length > 1)
            {
                string jobName = split[1];
                bool forced = false;
                try
                {
                    forced = bool.Parse(split[2]);
                }
                catch (Exception)
                {
                }
                bool stopFound = false;
                if (thisMachineIsRendering())
                    if (currentJob.getName().Equals(jobName, StringComparison.OrdinalIgnoreCase))
                    {//We are rendering this job
                        stopFound = true;
                        Log(string.Format("{0} was stopped (Forced: {1} Source: {2})", jobName,forced,source));
                        PrintToAEConsole("----------- " + (forced ? "Force-" : "") + "Stop Requested by " + source + " -----------");
                        // Only the current render is stopped. forced chooses a hard stop by
                        // passing aeSelfStop as false.
                        stopRender(cancelQueue: false, aeSelfStop: !forced);

                    }
                if (!stopFound)
                {//We are not rendering that job, so let's just add it to skip whenever it is received
                    // When another job, or no job, is rendering, the name is added to the skip
                    // list so that job is skipped when it is received.
                    setSkipRenders(new string[] { jobName }, false);

                    Log(jobName + " was set to skip (Source:" + source + ")");
                    stopFound = true;
                }
                if (!stopFound)
                    Log(jobName + " wasn't found on this machine, so it couldn't be stopped. (Source:" + source + ")");
            }
        }

        private void action_refreshRenderStatus(string action, string sourceMachine)
        {
        }

        /// <summary>
        /// Parses 'change render status:&lt;job&gt;:&lt;status&gt;:&lt;reason&gt;:&lt;send to
        /// local&gt;:&lt;delete on restart&gt;'. Trailing parts are optional. The two flags count
        /// as set only when they equal 'true' (ignoring case) after trimming, and a blank reason
        /// becomes null. For example, 'change render status:Shot_010:Paused::true' pauses Shot_010
        /// with no reason and forwards the change.
        /// </summary>
        private void action_changeRenderStatus(string action, string sourceMachine)
        {
            string[] split = action.Split(':');
            string jobName = null;
            string newStatusString = null;
            string reason = null;
            bool sendToLocalMachines = false;
            bool deleteOnRestart = false;
            if (split.Length > 1)
                jobName = split[1];
            if (split.Length > 2)
                newStatusString = split[2];
            if (split.Length > 3)
                reason = split[3];
            if (split.Length > 4)
                sendToLocalMachines = split[4].Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            if (split.Length > 5)
                deleteOnRestart = split[5].Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(reason))
                reason = null;

            // A remote request can never set 'Rendering'. Any other status is applied only if the
            // job exists, has a current status, and canChangeStatusTo accepts the new value.
            if (jobName != null && newStatusString != null && newStatusString != "Rendering")
            {
                RenderJob job = renderJobQueue.searchJobByName(jobName);
                if (job?.currentStatus != null)
                    if (job.canChangeStatusTo(newStatusString))
                    {
                        job.setStatus(newStatusString, reason, true);
                        // deleteTempFramesOnRestart is set on the status object after setStatus
                        // has run.
                        job.currentStatus.deleteTempFramesOnRestart = deleteOnRestart;
                    }

                // Forwarding happens even when the job was not found here or the change was
                // refused. It goes to every non-remote machine except this one, and the
                // delete-on-restart flag is not part of the forwarded call.
                if (sendToLocalMachines)
                {
                    foreach (RenderMachine rm in machineList.machines)
                        if (rm.isThisMachine)
                            continue;
                        else if (!rm.isRemote)
                            changeMultipleJobsStatusInMachine(new[] { jobName }, rm.Name, false, newStatusString, reason, false);
                }
            }
        }

        /// <summary>
        /// Packet form of the same change: fields are read directly instead of parsed, and there is
        /// no delete-on-restart flag.
        /// </summary>
        private void action_changeRenderStatus(JobStatusPacket packet)
        {
            string jobName = packet.jobName;
            string newStatusString = packet.status;
            string reason = packet.reason;
            bool sendToLocalMachines = packet.sendToLocalMachines;
                
            if (string.IsNullOrWhiteSpace(reason))
                reason = null;

            if (jobName != null && newStatusString != null && newStatusString != "Rendering")
            {
                RenderJob job = renderJobQueue.searchJobByName(jobName);
                if (job?.currentStatus != null)
                    if (job.canChangeStatusTo(newStatusString))
                        job.setStatus(newStatusString, reason, true);

                if (packet.sendToLocalMachines)
                {
                    foreach (RenderMachine rm in machineList.machines)
                        if (rm.isThisMachine)
                            continue;
                        else if (!rm.isRemote)
                            changeMultipleJobsStatusInMachine(new[] { jobName }, rm.Name, false, newStatusString, reason, false);
                }
            }
        }

        /// <summary>
        /// Measures the round-trip time to machine on port 8055 and stores it both on the machine
        /// and in settings. It returns an error string only for a null machine and null otherwise.
        /// This machine always gets 0, with no network call.
        /// </summary>
        internal string sendPing(RenderMachine machine)
        {
            if (machine == null)
                return "Internal error (Machine is null)";

            if (machine.isThisMachine)
            {
                machine.setPingMillis(0);//0 is normal for our machine
                return null;
            }
            int ping = LANTools.PingRoundtripWithIPValidation(machine.Name, machine.IP, TcpServer.Port);
            // lastPingSent is stamped after the first attempt, whether or not that attempt
            // succeeded.
            machine.lastPingSent = DateTime.Now;
            // A negative result means the first address failed, so LocalIP is tried. If that fails
            // too, the negative value is what gets stored.
            if (ping < 0)
                ping = LANTools.PingRoundtripWithIPValidation(machine.Name, machine.LocalIP, TcpServer.Port);
            machine.setPingMillis(ping);
            settings.savePing(machine.Name, ping);
            return null;
        }

        /// <summary>
        /// The three sound helpers differ only in the file name, which playSound resolves against
        /// the application base directory.
        /// </summary>
        public void playRenderFinishedSound()
        {
            playSound("Render Finished.wav");
        }

        public void playRenderErrorSound()
        {
            playSound("Render Error.wav");
        }

        public void playRenderWarningSound()
        {
            playSound("Render Warning.wav");
        }

        /// <summary>
        /// Does nothing when settings.playSounds is off. Otherwise the file is loaded and played on
        /// a new thread, so a missing or unreadable file is logged there and never reaches the
        /// caller.
        /// </summary>
        public void playSound(string filename)
        {
            if (!settings.playSounds) return;

            new Thread(() =>
            {
                string filepath = "";
                try
                {
                    // filepath is declared outside the try so the error message can name the file.
                    filepath = IO.FileInFolder(AppDomain.CurrentDomain.BaseDirectory, filename);
                    SoundPlayer player = new SoundPlayer(filepath);
                    player.PlaySync(); // Mono's Play() loads on the thread pool, where a missing file ends the process
                }
                catch (Exception E)
                {
                    Logger.LogError(E, "Playing sound '" + filepath + "'");
                }
            }).Start();

        }


        /// <summary>
        /// Applies the status lines received for machineName to its list entry and refreshes the
        /// UI; unknown names are ignored.
        /// </summary>
        private void command_updateMachineStatus(string machineName, string[] lines)
        {
            RenderMachine rm = machineList.getMachineByName(machineName);
            if (rm == null)
                return;
            rm.setFromRemoteLines(lines);
            updateMachineListInUI();
        }

        /// <summary>
        /// Scans the actions folder on one background thread. pendingActions is set before the
        /// alive check, so a call made while the worker is running makes it do another full pass
        /// instead of starting a second thread.
        /// </summary>
        private void checkForNewActionFiles()
        { //Looks for remote action files so that the renders can be controlled remotely
            lock (actionFileLock)
            {
                pendingActions = true;

                if (actionFileThread != null)
                    if (actionFileThread.IsAlive && !actionFileThreadEnding)
                        return;
                actionFileThreadEnding = false;
            }

            string folder = getActionsSubdir();
            if (folder == null)
                return;
            actionFileThread = new Thread(() =>
            {
                while (true)
                {
                    lock (actionFileLock)
                    {
                        if (!pendingActions)
                        {
                            actionFileThreadEnding = true;
                            break;
                        }
                        // Cleared at the start of each pass; a call during this pass sets it
                        // again, and the while loop repeats.
                        pendingActions = false;
                    }
                    try
                    {

                        // If the folder is gone, the worker ends; the next call starts a new
                        // thread.
                        if (!Directory.Exists(folder))
                            return;

                        List<string> actionFiles = Directory.GetFiles(folder, "action_*.rba").ToList();

                        if (debugRemoteActions && actionFiles.Count > 0)
                            Log(string.Format("Action Files Found: {0}", actionFiles.Count), debugMessage);

                        for (int n = 0; n < actionFiles.Count; n++)
                        {
                            try
                            {
                                string filepath = actionFiles[n];
                                DateTime creationDate = File.GetLastWriteTime(filepath);
                                // Files whose last write is earlier than lastActionTime and more
                                // than 2 days old are deleted and removed from the list. n-- keeps
                                // the index on the next file after Remove shifts the list down.
                                if (lastActionTime.CompareTo(creationDate) == 1)
                                {
                                    if ((DateTime.Now - creationDate).TotalDays > 2)
                                    {//ignore old stuff
                                        try
                                        {
                                            actionFiles.Remove(filepath);
                                            n--;
                                            if (debugRemoteActions)
                                                Log("Action File Deleted Because it's over 2 days old",
                                                    debugMessage);
                                            File.Delete(filepath);
                                        }
                                        catch (Exception E)
                                        {
                                            log.add(E, "checkForActionFiles(" + filepath + ")");
                                        }
                                    }
                                }
                            }
                            catch (IOException E)
                            {
                                log.add(E, "checkForActionFiles(...)");
                            }
                        }

                        // Sorted by last write time, so the files are executed in the order
                        // IO.SortFilesByLastWrite returns.
                        actionFiles = IO.SortFilesByLastWrite(actionFiles);
                        // Each file gets up to 5 attempts, 500 ms apart. showError passes true to
                        // executeIOCommandFile only when more than 5 files are waiting.
                        int fileTryCount = 5;
                        bool showError = actionFiles.Count > fileTryCount;
                        foreach (string actionFile in actionFiles)
                        {
                            for (int i = 0; i < fileTryCount; i++)
                            {
                                try
                                {
                                    if (debugRemoteActions)
                                        Log("Executing Command File " + actionFile, debugMessage);
                                    executeIOCommandFile(actionFile, showError);
                                    break;
                                }
                                catch (FileNotFoundException)
                                {
                                    // A missing file is not retried.
                                    break;
                                }
                                catch (Exception E)
                                {
                                    // Only the last failed attempt is logged, unless
                                    // debugRemoteActions is on, in which case every failure is
                                    // logged and the 500 ms pause is skipped.
                                    if (i == fileTryCount - 1 || debugRemoteActions)
                                        log.add(E, "Executing file " + actionFile); //show me
                                    else
                                        Thread.Sleep(500);
                                }
                            }
                        }
                    }
                    catch (Exception E)
                    {
                        // Any failure outside the per-file handlers ends the worker, even if
                        // pendingActions was set again.
                        Logger.Add(E, "Trying to execute actions");
                        return;
                    }
                }
            });

            // The thread starts after a 100 ms pause. The state check and the ThreadStateException
            // catch keep a second Start on the same thread object from escaping.
            Thread.Sleep(100);
            if (actionFileThread.ThreadState == ThreadState.Unstarted)
            {
                try
                {
                    actionFileThread.Start();
                }
                catch (ThreadStateException)
                {
                }
                catch (Exception E)
                {
                    log.add(E, "actionFileThread (Starting)", true, true);
                }
            }
        }

        /// <summary>
        /// Returns the actions subfolder of the work folder: null when no work folder is set, and
        /// an empty string when creating the folder throws. The folder is created only when its
        /// parent already exists.
        /// </summary>
        private string getActionsSubdir()
        {
            if (settings.workfolder == null)
                return null;
            // NormalizeDir is applied before and after the subfolder name is appended;
            // writeActionFile later appends file names by plain concatenation.
            string folder = IO.NormalizeDir(IO.NormalizeDir(settings.workfolder, '|') + SubfolderName_Actions, '|');

            try
            {
                if (!Directory.Exists(folder) && new DirectoryInfo(folder).Parent.Exists)
                    Directory.CreateDirectory(folder);
            }
            catch (Exception E)
            {
                log.add(E, "Error creating " + folder);
                return string.Empty;
            }
            return folder;
        }

        /// <summary>
        /// Writes lines into this machine's actions folder. Returns false when no work folder is
        /// configured or the write fails.
        /// </summary>
        private bool writeActionFile(string[] lines, bool ignoreFromDropbox = false)
        {
            string folder = getActionsSubdir();
            if (folder == null)
                return false;

            bool success = writeActionFile(folder, lines, ignoreFromDropbox);

            return success;
        }


        /// <summary>
        /// Writes lines as a new action file in folder. The folder must exist and end in a
        /// separator, because names are built by concatenation. The first free name is used:
        /// 'action_.rba', then 'action_0.rba', 'action_1.rba' and so on. For example, with
        /// 'action_.rba' and 'action_0.rba' present, the file becomes 'action_1.rba'.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] // two send-queue threads may write at once: each takes a name of its own
        public static bool writeActionFile(string folder, string[] lines, bool ignoreFromDropbox = false)
        {
            if (!Directory.Exists(folder))
                return false;

            string filename = folder + "action_.rba";

            for (int i = 0; i < 10000; i++)
            {
                if (!File.Exists(filename))
                    break;
                filename = folder + "action_" + i + ".rba";
            }

            try
            {
                File.WriteAllLines(filename, lines);
                // IO.OpenAccess and, when requested, IO.IgnoreDropboxPath are applied after
                // writing; a throw from either returns false even though the file already exists.
                IO.OpenAccess(filename);
                if (ignoreFromDropbox)
                    IO.IgnoreDropboxPath(filename);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Single-target wrapper over the list overload.
        /// </summary>
        internal CommandToSend createCommandToSend(RenderMachine targetMachine, CommandType type = CommandType.Legacy, string body = null, List<string> lines=null, SendMethods method = SendMethods.Auto)
        {
            return createCommandToSend(new List<RenderMachine>() { targetMachine }, type, body, lines, method);
        }

        /// <summary>
        /// Builds a packet for all targets that carries the full key of the active licence;
        /// targetMachine records the first target. The command is added to commandsPendingResponse
        /// under its packet ID. If that Add throws, for example on a repeated ID, the command is
        /// still returned, just not registered.
        /// </summary>
        internal CommandToSend createCommandToSend(List<RenderMachine> targetMachines, CommandType type = CommandType.Legacy, string body = null, List<string> lines=null, SendMethods method =SendMethods.Auto)
        {
            if (lines == null)
                lines = new List<string>();

            string activeKey = BossCommClient.GetFullKey(getActiveLicense());
            CommandPacket sendingPacket = CommandPacket.Create(targetMachines.ToArray(), body,lines.ToArray(),activeKey,type);

            CommandToSend result = new CommandToSend
            {
                targetMachines = targetMachines.ToArray(),
                packet = sendingPacket,
                method = method
            };

            if (targetMachines!=null)
                result.targetMachine = targetMachines[0];

            string ID = result?.packet?.id?.full;
            if (ID != null)
            {
                try
                {
                    commandsPendingResponse.Add(ID, result);
                }
                catch (Exception E) { }
            }

            return result;
        }

        /// <summary>
        /// Looks up the target by name and builds a Legacy command that uses TcpClient by default.
        /// An unknown name puts a null machine in the target list.
        /// </summary>
        internal CommandToSend createCommandToSend(string targetMachineName, List<string> lines = null, SendMethods method=SendMethods.TcpClient)
        {
            var targetMachine = machineList.getMachineByName(targetMachineName);
            return createCommandToSend(targetMachine,CommandType.Legacy, lines:lines, method: method);
        }

        /// <summary>
        /// Queues one command per target, each with its own packet. When targets is null, all
        /// machines from FilterMachines are used, optionally without this one.
        /// </summary>
        public void createAndSendCommand(string body, CommandType type, List<RenderMachine> targets = null, bool removeThisMachine = false)
        {
            if (targets == null)
                targets = machineList.FilterMachines(removeThisMachine: removeThisMachine);
            foreach (RenderMachine target in targets)
            {
                CommandToSend comm = createCommandToSend(target, type, body);
                addCommandToQueueAndSend(comm);
            }
        }

        /// <summary>
        /// Runs on the queue thread. It takes the head command, removes it, and sends it unless its
        /// stringout text equals the previous command's and less than 5 seconds have passed. After
        /// each item it sleeps SECS_BEFORE_DELETING. When the queue is empty or the app is exiting,
        /// it clears its own thread field.
        /// </summary>
        internal void processSendCommandQueue()
        {
            while (commandQueueHasWork())
            {
                CommandToSend c = null;
                lock (commandQueueLock)
                {
                    try
                    {
                        c = commandQueue[0];
                    }
                    catch (Exception E)
                    {
                        string m = E.Message;
                    }
                    try
                    {
                        commandQueue.Remove(c);
                    }
                    catch (Exception){}
                }
                string strout = c?.stringout();

                if((lastStrOut!=null)&&(strout!=null)&& (strout.Equals(lastStrOut)) && ((DateTime.Now-lastStrDate).TotalSeconds < 5))
                {
                }
                else
                {
                    string info = string.Empty;
                    try
                    {
                        info = c?.info();
                        // A send failure is logged with the command's info text and does not stop
                        // the queue.
                        sendCommandNow(c);
                    }
                    catch (Exception E)
                    {
                        LogError(E, "Sending command: " + info);
                    }
                }
                // Skipped duplicates also update lastStrDate. For example, identical commands
                // queued every 2 seconds keep being dropped after the first one is sent.
                lastStrOut = strout;
                lastStrDate = DateTime.Now;

                Thread.Sleep(SECS_BEFORE_DELETING);
            }
        }

        /// <summary>
        /// Reports whether the queue thread should take another command; when it should not, the
        /// thread clears its own field under the same lock that adding uses.
        /// </summary>
        private bool commandQueueHasWork()
        {
            lock (commandQueueLock)
            {
                if ((commandQueue.Count > 0) && (!Exiting))
                    return true;
                if (commandQueueProcessingThread == Thread.CurrentThread)
                    commandQueueProcessingThread = null;
                return false;
            }
        }

        /// <summary>
        /// Appends comm and starts a queue thread when no live queue thread is registered. A null
        /// command is ignored; any other
        /// failure is logged and rethrown.
        /// </summary>
        internal void addCommandToQueueAndSend(CommandToSend comm)
        {
            try
            {
                if (comm == null)
                    return;
                lock (commandQueueLock)
                {
                    commandQueue.Add(comm);

                    if ((commandQueueProcessingThread == null) || !commandQueueProcessingThread.IsAlive)
                    {
                        try
                        {
                            commandQueueProcessingThread = new Thread(processSendCommandQueue);
                            commandQueueProcessingThread.Start();
                        }
                        catch (ThreadStartException E)
                        {//Already running, doesn't matter
                            LogError(E, "Launching Thread for command queue processing (thread was already active)");
                        }
                        catch (Exception E)
                        {
                            LogError(E, "Launching Thread for command queue processing");
                        }
                    }
                }
            }
            catch (Exception E)
            {
                LogError(E, "Trying to add command to Send Queue");
                throw;
            }
        }

        /// <summary>
        /// Each call adds another subscription to the system power event.
        /// </summary>
        internal void addPowerModeChangeListener()
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged += powerModeChanged;
        }

        /// <summary>
        /// Suspend marks this machine offline. Every other mode recomputes the status and flags the
        /// machine files for refresh.
        /// </summary>
        void powerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            log.add("System Power Change: " + e.Mode.ToString());
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                setMachineStatus(RenderMachine.STATUS_OFFLINE, false, false, true);
            }
            else
            {
                autoSetMachineStatus(false);
                machineList.refreshMachineFiles = true;
            }
        }

        public FolderCache folderCache { get; set; }

        internal static FolderDictionary_SingleMachine FolderDictionaryAnyMachine
            => FolderDictionary.getDictionaryForAnyMachine();

        /// <summary>
        /// windows.dict lives in the machines subfolder when a work folder is set, and in the app
        /// folder when settings or the work folder is null.
        /// </summary>
        internal string FolderDictionaryFile
        {
            get
            {
                string fileName = "windows.dict";
                if (settings?.workfolder == null)
                    return IO.GetFilepathInAppFolder(fileName);

                return IO.FileInFolder(GetMachinesSubFolder(), fileName);
            }
        }

        internal RenderMachineList machineList { get; set; }

        private RenderJob currentJob { get; set; }
        internal RenderJobQueue renderJobQueue { get; set; }

        private DateTime lastActionTime { get; set; }
        private readonly object actionFileLock = new object();
        private bool actionFileThreadEnding;
        private readonly object commandQueueLock = new object();
        private DateTime lastCheckedMachineFiles { get; set; }
        private DateTime lastTimeSampleRender { get; set; }
        private DateTime lastCheckedFiles { get; set; }
        public DateTime lastUserInteraction { get; set; }

        private LicenseManager license { get; set; }

        /// <summary>
        /// Reads as 0, and ignores writes, while settings is null.
        /// </summary>
        private int threadManagementPolicy
        {
            get
            {
                if (settings != null)
                    return settings.threadManagementPolicy;
                return 0;
            }
            set { if (settings != null) settings.threadManagementPolicy = value; }
        }

        /// <summary>
        /// Null until machineList is set.
        /// </summary>
        public RenderMachine thisMachine => machineList?.thisMachine;

        /// <summary>
        /// Logs E immediately, then reports it on a background thread under
        /// 'Exceptions/&lt;url-friendly version&gt;/&lt;category&gt;', with the licence email as
        /// id. Failures reading the email or sending the report are logged and never reach the
        /// caller.
        /// </summary>
        internal void reportException(Exception E, string category)
        {
            Logger.Add(E, category, true, true);

            new Thread(() =>
            {
                try
                {
                    string email = null;
                    try
                    {
                        email = getActiveLicense()?.email;
                    }
                    catch (Exception e2)
                    {
                        Console.WriteLine(e2.Message);
                    }

                    WebLogSender wls = new WebLogSender();
                    wls.category = "Exceptions/" + WebTools.GetUrlFriendlyEmail(Info.Version) + "/" + category;
                    wls.type = E.Message ?? "";
                    wls.notifyAdmin = 1;
                    wls.id = email;
                    wls.content = E;

                    wls.Send();
                }
                catch (Exception E2)
                {
                    Logger.Add(E2, "Reporting Exception", true, true);

                }
            }).Start();
        }

        /// <summary>
        /// Shows the critical-error dialog at most once per run, guarded by criticalErrorShown. OK
        /// means restart and Cancel means close. If a newer version is known and the user accepts
        /// the update, the machine goes offline and checkUpdates runs, and the method returns
        /// without exiting. Otherwise the app exits with 'Restarting...' or 'Closing...'.
        /// </summary>
        internal void ShowUserCriticalError(Exception E, string message = null)
        {
            if (criticalErrorShown)
                return;
            criticalErrorShown = true;
            // The stack trace is shortened by replacing a fixed path prefix with a line break and
            // dashes.
            string stackTrace = E.StackTrace.Replace(@"K:\GitHub\Render-Boss\AE Render Control\", "\n---");

            // A message passed by the caller replaces the default text, which appends the
            // exception type, its message and the shortened trace.
            if (message == null)
                message = "Apologies, it looks like you found a new error.\n\nPress OK to attempt to restart Render Boss.\n\nIf the problem persists, you can reach us via the 'Contact Us' form or via email to support@vendor.example\n\nPlease attach a screenshot of this message to help us get a better idea of what happened and how to fix it:\n\n\n"
                          + E.GetType() + "\n"
                          + E.Message + "\n"
                          + stackTrace;
            bool restart = true;
            if (RenderBossUI.MsgBox(message, Info.Name + " " + Info.Version,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Error) != DialogResult.OK)
                restart = false;

            if (AppLatestVersion != null)
            {
                try
                {
                    // The update is offered only when CompareVersions returns 1 for the latest
                    // version against the running one.
                    if (Versioning.CompareVersions(AppLatestVersion.Version, Info.Version) == 1)
                    {
                        if (RenderBossUI.MsgBox(
                                "One last thing, you are currently running version " + Info.Version +
                                ". There is a newer version (" + AppLatestVersion.Version +
                                ") where this bug might be fixed already. It is recommended that you update to that version.\n\nWould you like to try to update right now?",
                                Info.Name,
                                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                        {
                            try
                            {
                                // Each step has its own catch, so a failed status change still
                                // lets the update be attempted. If checkUpdates throws, execution
                                // falls through to the exit below.
                                setMachineStatus(RenderMachine.STATUS_OFFLINE, true, true, true);
                            }
                            catch (Exception) {}

                            try
                            {
                                checkUpdates(false, true);
                                return;
                            }
                            catch (Exception) {}
                        }
                    }
                }
                catch (Exception) {}
            }
            // The ExitException carries the user's restart choice.
            ExitException er = new ExitException(E);
            er.restart = restart;

            if (restart)
                exit("Restarting...", false, true, true);
            else
                exit("Closing...", false, false, true);

            if (!criticalErrorShown)
                throw er;
        }

        /// <summary>
        /// Runs on the first start after a version change. It logs the change, resets the logger
        /// channels, waits 2 seconds, sends 'update app' to all machines, selects the proportional
        /// thread policy in the UI, and clears settings.versionChanged so it runs only once per
        /// version.
        /// </summary>
        private void onVersionChange()
        {
            Log("It's the first Time Running Version " + Info.Version);
            Logger.ResetChannels();
            Thread.Sleep(2000);
            sendActionToAllMachines("update app", true);
            UI.setThreadPolicyCombo(ThreadManagementPolicy.Current_Jobs_Proportional);
            settings.versionChanged = false;
        }
    }
}
