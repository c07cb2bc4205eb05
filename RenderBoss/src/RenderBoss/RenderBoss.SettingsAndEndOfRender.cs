/*
 * Handles two jobs for the RenderBoss partial class: applying option changes to the shared
 * settings and license objects, and the steps around the end of a render. Some methods work on the
 * data themselves: they send logs, run support actions read as JSON from fbErrorLog, and refresh
 * or open the HTML reports in the active report folder. The EndOfRender_ helpers all read and
 * write the shared currentJob. They log its outcome, count missing output files into its warning
 * lines, parse the After Effects console log into error counts, and build HTML notes and analysis
 * tables for reports. forceCurrentRenderToSkipped and executePostRenderAction close a job out,
 * either by abandoning it or by launching a user-configured program.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.PerformanceData;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;

namespace RenderBoss
{
    public partial class RenderBoss : SelfLogging 
    {
        /// <summary>
        /// Copies each tray, remote-permission and update flag straight into settings, one
        /// parameter per field, with no checks on the values.
        /// </summary>
        internal void updateSetting_MainOptions(bool minToTray, bool closeToTray, bool startOnTray, bool actions, bool noti, bool sett, bool system, bool updates, bool autoUpdate)
        {

            settings.minimizeToTray = minToTray;
            settings.closeToTray = closeToTray;
            settings.startOnTray = startOnTray;
            settings.acceptRemoteActions = actions;
            settings.acceptRemoteNotifications = noti;
            settings.acceptSettings = sett;
            settings.acceptSystemCommands = system;
            settings.acceptUpdates = updates;
            settings.autoUpdate = autoUpdate;

        }

        internal void updateSetting_ReportSettings(bool generate, bool useCustom, string folder)
        {
            settings.generateReports = generate;
            settings.useCustomReportsFolder = useCustom;
            // The folder is run through QuaviBex.IO.NormalizeDir before it is stored, so the
            // stored path can differ from the text the user typed.
            settings.customReportsFolder = QuaviBex.IO.NormalizeDir(folder,'|');
        }

        internal void updateSetting_RunOnStartup(bool run)
        {
            // Delegates entirely to settings.SetAppOnStartup, which applies the startup behaviour.
            settings.SetAppOnStartup(run);
        }
       
            internal void updateSetting_AllowToCloneLicense(bool allowed)
        {
            // Without a saved license the flag is silently dropped, so the choice only sticks once
            // license info exists.
            if (license?.savedLicense != null) license.savedLicense.allowCopies = allowed;
        }

        internal void updateSetting_AeInstallationSettings (string aePath, bool force)
        {
            // A null path leaves the stored installation path untouched, but the force flag is
            // still written and the settings are still copied to the render.
            if (aePath != null)
            { 
                // The text "(auto)", in any letter case and with surrounding spaces, is stored as
                // an empty path, e.g. " (AUTO) " becomes "".
                if (aePath.Trim().Equals("(auto)", StringComparison.OrdinalIgnoreCase)) settings.aeInstallationPath = "";
                else settings.aeInstallationPath = aePath;
            }
            settings.forceAeVersionPath = force;
            // Runs after both fields are set, so the render side receives the path and force flag
            // together.
            copyAeInstallationSettingsToRender();
        }

        internal void sendLogs(Func<String, string> onEnd = null)
        {
            License lic = license?.getActiveLicense();
            string name = lic?.name;
            string email = lic?.email;

            // All three values come from the active license; if any is missing, the user is told
            // and the method returns without starting a thread or calling onEnd.
            if (lic == null || name == null || email == null)
            {
                RenderBossUI.MsgBox("You need to enter license info to send your logs (we need to know who it's coming from).\n\nYou can still send a regular support request by going to the 'Help' menu, then click 'Contact Us'.", "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, 21, "sendLogs");
                return;
            }

            // Only one log upload runs at a time; a second request while the thread is alive
            // returns without any message.
            if (sendLogsThread != null) if (sendLogsThread.IsAlive) return;

            // The upload runs off the calling thread so the UI is not blocked while
            // SupportRequestSender sends the logs with the license key.
            sendLogsThread = new System.Threading.Thread(async () =>
            {
                SupportRequestSender sup = new SupportRequestSender("", this);
                bool sent = await sup.Send(name, email, null, lic?.key, null, true, null, true);
                string result = "The latest logs were sent. Thank you.";
                if (!sent) result = "Logs could not be sent. Check your connection or try using the 'Contact Us' button in the 'Help' menu.";
                // onEnd receives the user-facing result text and its return value is ignored. It
                // runs on the worker side, so a UI callback has to marshal to the UI thread
                // itself.
                if (onEnd != null) onEnd(result);
                // Clearing the field lets the next sendLogs call start a new upload.
                sendLogsThread = null;
            });
            sendLogsThread.Start();


        }

        
      

        private void checkSupportActions()
        {
            // Reads the remote record at fbErrorLog as dynamic JSON; fields with a leading
            // underscore drive the action.
            dynamic d = QuaviBex.WebTools.ReadJson(fbErrorLog);

            

            if (d == null) return;
            if (d._action == null) return;
            if (d._execute == null) return;
            // The action runs only when _execute is "y" (any case), and _execute is patched to "n"
            // afterwards so the same action does not run again on the next check.
            if (((string)d._execute).Equals("y", StringComparison.OrdinalIgnoreCase))
            {
                string action = (string)d._action;
                if (action.Equals("settings", StringComparison.OrdinalIgnoreCase))
                {
                    string payload = (string)d._settings;
                    // The settings payload arrives wrapped in quotes, which are trimmed before it
                    // is split on ';' into the legacy settings format.
                    payload = payload?.Trim('"');
                    if (payload != null)
                    {
                        string[] settings = payload.Split(';');
                        this.settings.load_legacy(settings);
                        // The machine list is refreshed because load_legacy can change settings
                        // that the list shows.
                        updateMachineListInUI();
                    }
                }
                // This is a separate if, not an else-if, so a "settings" action is also passed on
                // to executeAction after its payload is loaded.
                if(action.StartsWith("notification", StringComparison.OrdinalIgnoreCase))  executeNotification(action);
                else executeAction(action, string.Empty, null);

                if (fbErrorLog != null)
                {
                    // d is reused to hold the JSON text {"_execute":"n"}, which is then PATCHed to
                    // the same record.
                    d = Newtonsoft.Json.JsonConvert.SerializeObject(new {_execute="n"});

                    QuaviBex.WebTools.Patch(fbErrorLog, d);
                }
            }
        }

        internal void updateReports()
        {

            // Reports live next to the work folder, so nothing happens without an existing work
            // folder.
            if (settings?.workfolderInfo == null) return;
            if (!settings.workfolderInfo.Exists) return;

            

            string reportFolder = settings.getActiveReportFolder();
            if (!String.IsNullOrEmpty(reportFolder))
            {
                try
                {
                    // Creation failures are swallowed here; the Directory.Exists check below is
                    // what decides whether to carry on.
                    Directory.CreateDirectory(reportFolder);
                }catch(Exception)
                {
                    
                }
            }
            // Directory.Exists returns false for a null or empty path, so a missing report folder
            // setting also ends the update here.
            if (!Directory.Exists( reportFolder )) return;

            var renderList = new List<String>();
            // The queue handed to reports is always a new empty list before reports.update() runs.
            reports.renderQueue = renderList;

            reports.update();
        }

        internal void openReports()
        {
            
            try
            {
                string reportFile = QuaviBex.IO.FileInFolder(settings.getActiveReportFolder(), "index.html");
                // Only an existing index.html in the active report folder is opened with the
                // system handler; otherwise the path is logged, and any exception is swallowed.
                if (File.Exists(reportFile))  QuaviBex.IO.OpenWithSystem(reportFile);
                else Log("Reports File doesn't exist: " + reportFile);
            }catch(Exception)
            {
                
            }
        }

        private void EndOfRender_Log(bool forcedExit)
        {
            // Each log line uses the renderFinish print category, so the end-of-render summary is
            // grouped in the log.
            log.add("RENDER FINISHED: '" + currentJob.getName() + "'", Logger.print_renderFinish);
            log.add( String.Format("- AE Executed: {0} ({1})", currentJob.aeExecuted, currentJob.bossInfoLocal.aeExeInUse), Logger.print_renderFinish);
            log.add("- forcedExit: " + forcedExit, Logger.print_renderFinish);
            log.add("- Current render stopped: " + currentJob.stopped, Logger.print_renderFinish);
            log.add("- Main Thread Active: " + RenderThreadManager.IsProcessActive(threadManager.getMainRenderThread()), Logger.print_renderFinish);
            log.add("- Is Last Machine Rendering: " + currentJob.isLastMachineRendering);

        }

        private void EndOfRender_AddNotesForReport()
        {
            // Builds renderNotes as an HTML fragment for the job report, picking the text by
            // whether the .aep file was found.
            currentJob.renderNotes = "<p>";
            if (currentJob.aepFileExists)
            {
                // The machine names are compared case-insensitively against the job's source
                // machine to choose which renderer-problem message is used.
                if (currentJob.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    currentJob.renderNotes += "There was a problem running the After Effects renderer. Make sure this computer has installed the same version of After Effects as in the machine that sent the render ("+currentJob.bossInfoLocal.sourceMachine+").";
                }else currentJob.renderNotes += "There was a problem running the After Effects renderer. Make sure it's properly installed and updated.";
                
            }
            else
            {
                currentJob.renderNotes = "The After Effects project file was not found ("+currentJob.bossInfoLocal.aepFilepath+"). Here are the most common causes of this error:<br/>";
                // Remote renders get extra sync and folder-matching advice before the general
                // causes that apply to every missing-file case.
                if (currentJob.isRemoteRender) {
                    currentJob.renderNotes += "<br/>   -The file from a remote computer (in this case " + currentJob.bossInfoLocal.sourceMachine + ") could not be matched in the local network. Here's what you can do:";
                    currentJob.renderNotes += "<br/>             -Make sure your syncing app (Dropbox, Google Drive, Resilio Sync, etc) is on for both the Work Folder and the folder where your media and project is (if they're different)";
                    currentJob.renderNotes += "<br/>             -Make sure you're not syncing other files. "+Info.Name+" automatically waits accordingly to the size of the file and the speed of your connection, but if the syncing app is too busy, it might not be enough time. Wait until all your files are synced before sending new renders.";
                    currentJob.renderNotes += "<br/>             -Make sure the folder structures match. "+Info.Name+" automatically looks for a match to the aep sent from your remote computer based on the drives you have connected and folders you've used in the past to render. If that's not working you can try specifying the matching folders in the After Effects extension, before sending the render. For example if in your remote computer your projects are in D:\\Projects but at home they are in \\server\\Projects, you can input those two folders and "+Info.Name+" will look there first.";
                    currentJob.renderNotes += "<br/>             -Make sure your syncing app is placing the files on a folder accessible by this machine (and all the others you want to use to render).";
                    currentJob.renderNotes += "<br/><br/>   -Other common causes not related to remote rendering could be:";
                }
                currentJob.renderNotes += "<br/>        -The file is not accessible to this machine on the network. Make sure the After Effects project is saved in a Network Folder that this machine has access and permissions to read.";
                currentJob.renderNotes += "<br/>        -Make sure the file is not being deleted by an external application. This is less common, but sometimes syncing apps, backup apps, etc. Can change file names and even delete files automatically.";
                
                
            }
            currentJob.renderNotes += "</p>";

            // When a stopped job has missing effects, renderNotes is replaced by a heading and a
            // list of those effects. The Contains check prevents adding the heading twice.
            if (currentJob.stopped && currentJob.missingEffects.Count>0)
                if (!currentJob.renderNotes.Contains("<h3>Missing Effects:</h3>"))
                {
                    currentJob.renderNotes = "<h3>Missing Effects:</h3>";
                    currentJob.renderNotes += "<ul>";
                    // Effect names are passed through RemoveNonAlphanumericAndSymbols before they
                    // are inserted into the HTML list.
                    foreach (AEEffect fx in currentJob.missingEffects) currentJob.renderNotes += "<li>" + QuaviBex.TextTools.RemoveNonAlphanumericAndSymbols(fx.name);
                    currentJob.renderNotes += "</ul>";
                }
        }

        private OutputFileCountResult EndOfRender_CountMissingFiles( bool addWarning = true)
        {

            // The count is taken fresh from the job's output files; a null result is logged and
            // returned as null, so callers must handle null.
            OutputFileCountResult fileResults = currentJob.countUnfinishedFrames(false);
            

            if (fileResults == null)
            {
                log.add("ERROR OutputFileResults is null", Logger.print_renderFinish);
                return null;
            }
            else
            {
                // For example, 100 expected frames with 97 found gives 3 missing frames.
                long framesMissing = fileResults.totalFrames-fileResults.framesFound;
                int videosMissing = 0;
                
                if (fileResults?.videosMissing != null)
                {
                    videosMissing = fileResults.videosMissing.Count;
                    // videosFound is only filled in when a missing-video list exists, as
                    // totalVideos minus the missing count, e.g. 4 − 1 = 3.
                    fileResults.videosFound = fileResults.totalVideos - videosMissing;
                }
                
                // Missing videos only count when finalVideoProcessing is 0. With final processing
                // on, 2 missing videos and 0 missing frames produce no warning.
                if(framesMissing>0 || (currentJob.bossInfoLocal.finalVideoProcessing==0 && videosMissing>0))
                {
                    string msg = String.Format("Files missing - Frames: {0}  Videos: {1}", framesMissing, videosMissing);
                    log.add( String.Format("WARNING: {0} - Attached to render log: {1}", msg, addWarning));

                    // The warning is always logged, but it is added to the job's linesWithWarnings
                    // only when addWarning is true.
                    if (addWarning)
                    {
                        if (videosMissing>0)
                        {
                            foreach (AERenderOutput rm in fileResults.videosMissing) currentJob.linesWithWarnings.Add("Missing Video File: " + rm.filepath);
                        }
                        if(framesMissing>0) currentJob.linesWithWarnings.Add(String.Format("Missing Frames: {0}", framesMissing));
                    }
                }
                return fileResults;
                
            }

            
        }

        private void EndOfRender_ParseErrors()
        {
            // Either single-error phrase sets the count to exactly 1, and the plural "logged N
            // errors" pattern is then not checked. Regex.IsMatch throws on a null input, so
            // aeConsoleLog must be set before this runs.
            if (
                Regex.IsMatch(currentJob.aeConsoleLog, "logged one error", RegexOptions.IgnoreCase)
                || Regex.IsMatch(currentJob.aeConsoleLog, "After Effects error:", RegexOptions.IgnoreCase)
            )
            {
                currentJob.outputAnalysis.errorsReportedByAe = 1;
            }
            else
            {
                var matches = Regex.Match(currentJob.aeConsoleLog, "logged \\d+ errors", RegexOptions.IgnoreCase);
                if (matches.Success)
                {
                    try
                    {
                        // The number is the second space-separated word of the match, e.g. "logged
                        // 3 errors" splits into logged, 3, errors and gives 3; a parse failure is
                        // only logged.
                        currentJob.outputAnalysis.errorsReportedByAe = int.Parse(matches.Value.Split(' ')[1]);
                    }
                    catch (Exception)
                    {
                        log.add("Couldn't parse number from match " + matches.Value);
                    }
                }

            }

            // softErrors is true if the console log contains any one of these file-related
            // messages, and false otherwise.
            currentJob.softErrors = (currentJob.aeConsoleLog.Contains("Unable to delete existing file") || currentJob.aeConsoleLog.Contains(".aecache.tmp' could not be found") || currentJob.aeConsoleLog.Contains(".aecache'") || currentJob.aeConsoleLog.Contains("' could not be found."));

        }

        private void EndOfRender_AddAnalysisDetailsHtml(RenderJob currentRender)
        {

            if (currentRender == null) return;

            // The duration is whole seconds between start and finish minus 12. For example, a
            // 300-second render gives 288, which is then turned into readable text with 2 units.
            long renderDuration = (long)(currentRender.getTimeFinished() - currentRender.getTimeStarted()).TotalSeconds - 12;
            string renderDurationReadable = "";
            // A result of zero or less leaves the Render Time cell empty and logs the raw times
            // instead.
            if (renderDuration > 0) renderDurationReadable = QuaviBex.DateTimeTools.SecondsToHumanReadable(renderDuration, 2);
            else log.add("Render Duration: " + renderDuration+"  "+currentRender.getTimeFinished() +" - " + currentRender.getTimeStarted());

            // The machine list always starts with this machine as plain text, followed by a link
            // for every other machine rendering the same file.
            string otherMachines = Environment.MachineName+"<br/>";
            if (currentRender != null)
            {
                List<RenderJobStatus> allJobs = currentRender.getAllMachinesUsingFile(true);
                foreach (RenderJobStatus job in allJobs)
                {
                    if (!job.machineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        string remoteJobReport = ReportManager.GetJobFilename(currentRender, job.timeStarted) + ".html";
                        // Each link points to that machine's job report, one folder up under its
                        // lower-cased machine name, named from ReportManager.GetJobFilename plus
                        // ".html", and URL-encoded.
                        remoteJobReport = job.machineName.ToLower() + "/" + remoteJobReport;
                        remoteJobReport = QuaviBex.TextTools.UrlEncode(remoteJobReport);
                        otherMachines += "<a href =\"../" + remoteJobReport + "\">" + job.machineName + "</a><br/>";
                    }
                }
            }
            
            
            // Writes a one-row table (source machine, render machines, time added, time finished,
            // render time) into the job's analysisHtml list.
            currentRender.analysisHtml.Add("<table><tr><td><strong>Source Machine<strong></td><td><strong>Render Machine(s)<strong></td><td><strong>Time Added<strong></td><td><strong>Time Finished<strong></td><td><strong>Render Time<strong></td></tr>");
            // The source-machine cell links to a rendernode_ page built from
            // ThisMachineName(true), while its text shows the capitalized source machine.
            currentRender.analysisHtml.Add(" <tr><td><a href=\"../rendernode_" + QuaviBex.TextTools.UrlEncode(QuaviBex.Tools.ThisMachineName(true)) + ".html\">" + QuaviBex.TextTools.Capitalize(currentRender.bossInfoLocal.sourceMachine) + "</a></td><td>"+otherMachines+"</td><td>"+ currentRender.getTimeAdded() +"</td><td>"+ currentRender.getTimeFinished() + "</td><td>"+ renderDurationReadable + "</td></tr>");
            currentRender.analysisHtml.Add(" </table>");
            

        }

        private void EndOfRender_ProcessStats()
        {
        }

        internal void forceCurrentRenderToSkipped(string reason)
        {
            if (currentJob == null) return;
            Log("Force-Skipping "+ currentJob.getName() +" ("+reason+")" );

            // Render threads are killed first, so nothing is still writing to the job while its
            // state and the UI are reset below.
            threadManager.killAllThreads(true);
            currentJob.aeExecuted = false;
            currentJob.releaseVideoDistributor();
            currentJob.resetCompletionMarkers();
            currentJob.aeConsoleLog = string.Empty;
            thisMachine.StatusUI = null;
            thisMachine.ShortStatusUI = null;
            UI.ProgressBarValue = 0;
            UI.setStopButtonsEnabled(false);
            UI.setCurrentThreadsText ("");
            UI.setCurrentRenderTargetText("");
            UI.setThreadButtonsEnabled(false);
            UI.showCurrentOrInitialThreadButtonPanel(false);
            UI.setOutputLabel("");
            setUIStatusLabel( currentJob.getName() + " Finished.");
            // The job is marked Skipped with the reason, then flagged forcedToSkip, and then asked
            // to renegotiate its videos.
            currentJob.setStatus("Skipped", reason);

            currentJob.forcedToSkip = true;

            currentJob.sendActionRenegotiateVideos();

            // The console clear and the machine-status update run on a separate thread after a
            // 2000 ms pause, so the caller returns immediately.
            new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(2000);
                UI.ClearAEConsole();
                autoSetMachineStatus(false, false, false);
            }).Start();
        }


        internal void executePostRenderAction()
        {
            string executable = settings?.executeAfterRender;
            // Nothing runs unless a post-render executable is configured; the arguments are only
            // set when they are non-blank.
            if(!string.IsNullOrWhiteSpace(executable))
                try
                {
                    Process p = new Process();
                    p.StartInfo.FileName = executable;
                    if(!string.IsNullOrWhiteSpace(settings?.executeAfterRenderArgs)) p.StartInfo.Arguments = settings.executeAfterRenderArgs;
                    Log("Executing Post-Render Action: " + executable + " Args: " + settings.executeAfterRenderArgs);
                    // The process is started without waiting for it to exit, and any start failure
                    // is logged under "Post-Render Action" instead of being thrown.
                    p.Start();
                }
                catch(Exception x)
                {
                    Logger.LogError(x, "Post-Render Action");
                }
        }
        
        

    }
}
