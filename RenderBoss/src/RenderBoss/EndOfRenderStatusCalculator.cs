/*
 * Works out the final outcome of one render job on this machine and packages it as an
 * EndOfRenderResult with a status, a reason, a sound action and an optional notification.
 * calculateAll is the entry point. It runs calculateBasicStatus, which tries the checks in a fixed
 * priority and returns the first non-null result: errors, then warnings (these two only while the
 * job is not stopped), then stopped, then no machines for video conversion, and finally success.
 * Every check reads the shared RenderJob. parseErrorText and parseWarningText pull a one-line
 * message out of its AE console log. calculateAll then addresses any notification to the source
 * machine, attaches a report link and may hold the notification back.
 */
using System;
using System.IO;
using System.Linq;
using QuaviBex;

namespace RenderBoss
{
    internal class EndOfRenderStatusCalculator : SelfLogging
    {
        /// <summary>
        /// The job whose counters, flags and console log every check reads;
        /// checkIfNoMachinesForVideo also writes two of its flags.
        /// </summary>
        private RenderJob render;

        internal EndOfRenderStatusCalculator(RenderJob render)
        {
            this.render = render;
        }

        private EndOfRenderResult checkForErrors()
        {
            var isLastMachineWithSameSettings = render.isLastMachineRendering;
            // Errors come from either source: error lines found in the console output or errors
            // counted by the output analysis.
            var hasErrors = render.linesWithErrors.Count > 0 || render.outputAnalysis.errorsReportedByAe > 0;
            // True when the job's softErrors flag is false, so a job without soft errors is judged
            // like the last machine.
            var hadSoftErrors = !render.softErrors;
            var didntExecute = !render.aeExecuted;

            // & binds tighter than |, so this reads ((last machine or no soft errors) and has
            // errors) or AE did not run. For example, AE ran with 2 errors on a machine that is
            // not last and softErrors set gives (false | false) & true | false, which is false, so
            // no error is reported here.
            if ((isLastMachineWithSameSettings | hadSoftErrors) & hasErrors | didntExecute)
            {
                EndOfRenderResult result = new EndOfRenderResult("Error");
                result.soundAction = "play render error sound";

                // The notification object exists only when error notifications are enabled; later
                // branches fill it in only if it is non-null.
                if (render.bossInfoLocal.notifyErrors)
                    result.notification = new NotificationInfo();

                if (render.aeExecuted)
                {
                    // The larger of the two error counts decides the wording: 3 error lines with 1
                    // analysis error gives "Render had 3 errors", while exactly 1 error is blamed
                    // on unsynced media when offline media files exist.
                    var errorsStr = Math.Max(render.linesWithErrors.Count, render.outputAnalysis.errorsReportedByAe);
                    if (errorsStr > 1)
                        result.reason = $"Render had {errorsStr} errors";

                    else if (errorsStr == 1)
                    {
                        if (render.hasOfflineMediaFiles)
                            result.reason = $"Media not synced. Make sure all the media is synced as Local and downloaded";
                        else
                            result.reason = $"Render had an error";
                    }
                    else
                        result.reason = "";

                    Log($"Error Lines: {render.linesWithErrors.Count}  Frame File Errors:{render.outputAnalysis.errorsReportedByAe}", null);

                    // An outdated AE install overrides the reason chosen above and always builds a
                    // fresh notification aimed at the original job's source machine, even when
                    // error notifications are off.
                    if (render.aeInstallationIsTooOld)
                    {
                        result.reason = "After Effects installed is older than the version used to create the job.";
                        result.notification = new NotificationInfo(){
                                   message = "After Effects version is older than the one used to create the job. Please update AE and try again.",
                                    target = render.bossInfoOriginal.sourceMachine,
                                    title = $"Render Stopped in  '{Tools.ThisMachineName(false)}'"
                        };
                    }
                    else if (result.notification != null)
                    {
                        // Error notifications use icon 3, and warning notifications in
                        // checkForWarnings use icon 2.
                        result.notification.icon = 3;

                        var errorStr = parseErrorText();

                        // When no error text can be pulled from the console log, the message falls
                        // back to a generic line that points to the report.
                        if (string.IsNullOrWhiteSpace(errorStr))
                        {
                            result.notification.title = Environment.MachineName;
                            result.notification.message = $"AE produced error(s) rendering {render.getPrettyName()}. See the report for more info.";
                        }
                        else
                        {
                            result.notification.title = $"Error - {render.getPrettyName()}";
                            result.notification.message = errorStr;
                        }
                    }
                }
                else
                {
                    // AE did not run at all. The reason text depends on whether scripts can read
                    // and write in AE: if they can, the installation path is suspected, and
                    // otherwise the preference checkbox is.
                    result.reason = "AE could not execute. Make sure 'Allow Script to Write Files and Access Network' is enabled in After Effects Preferences";
                    if (render.scriptsCanReadWriteInAE)
                        result.reason += "If AE is not installed in the default folder, try entering the installation path into Options -> Renders -> After Effects Installation";
                    else
                    {
                        float aeVersion = 0;
                        // A version string that does not parse leaves aeVersion at 0, which
                        // selects the "General" page. "17.0" selects "Scripting & Expressions",
                        // and "16.1" selects "General".
                        float.TryParse(render.bossInfoLocal.aeVersion, out aeVersion);
                        var checkboxStr = "Make sure 'Allow Scripts to Write Files and Access Network' is checked in After Effects Preferences -> ";
                        if (aeVersion >= 17.0f)
                            checkboxStr += "Scripting & Expressions";
                        else
                            checkboxStr += "General";

                        result.reason += checkboxStr;
                    }

                    if (result.notification != null)
                    {
                        result.notification.title = render.getPrettyName();

                        // With the project file present, the failure is blamed on AE itself.
                        // Otherwise the message depends on whether the render is remote and on
                        // whether this machine is the job's source.
                        if (render.aepFileExists)
                        {
                            result.notification.message = $"{Environment.MachineName} couldn't start After Effects. Make sure the correct version is installed or try restarting the machine.";
                        }
                        else
                        {
                            if (render.isRemoteRender)
                                result.notification.message = $"{Environment.MachineName} couldn't find the After Effects Project. Make sure it's syncing correctly.";
                            else
                            {
                                if (render.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                                    result.notification.message = $"Couldn't find the After Effects Project. Make sure it wasn't deleted by another app.";
                                else
                                    result.notification.message = $"{Environment.MachineName}  couldn't find the After Effects Project. Make sure it has access to it.";
                            }
                        }
                    }
                }

                Log($"Status set to Error. Error Lines:{render.linesWithErrors.Count} Errors:{render.outputAnalysis.errorsReportedByAe} AE Executed:{render.aeExecuted} Soft Errors:{render.softErrors} Last Machine Rendering:{render.isLastMachineRendering}", null);
                return result;
            }
            return null;
        }

        private EndOfRenderResult checkForWarnings()
        {
            // Contains is case-sensitive here, so only upper-case "WARNING" counts as a console
            // warning.
            var hasUnexpectedWarnings = render.aeConsoleLog.Contains("WARNING");
            if (hasUnexpectedWarnings)
            {
                // A warning that appears before the last "aerender version" banner belongs to an
                // earlier run in the log and is not counted.
                var lastWarningIndex = render.aeConsoleLog.LastIndexOf("WARNING");
                var lastAErenderIndex = render.aeConsoleLog.LastIndexOf("aerender version");
                if (lastWarningIndex < lastAErenderIndex)
                    hasUnexpectedWarnings = false;
            }
            
            int outputAnalysisWarnings = 0;
            // Any exception while reading the analysis results leaves the frame-warning count at
            // 0.
            try
            {
                outputAnalysisWarnings = render.outputAnalysis.results.framesWithWarnings.Count;
            }
            catch (Exception e) { }

            int lineWarnings = 0;
            try
            {
                // Any exception while reading the line warnings also leaves that count at 0.
                lineWarnings = render.linesWithWarnings.Count;
            }
            catch (Exception e) { }


            // Warning lines or frames with warnings always make a Warning. Console warnings count
            // only when softErrors is false and the log is not showing the proxy out-of-sync
            // message while FramesMM is above 0.
            if (lineWarnings > 0 || outputAnalysisWarnings > 0 || (hasUnexpectedWarnings && !render.softErrors 
                                                                                          && (render.isLastMachineRendering  || !render.softErrors) &&
                                                                                          !(render.aeConsoleLog.Contains("Current work area settings will cause the proxy to be out of sync with the original.") && render.FramesMM > 0)
                                                                   ))
            {
                // The applyToAllMachines value given here is replaced in calculateAll by the same
                // isLastMachineRendering value.
                EndOfRenderResult status = new EndOfRenderResult("Warning", null, render.isLastMachineRendering);
                status.soundAction = "play render warning sound";

                if (render.bossInfoLocal.notifyErrors)
                {
                    // The warning text is parsed only when a notification will carry it.
                    var warningStr = parseWarningText();
                    status.notification = new NotificationInfo();

                    if (string.IsNullOrWhiteSpace(warningStr))
                    {
                        status.notification.title = Environment.MachineName;
                        status.notification.message = $"Warning(s) produced rendering {render.getPrettyName()}. See the report for more info.";
                    }
                    else
                    {
                        status.notification.title = $"Finished with Warnings";
                        // With parsed text, the message reads "<pretty name> | <warning text>".
                        status.notification.message = $"{render.getPrettyName()} | {warningStr}";
                    }
                    status.notification.icon = 2;
                }
                return status;
            }
            return null;
        }

        private EndOfRenderResult checkStopped()
        {
            if (render.stopped)
            {
                // Reached only for jobs flagged stopped; checkIfNoMachinesForVideo may set that
                // flag only after this check has run.
                Log($"Settings Status as Stopped (1) Stopped: {render.stopped}  Errors: {render.outputAnalysis.errorsReportedByAe}", null);

                EndOfRenderResult result = new EndOfRenderResult("Stopped");

                // A missing-asset reason is added only when the user did not stop the job and the
                // short asset list is not blank.
                if (render.isMissingAssets() && !render.stoppedByUser)
                {
                    var missingAssets = render.getShortMissingAssetList(false);
                    if (!string.IsNullOrWhiteSpace(missingAssets))
                        result.reason = $"Missing {missingAssets}";
                }

                if (render.bossInfoLocal.notifyErrors || render.bossInfoLocal.notifyErrors)
                {
                    result.notification = new NotificationInfo();
                    result.notification.title = Environment.MachineName + " Stopped";
                    // The plain pretty-name message is used unless effects are missing and the job
                    // is set to stop on missing effects.
                    if (render.missingEffects.Count == 0 || !render.bossInfoLocal.stopOnMissingEffects)
                    {
                        result.notification.message = render.getPrettyName() ?? "";
                    }
                    else
                    {
                        if (render.isLastMachineRendering)
                        {
                            result.notification.message = $"{render.missingEffects.Count} missing effect(s) for {render.getPrettyName()}";
                            // Only the last machine plays the error sound for missing effects, and
                            // never for a stop the user asked for. Other machines keep soundAction
                            // null.
                            if (!render.stoppedByUser)
                                result.soundAction = "play render error sound";
                        }
                        else
                        {
                            result.notification.message = $"{render.missingEffects.Count} missing effect(s)";
                            if (render.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                                result.notification.title = "This Machine Stopped";
                        }
                    }
                }
                return result;
            }
            return null;
        }

        private EndOfRenderResult checkIfNoMachinesForVideo()
        {
            // On the last machine, frames that finished (FramesMM above 0) with outputs expected
            // but no video distributor results mark the job as having no conversion machines and
            // as stopped.
            if (render.isLastMachineRendering)
                if (render?.videoDistributor?.allResults != null && render.FramesMM > 0)
                    if (render.videoDistributor.allResults.Length == 0 && render.bossInfoLocal.outputCount > 0)
                    { 
                        {
                            render.noMachinesForVideoConversion = true;
                            render.stopped = true;
                        }
                    }

            if (render.noMachinesForVideoConversion)
            {
                // A Stopped result is built only when the analysis found no videos; if a video
                // already exists, this check gives way to success.
                if (render.outputAnalysis.results.videosFound == 0)
                {
                    EndOfRenderResult result = new EndOfRenderResult("Stopped");
                    result.reason = "No machines for video conversion";
                    // This reads videoDistributor.allResults even when the flag was set before
                    // this call.
                    Log($"No machine available for frames. All Results: {render.videoDistributor.allResults.Length}  Output Count:{render.bossInfoLocal.outputCount}", null);

                    result.notification = new NotificationInfo();
                    result.notification.title = "Render Stopped";
                    result.notification.message = "Frames finished but no machines were available to create the final video. Set at least one to 'Always' or 'When Needed' and try again.";
                    result.notification.icon = 2;
                    result.soundAction = "play render error sound";
                    return result;
                }
            }
            return null;
        }

        private EndOfRenderResult getSuccessResult()
        {
            EndOfRenderResult result = new EndOfRenderResult("Success");
            var isSource = render.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            // A success notification goes out only when render-done notices are enabled and this
            // is the last machine; otherwise the result has no notification and no sound.
            if (render.bossInfoLocal.notifyRenderDone)
                if (render.isLastMachineRendering)
                {
                    NotificationInfo ni = new NotificationInfo();
                    ni.title = "Render Finished";
                    // Any finalVideoProcessing value above 0 changes the title to say the render
                    // went to Adobe Media Encoder.
                    if (render.bossInfoLocal.finalVideoProcessing > 0)
                        ni.title = "Render sent to Adobe Media Encoder.";
                    ni.message = render.getPrettyName();
                    result.soundAction = "play render finished sound";
                    result.notification = ni;
                }
            return result;
        }

        private string parseErrorText()
        {
            var errorErrStr = string.Empty;
            string prefix = "error:";
            // The search for "error:" ignores case. If it is not found, or it sits at the very end
            // of the trimmed log, the search falls back to the bare word "error".
            var index = render.aeConsoleLog.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (index < 0 || !(index + prefix.Length < render.aeConsoleLog.Trim().Length))
            {
                prefix = "error";
                index = render.aeConsoleLog.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            }

            if (index != -1)
                if (index + prefix.Length < render.aeConsoleLog.Length)
                {
                    // The message runs from just after the prefix to the next Environment.NewLine.
                    // For a log line "Error: Missing footage" followed by a newline, the result is
                    // "Missing footage". With no newline after it, the string stays empty.
                    var errorEnd = render.aeConsoleLog.IndexOf(Environment.NewLine, index);
                    if (errorEnd != -1)
                        errorErrStr = render.aeConsoleLog.Substring(index + prefix.Length, errorEnd - (index + prefix.Length)).Trim();
                    errorErrStr = errorErrStr.RemoveNonAlphanumericAndSymbols();
                }
            return errorErrStr;
        }

        private string parseWarningText()
        {
            string warningWarnStr = "";
            string prefix = "WARNING:";

            // Only the last "WARNING:" in the log is used, matched ignoring case, and only if it
            // comes after the last "aerender version" banner. A log with no banner gives -1, which
            // passes that test.
            int index = render.aeConsoleLog.LastIndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            int lastAErenderIndex = render.aeConsoleLog.LastIndexOf("aerender version");

            if (index != -1)
                if (index + prefix.Length < render.aeConsoleLog.Length)
                {
                    if (lastAErenderIndex < index)
                    {
                        var progressIndex = render.aeConsoleLog.IndexOf("PROGRESS", index);
                        var warningEnd = render.aeConsoleLog.IndexOf("---", index);
                        if (warningEnd < progressIndex && warningEnd > 0)
                            progressIndex = warningEnd;

                        if (progressIndex == -1)
                            progressIndex = render.aeConsoleLog.IndexOf('\u0001', index);

                        if (progressIndex == -1)
                            progressIndex = render.aeConsoleLog.IndexOf(Environment.NewLine, index);

                        if (progressIndex == -1)
                            progressIndex = render.aeConsoleLog.Length-1;

                        if (progressIndex != -1 && progressIndex < render.aeConsoleLog.Length)
                            warningWarnStr = render.aeConsoleLog.Substring(index, progressIndex - index);
                        if (warningWarnStr.Trim().Length > prefix.Length)
                            warningWarnStr = warningWarnStr.Substring(prefix.Length).Trim();
                        warningWarnStr = warningWarnStr.Replace("Grouped_Message_", "");
                        // The text is then passed through the ReplaceNonAlphanumericAndSymbols and
                        // Capitalize extensions before it is logged and returned.
                        warningWarnStr = warningWarnStr.ReplaceNonAlphanumericAndSymbols("", false).Capitalize(false);
                        Log(@"ErrorWarStr: " + warningWarnStr, null);
                    }
                }
            return warningWarnStr;
        }

        private EndOfRenderResult calculateBasicStatus()
        {
            Log("Calculating Final Render Status...", null);
            EndOfRenderResult result = null;
            // Error and warning checks are skipped for stopped jobs, so a stopped job always
            // reaches checkStopped.
            if (!render.stopped)
            {
                try
                {
                    // The output analysis runs only when it has no results yet. Any exception from
                    // it is logged at debug level, and the status is still calculated.
                    if (render.outputAnalysis.results == null)
                        render.outputAnalysis.analyze(0, -1, null, false, false, false, false, false, -1L, -1);
                }
                catch (Exception) { this.LogDebug("Calculating Final Render Status (basic)"); }

                result = checkForErrors();
                if (result != null)
                    return result;

                result = checkForWarnings();
                if (result != null)
                    return result;
            }

            result = checkStopped();
            if (result != null)
                return result;

            result = checkIfNoMachinesForVideo();
            if (result != null)
                return result;

            // Success is the fallback, so calculateBasicStatus never returns null.
            return getSuccessResult();
        }

        internal EndOfRenderResult calculateAll()
        {
            // The result is never null here, because calculateBasicStatus ends with
            // getSuccessResult.
            EndOfRenderResult result = calculateBasicStatus();
            result.applyToAllMachines = render.isLastMachineRendering;

            if (result.notification != null)
            {
                // Every notification is addressed to the job's source machine and links to this
                // machine's HTML report for the job.
                result.notification.target = render.bossInfoLocal.sourceMachine;
                var fileName = ReportManager.GetJobFilename(render) + ".html";
                // The report path is built as "~reports\<machine name>\<job file>.html" and then
                // passed through IO.NormalizeDirSeparators with '|'.
                result.notification.link = IO.NormalizeDirSeparators($"~reports\\{Tools.ThisMachineName(true)}\\{fileName}", '|');
                bool isSource = render.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

                // The notification is kept aside so it can be restored after the suppression rules
                // below.
                NotificationInfo storeNotification = result.notification;

                // The notification is held back when the job's current status is Stopped on the
                // source machine itself, or when the source machine asked for the remote stop.
                if (render.currentStatus.status == "Stopped" & isSource)
                    result.notification = null;

                if (render.remoteStopRequestedBy != null)
                    if (render.remoteStopRequestedBy.Equals(render.bossInfoLocal.sourceMachine, StringComparison.OrdinalIgnoreCase))
                        result.notification = null;

                // If failed because of missing items, just send the notification anyway.
                if (render.currentStatus.status == "Stopped" && render.missingEffects.Count > 0 && render.bossInfoLocal.stopOnMissingEffects)
                    result.notification = storeNotification;
            }

            return result;
        }
    }

    /// <summary>
    /// Outcome of one job on one machine. status holds one of "Error", "Warning", "Stopped" or
    /// "Success". soundAction and notification stay null unless a check sets them.
    /// </summary>
    internal class EndOfRenderResult
    {
        internal string status;
        internal string reason;
        internal string soundAction;
        /// <summary>
        /// Set by calculateAll to whether this is the last machine rendering the job.
        /// </summary>
        internal bool applyToAllMachines;
        internal NotificationInfo notification;

        /// <summary>
        /// Starts with no reason and not applied to all machines. A check fills in reason, sound
        /// and notification as needed.
        /// </summary>
        internal EndOfRenderResult(string status)
        {
            this.status = status;
            this.reason = null;
            this.applyToAllMachines = false;
        }

        /// <summary>
        /// Used by the warning check to set all three values at once.
        /// </summary>
        internal EndOfRenderResult(string status, string reason, bool applyToAllMachines)
        {
            this.status = status;
            this.reason = reason;
            this.applyToAllMachines = applyToAllMachines;
        }
    }
}
