/*
 * Handles process-wide unhandled exceptions, the startup sequence, license helpers and the checks
 * that decide whether the current job renders on this machine. initialize builds the managers,
 * loads settings, registers ManageUnhandledException, starts the TCP server, validates the
 * license, sets up the UI and connects to other machines. Several of those steps run on background
 * threads that go on after initialize returns. runAllRenderPrechecks runs a fixed series of checks
 * on currentJob; any failing check returns false, and most first set a Skipped or Stopped status
 * and notify the job's source machine. startCurrentRender then prepares the UI, thread manager and
 * AE threads for the job. All of these methods share the settings, currentJob, thisMachine, UI and
 * license fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using JWT;
using Microsoft.Win32;
using Newtonsoft.Json;
using RenderBoss;
using System.Threading;
using System.Media;
using JWT.Algorithms;
using JWT.Serializers;
using QuaviBex;
using System.Runtime;

namespace RenderBoss
{
    public partial class RenderBoss : SelfLogging
    {
        /// <summary>
        /// Registered on AppDomain.UnhandledException near the end of initialize. It filters exit
        /// signals, logs the error, can send a web report on a background thread and shows the
        /// critical error to the user. It then starts a thread that restarts or exits the process
        /// four seconds later.
        /// </summary>
        internal void ManageUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The cast throws when the exception is not an ExitException, and the empty catch
            // sends those cases on to normal handling. Only an ExitException whose type is "Exit"
            // returns here.
            try
            {
                ExitException eEx = (ExitException)e.ExceptionObject;
                if (eEx?.type == "Exit") return;
            }
            catch (Exception) {}

            // Both flags start false, so if settings is null or reading it throws, no report is
            // sent and no identity is attached.
            bool shareReport = false;
            bool shareId = false;

            try
            {
                shareReport = settings.shareCrashReports;
                shareId = !settings.anonymousCrashReports;
            }
            catch (Exception) { }
            
            
            Exception E = (Exception)e.ExceptionObject;
            // Win32Exception is matched by its type name. While the app is exiting it is ignored
            // entirely.
            if(Exiting)
            {
                if( E.GetType().ToString().Equals("System.ComponentModel.Win32Exception") ) 
                    return;
            }

            Console.WriteLine($"Unhandled Error. Terminating: {e.IsTerminating}");
            
            // This is logged synchronously before any background work starts, so a record exists
            // even if the process ends soon after.
            SelfLogging.LogError(E, "-UNHANDLED (Domain) -  (" + e.GetType().Name + ", " + sender.GetType().Name + ")", true);

            // The web report runs on its own thread, so a slow network call cannot hold back the
            // dialog and the exit logic below. A failure to send is logged rather than rethrown.
            new System.Threading.Thread(() =>
            {
                Logger.Add(E, "Unhandled Error");
                if (E?.InnerException != null) Logger.Add(E.InnerException,"Unhandled Error (inner)");
                string email = getActiveLicense()?.email;
                // With anonymous crash reports enabled, id is sent as null instead of the license
                // email.
                if (!shareId) email = null;
                if (shareReport)
                {
                    try
                    {
                        WebLogSender wi = new WebLogSender();
                        wi.category = "Exceptions/Unhandled/" + Info.Version;
                        wi.type = E.Message ?? "";
                        wi.notifyAdmin = 1;
                        wi.id = email;
                        wi.content = E;
                        wi.Send();
                    }
                    catch (Exception eex)
                    {
                        Logger.Add(eex, "Reporting Unhandled Exception");
                    }
                }
            }).Start();

            // The report thread is always built but only started when crash-report sharing is on.
            System.Threading.Thread reportThread = Logger.GetErrorReportThread($"Unhandled Exception: {E.Message} | Terminating: {e.IsTerminating}", getActiveLicense(), E?.StackTrace);

            try
            {
                if (shareReport) reportThread.Start();
            }
            catch (Exception) { }

            // ShowUserCriticalError can throw ExitException. It is caught here so the remaining
            // steps still run, and the delayed-exit thread can rethrow it later.
            ExitException exitException = null;
            try
            {
                ShowUserCriticalError(E);
            }
            catch (ExitException thrown)
            {
                exitException = thrown;
            }
            
            try
            {
                // Returning here also skips the delayed-exit thread below, so no forced exit is
                // scheduled for this exception type.
                if (E.GetType().ToString().Equals("System.ComponentModel.Win32Exception"))
                {
                    Log("Error creating window handle");
                    return;
                }
                
                string fullError = E.Message + "<br> Trace: " + E.StackTrace;
                
                try { fullError += UI.GetLogText().Replace("\n", "<br>"); } catch (Exception) { }

                Log("Reporting Unknown Error");
            }

            catch (Exception)
            {
            }

            // Waits 4 seconds, then restarts instead of exiting only when the app is not already
            // exiting, settings exist and watchWorkFolder is on. In every other case it exits. The
            // captured ExitException is rethrown on this thread only if no critical error was
            // shown.
            new System.Threading.Thread(() =>
            {
                Thread.Sleep(4000);
                Logger.Add("Waited 4 secs before force-exiting");
                if (!Exiting)
                    if (settings != null) if (settings.watchWorkFolder)
                        {
                            exit("Restarting...", false, true, true);
                            return;
                        }

                exit("Exiting due to unhandled error.", false);


                if ( exitException != null && !criticalErrorShown) throw exitException;

            }).Start();
            
        }

        // INITIALIZE
        public void initialize()
        {
            // init counts how many times initialize has run. initializing stays true for the whole
            // sequence and is cleared at the end.
            init++;
            initializing = true;
            

            Log($"Initialized {init}");

            // Must start before runDeploymentChecks, which logs PerformanceData.CpuCoreCount.
            PerformanceData.Start();
            runDeploymentChecks();

            // These background threads run alongside the rest of initialize, which does not wait
            // for them.
            new Thread( backgroundActions ).Start();
            new Thread(() => FolderDictionary.load()).Start();
            
            new Thread(() =>
            {
                publicIP = WebTools.GetPublicIP();
                Log("IP: " + publicIP);
            }).Start();

            // The queue is built from the work folder in settings as they stand before
            // settings.load further down.
            renderJobQueue = new RenderJobQueue(settings.workfolder, this);
            threadAdvisor = new RenderThreadAdvisor(this);
            
            reports = new ReportManager(this, settings);

            
            
            // If the machine list fails to build, the error is reported and shown, and
            // initialization carries on.
            try
            {
                machineList = new RenderMachineList(this);
            } 
            catch(Exception e)
            {
                reportException(e, "Initializing Machine List");
                ShowUserCriticalError(e);
            }

            threadManager = new RenderThreadManager(this);
            // Saved threads are killed before this process's own thread is added to the record.
            threadManager.killSavedThreads(false, true);
            threadManager.addSelfThreadToRecord();
            
            addPowerModeChangeListener();

            VideoTelemetry.setParent(this);
            new Thread(VideoTelemetry.load).Start();

            // Callback for settings.load. It installs the loaded settings on the field, writes
            // this machine's info for the work folder and copies the video render policy. It
            // returns null only because the Func needs a string result.
            Func<Settings, string> settingsLoader = loadedSettings =>
            {
                settings = loadedSettings;


                thisMachine.writeInfo(loadedSettings?.workfolder);
                thisMachine.VideoRenderPolicy = loadedSettings.videoRenderPolicy;
                
                return null;
            };

            Settings loaded = settings.load(settingsLoader);


            // A null result means nothing was loaded. Fresh defaults are used and the quick-start
            // announcement is shown.
            if (loaded == null)
            {
                settings = new Settings(this);
                UI.setAnnouncement("First time? Click here to see the Quick Start Guide", "QuickStartGuide");
            }

            // With no work folder, auto-start is turned off. Otherwise the queue-loading status is
            // shown only once, guarded by loadedJobQueue across repeated initialize calls.
            if (!settings.workfolderInfo.Exists) turnAutoStartOff("Work Folder does not exist.", true);
            else
            {
                if (!loadedJobQueue)
                {
                    setUIStatusLabel("Loading Job Queue...", 0, false);
                    loadedJobQueue = true;
                }
            }

            AdobeTools.PlaceAEEnglishFile();

            // Records whether the render-node flag file existed at startup, before
            // startCurrentRender may place it when renderAsRenderOnlyNode is set.
            settings.renderOnlyNodeFlagExistedOnStart = AdobeTools.DoesAERenderNodeFileExist();

            initializeAeOutWatcher();
            initializeFileWatchers();
            checkForNewActionFiles();

            new System.Threading.Thread(checkForEffectsFiles).Start();

            new System.Threading.Thread(updateAeWorkFolderFile).Start();

            // Reports are refreshed 1.5 seconds later on a background thread, so startup does not
            // wait for them.
            if(settings.generateReports)
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(1500);
                    updateReports();
                }).Start();


            // Exceptions thrown before this line are not routed to ManageUnhandledException.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ManageUnhandledException);
            
            startTCPServer();

            License licenseToUse;
            // A legacy license stored in settings takes priority. Otherwise the license file is
            // read, and it is saved only when one was found.
            if (settings.license_legacy == null)
            {
                licenseToUse = license.loadFromFile();
                if(licenseToUse != null) license.setSavedLicense(licenseToUse);
            }
            else
            {
                license.setSavedLicense(settings.license_legacy);
            }

            // Passed to revalidateAll. For a non-null license it connects to the comm server on a
            // new thread. A SocketException is logged as the server being unreachable and other
            // errors are logged normally, so neither escapes the thread.
            Func<License, string, string> refreshLicenseUI = (License lic, string status) =>
            {
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        if (lic != null) connectToCommServer(lic);
                    }
                    catch (SocketException)
                    {
                        Log(" - ERROR - Could not connect to Web Communications Server - Internet or server might be down");
                    }
                    catch ( Exception e)
                    {
                        LogError(e, "Connecting to Web Communications Server");
                    }

                }).Start();

                return null;
            };
           

            // Auto-start is turned off when there is no result, or when the result cannot render
            // or the license is invalid. For example, canRender true with validLicense false gives
            // turnOff true and passes vResult.reason. A null result passes a null reason.
            var vResult = license.revalidateAll(onValidation: refreshLicenseUI);

            bool turnOff = vResult == null;
            if (vResult != null) turnOff = !vResult.canRender || !vResult.validLicense;

            if (turnOff) turnAutoStartOff(vResult?.reason, false);

            // autoSetMachineStatus is false here because initialize calls autoSetMachineStatus
            // itself after the UI is built.
            recheckSavedLicense(null, false);
            
            if(settings.versionChanged)
                new System.Threading.Thread(onVersionChange).Start();

            initializeUI();
            if(settings != null) if (settings.devOptionsVisible) UI.showDevOptions();

            autoSetMachineStatus();

            // Callback for updateMachineListFromFiles. It refreshes pings and connects as a client
            // to each machine that filters as this-session only. Each machine has its own try, so
            // one that does not respond does not stop the others. Afterwards every machine is told
            // to update all pings.
            Func<string> updatePreLoad = () =>
            {
                machineList.updateAllPings();
                List<RenderMachine> newMachines = machineList.FilterMachines(only_thisSession: true);
                foreach (RenderMachine m in newMachines)
                {
                    try
                    {
                        Log("First connection to " + m.Name);
                        m.connectAsClient();
                    }
                    catch (SocketException)
                    {
                        Log("Machine '" + m.Name + "' did not respond");
                    }
                    catch (Exception e)
                    {
                        LogError(e, "Connecting to " + m.Name);
                    }
                }

                sendActionToAllMachines("update all pings");
                
                return null;
            };

            updateMachineListFromFiles(false, false, updatePreLoad);

            // Sends a license recheck to all machines. After 3 seconds it opens the license window
            // if there is still no active license. After 3 more seconds it broadcasts this
            // machine's info and asks every machine for theirs.
            new System.Threading.Thread(() =>
            {
                sendLicenseRecheckCommand();
                
                System.Threading.Thread.Sleep(3000);
                if( getActiveLicense() == null) UI.showLicenseWindow();
                System.Threading.Thread.Sleep(3000);
                Log("Initialized. Broadcasting info");
                thisMachine.broadcastInfo(true);
                machineList.requestInfoFromAllMachinesStubborn();
            }).Start();

            // Cleared while the background threads started above may still be running.
            initializing = false;
        }

        /// <summary>
        /// Tray placement and the first machine-list refresh happen before settings are applied to
        /// the UI. The list is refreshed again afterwards, and the status label comes from
        /// thisMachine last.
        /// </summary>
        internal void initializeUI()
        {
            if (settings.startOnTray) UI.sendToTray();
            updateMachineListInUI();


            UI.applySettings(settings);
            updateMachineListInUI();


            setUIStatusLabel(thisMachine.getStatusForUI(), 0, false);
        }

        /// <summary>
        /// The effects list is rebuilt only when the user subfolder holds no .aefx file. Errors are
        /// logged here because an exception escaping this thread would reach
        /// ManageUnhandledException.
        /// </summary>
        private void checkForEffectsFiles()
        {
            try
            {
                DirectoryInfo work = IO.GetSubDirInUserFolder();
                FileInfo[] effectsDatCandidates = work.GetFiles("*.aefx");
                if (effectsDatCandidates.Length == 0) AdobeTools.UpdateEffectsListAE();
            }
            catch (Exception e)
            {
                LogError(e, "Checking for Effects on Init");
            }
        }
        
        /// <summary>
        /// App info read from the startup path replaces Info and WebTools.Info only when it parsed;
        /// otherwise the existing Info stays. The latest version is fetched from the web on a
        /// background thread, and any failure there is ignored.
        /// </summary>
        private void runDeploymentChecks()
        {

            AppInfo newInfo = new AppInfo(Application.StartupPath, true);
            if(newInfo.parsed)
                Info = WebTools.Info = newInfo;
            
            new Thread(() =>
            {
                try
                {
                    AppLatestVersion = new AppInfo();
                    AppLatestVersion.LoadFromWeb(null);

                    
                } 
                catch (Exception ) { }
            }).Start();

            
            Log("-----------------------------------" + Info.Name + " " + Info.Version + " started ----------------------------------");
            Log("--- Machine: " + Environment.MachineName);
            Log($"--- CPU Cores Detected: {PerformanceData.CpuCoreCount} ({Environment.ProcessorCount.ToString()} Threads)");
            Log("--- " + DateTimeTools.NowZulu());
            
            if (Info.parsed) Log("Info Parsed");

            // The update interval is set only for non-ClickOnce installs. An empty track gets a
            // random interval. A track equal to "beta" in any letter case gets 24 hours, and any
            // other track, such as "stable", gets 0.
            if (Info.isClickOnce == false)
            {
                if (string.IsNullOrEmpty(Info.ReleaseTrack))
                {
                    // Random.Next excludes its upper bound, so this gives 48 to 167 hours.
                    Info.MinHoursBetweenUpdates = new Random().Next(48, 168);
                }

                else
                {
                    if ("beta".Equals(Info?.ReleaseTrack, StringComparison.OrdinalIgnoreCase))
                        Info.MinHoursBetweenUpdates = 24;
                    else if(Info.ReleaseTrack.Length > 0)
                        Info.MinHoursBetweenUpdates = 0.0f;
                }

                Log($"Installed via IXRIRA Installer. Track: {Info.ReleaseTrack} ({Info.MinHoursBetweenUpdates} Hours)");
            }

        }

        internal License getActiveLicense()
        {
            return license.getActiveLicense();
        }

        /// <summary>
        /// Returns null when license itself is null, unlike the two neighbouring wrappers, which
        /// dereference it directly.
        /// </summary>
        internal License getSavedLicense()
        {
            return license?.savedLicense;
        }

        internal bool hasValidLicense()
        {
            return license.hasValidLicense();
        }

        /// <summary>
        /// Returns a string (always null) so the method can be handed over as a callback, as
        /// clearLicense does with removeLicense.
        /// </summary>
        public string sendLicenseRecheckCommand()
        {
            try
            {
                sendActionToAllMachines("recheck license", true, true);
            } catch (Exception e)
            {
                LogError(e, "Sending license recheck command");
            }
            
            return null;
        }

        /// <summary>
        /// Auto-start is turned off before the license is removed. The UI is then shown
        /// License.Empty and the machine is marked unlicensed. When sendLicenseRecheckAction is
        /// true, removal also broadcasts a recheck to all machines.
        /// </summary>
        internal void clearLicense(Func<License, string, string> updateUI = null, bool sendLicenseRecheckAction = true)
        {

            turnAutoStartOff("User-Input", false);
            if (sendLicenseRecheckAction) license.removeLicense(sendLicenseRecheckCommand);
            else license.removeLicense();
            updateUI?.Invoke(License.Empty, "Awaiting for License Info");
            thisMachine.setStatus(RenderMachine.STATUS_UNLICENSED);
        }

        /// <summary>
        /// With no saved license, the license is cleared first, without broadcasting a recheck, and
        /// then revalidated. The machine status is set automatically one second later on a separate
        /// thread, and only when the flag is true.
        /// </summary>
        internal void recheckSavedLicense(Func<License, string, string> refreshUI = null, bool autoSetMachineStatus = true)
        {
            


            License savedLicense = getSavedLicense();
            if (savedLicense == null)
                clearLicense(null, false);

            
            ValidationResult vr = license.revalidateAll(onValidation:refreshUI);

            new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(1000);
                if (autoSetMachineStatus) this.autoSetMachineStatus(true, true);
            }).Start();


        }

        /// <summary>
        /// The user's entry is wrapped in a new License and validated through revalidateAll. The
        /// machine status is set automatically one second later on a background thread.
        /// </summary>
        internal void replaceSavedLicense(string name, string email, string key, bool allowCopies, Func<License, string, string> refreshUI)
        {
            License candidateLicense = new License(name, email, key, allowCopies);

            Log($"Validating License entered by user ({name}, {email})");
            
            ValidationResult vr = license.revalidateAll(candidateLicense, onValidation:refreshUI);

            new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(1000);
                autoSetMachineStatus(true, true);
            }).Start();
        }

        /// <summary>
        /// Returns false when job is null or a media rule skips the render. Missing footage skips
        /// only when stopOnMissingFootage is set; otherwise each missing path becomes a warning and
        /// the check goes on. Footage that is not synced locally always skips.
        /// </summary>
        private bool precheckMedia(RenderJob job, string name = null, string machineIdentifier = null)
        {
            if (job == null) return false;

            if (name == null)
                name = job.getName();

            // The notification says "this machine" when the source machine is this one, compared
            // by ordinal case-insensitive name. Otherwise it uses this machine's name, so the
            // source machine can tell which machine skipped.
            if (machineIdentifier == null)
            {
                machineIdentifier = "this machine";
                if (!currentJob.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    machineIdentifier = Environment.MachineName;
            }

            MediaNeededLists medialNeeded = job.processAllMediaNeeded();

            string[] missing = medialNeeded.mediaMissing.ToArray();
            string[] offline = medialNeeded.mediaOffline.ToArray();

            if (missing.Length > 0)
            {
                if (job.bossInfoLocal.stopOnMissingFootage)
                {
                    // One missing file shows its file name only; three missing files show "3
                    // files".
                    string mediaFileNames = missing.Length == 1 ? missing[0].FilenameOnly() : $"{missing.Length} files";
                    string reason = $"missing footage ({mediaFileNames})";
                    job.setStatus("Skipped", reason.Capitalize(), true);
                    Log($"  Did not render because of missing footage ({missing.Length} files missing)| {name} ");
                    sendNotification(job.bossInfoLocal.sourceMachine, "Render was skipped on " + machineIdentifier + " because of " + reason + ".");

                    return false;
                }

                foreach (string m in missing)
                    job.linesWithWarnings.Add("Missing footage: " + m);
            }

            if (offline.Length > 0)
            {
                string offlineFileNames = offline.Length == 1 ? offline[0].FilenameOnly() : $"{offline.Length} files";
                string reason = $"footage not synced ({offlineFileNames})";
                job.setStatus("Skipped", reason.Capitalize(), true);
                Log($"  Did not render because footage is not synced locally ({offline.Length} files)| {name} ");
                sendNotification(job.bossInfoLocal.sourceMachine, "Render was skipped on " + machineIdentifier + " because of " + reason + ".");

                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Runs the checks in order: AE script permission, project validity, extension version,
        /// whether this machine is needed, media, effects, then output folders. The first failure
        /// returns false. The status UI is cleared and the AE installation settings are copied
        /// before any check runs.
        /// </summary>
        private bool runAllRenderPrechecks(RenderJob newRender)
        {
            string name = newRender.getName();

            Log($" *** Loading Boss File for Render: {name} ");
            thisMachine.StatusUI = null;
            thisMachine.ShortStatusUI = null;

            copyAeInstallationSettingsToRender();

            // The loop stops as soon as currentJob.loading is false. While it stays true, load()
            // is called on the first pass only, and each pass sleeps 100 ms, for at most
            // SECS_BEFORE_DELETING passes.
            for (int i = 0; i < SECS_BEFORE_DELETING; i++)
            {
                if (!currentJob.loading)
                { break; }

                if(i == 0) currentJob.load();
                log.add($"Waiting for parse... ({i / 10f} / 20 secs)");
                Thread.Sleep(100);
            }

            // Runs before any check adds lines to linesWithErrors or linesWithWarnings.
            currentJob.resetErrorsAndWarnings();

            Log($"     Render Precheck | Loading: {currentJob.loading} | Loaded: {currentJob.loaded}");
            currentJob.precheck_projectFiles();

            string machineIdentifier = "this machine";
            
            if (!currentJob.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                machineIdentifier = Environment.MachineName;

            log.add("AE EXE: " + currentJob.bossInfoLocal.aeExeInUse + " (original: " + currentJob.bossInfoLocal.aeExe + ")", 
                Logger.print_renderSetup);

            // When the AE preference cannot be written, the job is marked Skipped and the source
            // machine is notified.
            if (!precheck_AEScriptsCanWriteFiles())
            {
                Log("Did not render because scripts are not allowed to Read/Write in AE");
                string reason = "'Allow Scripts to Write Files and Access Network' not enabled in AE";
                currentJob.setStatus("Skipped", reason, true);
                sendNotification(currentJob.bossInfoLocal.sourceMachine, "Render skipped on " + machineIdentifier + " because 'Allow Scripts to Write Files and Access Network' is not enabled in AE Preferences.");

                return false;
            }
            
            // An invalid project returns without a notification here;
            // autoDetectMissingAepAndSetStatus sets the status.
            if (!isAeProjectValid())
            {
                Log("  Did not render because AE Project is not valid | " + name + " ");
                currentJob.autoDetectMissingAepAndSetStatus();

                return false;
            }
            
            
            if (!isExtensionVersionValid())
            {
                Log($"  Did not render because AE Extension is too old ({newRender.bossInfoLocal.scriptVersion} < {AeScriptVersionRequired}) | {name} ");

                return false;
            }

            // Stored on the job because precheck_isThisMachineNeeded reads it just below.
            currentJob.isOnlyMachineRendering = isRenderingInOtherMachines(true);

            
            if (!precheck_isThisMachineNeeded())
            {
                Log("  Did not render because this machine is not needed | " + name + " ");

                return false;
            }

            // Reuses the name and machine identifier already worked out above.
            if (!precheckMedia(newRender, name, machineIdentifier))
                return false;
            
            if (!precheck_EffectsOk())
            {

            }
            
            // A stop result copies its errors into linesWithErrors, marks the job Stopped and
            // notifies the source machine. Errors without a stop, such as locked outputs, only
            // become a warning and a 15-second tray message, and only when this machine is the
            // source.
            OutputPrecheckResult outputsResult = precheck_outputFiles();

            if (outputsResult.stop)
            {
                currentJob.linesWithErrors.AddRange(outputsResult.errors);

                currentJob.setStatus("Stopped", outputsResult.message, true);
                sendNotification(currentJob.bossInfoLocal.sourceMachine, "Render stopped on " + machineIdentifier + ": " + outputsResult.message + ".");
                return false; 
            }

            if (currentJob.bossInfoLocal.sourceMachine.Equals(Environment.MachineName, StringComparison.CurrentCultureIgnoreCase) && outputsResult.errors.Count > 0)
            {
                currentJob.linesWithWarnings.Add("Render Boss (On render pre-check): " + outputsResult.message);
                trayMessage(outputsResult.message, currentJob.filepath.FilenameOnly(true).Capitalize(), ToolTipIcon.Warning, 15000);
            }

            return true;
        }

        /// <summary>
        /// Success writes the preference, marks scripts as allowed and returns true. A failure
        /// whose reason contains "not exist" in any letter case still returns true, so the render
        /// proceeds without the preference. Any other failure reads the current status into the job
        /// and returns false, and an exception also returns false.
        /// </summary>
        private bool precheck_AEScriptsCanWriteFiles()
        {
            try
            {
                Result setScriptStatus =
                    AEPreferencesModifiers.AllowScripts(currentJob.bossInfoLocal.aeVersion);

                if (setScriptStatus.result)
                {
                    currentJob.scriptsCanReadWriteInAE = true;
                    Log("Wrote preference to allow scripts to Read/Write");
                    return true;
                }

                if (setScriptStatus.reason.ToLower().Contains("not exist"))
                {
                    Log("AE Preference file not found. Allowing render to proceed, but it might error out.");
                    return true;
                }

                currentJob.scriptsCanReadWriteInAE = AEPreferencesModifiers.GetAllowScriptsStatus(currentJob.bossInfoLocal.aeVersion);

                return false;
            }
            catch (Exception e)
            {
                log.add(e, "Allowing Render Script to Read/Write");
                return false;
            }
        }

        /// <summary>
        /// The progress-bar divider is shown only for multi-machine jobs with FramesMM above 0. The
        /// chart is swapped only on the first render or when the multi-machine mode differs from
        /// the last render. For example, last true and now false gives swapChart(1).
        /// </summary>
        private void setUIToStartRender()
        {
            setUIStatusLabel("Starting Render...", 0, false);
            thisMachine.StatusUI = "Rendering " + currentJob.getName() + "...";
            UI.clearStatsPanel();
            UI.setOutputLabel("Current Render: " + currentJob.getName());
            UI.ProgressBarValue = 0;
            UI.setThreadButtonsEnabled(true);
            UI.clearPerformanceChart();
            UI.showCurrentOrInitialThreadButtonPanel(true);
            UI.setStopButtonsEnabled(true);
            UI.ClearAEConsole();
            // Any threadManagementPolicy above 0 enables and shows automatic thread changes.
            UI.allowAutomaticThreadChanges((settings.threadManagementPolicy > 0));
            UI.showAutoThreadChangesCheck((settings.threadManagementPolicy > 0));
            UI.allowAutomaticThreadChanges((settings.threadManagementPolicy > 0));

            UI.showThreadCrashNotice("");
            if(currentJob?.bossInfoLocal != null)
                UI.showProgressBarDivider(currentJob.bossInfoLocal.multimachinifyOnRender && currentJob.FramesMM > 0);

            if (!lastRenderWasMultiMachine.HasValue || lastRenderWasMultiMachine != currentJob.bossInfoLocal.multimachinifyOnRender)
            {
                if (currentJob.bossInfoLocal.multimachinifyOnRender) UI.swapChart(0);
                else UI.swapChart(1);

                lastRenderWasMultiMachine = currentJob.bossInfoLocal.multimachinifyOnRender;
            }
        }

        /// <summary>
        /// The status is set to rendering and a new progress calculator is built before the UI is
        /// reset. aeBooted is cleared and the AE output watcher is enabled before the AE threads
        /// start. Total pixels and the start time are set before they are logged.
        /// </summary>
        private void startCurrentRender()
        {
            setMachineStatus(RenderMachine.STATUS_RENDERING, false);
            renderProgress = new RenderProgressCalculator(currentJob, settings.useMedianForEta);
            setUIToStartRender();
            threadAdvisor.aeBooted = false;
            
            setFileWatcherForAEOutEnabled(true);
            
            currentJob.calculateTotalPixels();
            currentJob.setTimeStarted();
            
            log.add($"{currentJob.getName()} - Time Started: {currentJob.getTimeStarted().ToShortTimeString()} ☼ {currentJob.filepath.FilenameOnly()} Total Frames:{currentJob.bossInfoLocal.totalFrames} MM:{currentJob.FramesMM}", 
                Logger.print_renderStartInfo);
            
            sendActionToAllMachines("remove cleanup:" + currentJob.getName());
            
            currentJob.setStatus("Rendering");

            reports.update();
            
            // Saved threads are killed and oldTh and newTh are cleared before the advisor starts
            // with the starting thread count.
            threadManager.killSavedThreads(true);
            threadManager.oldTh = null;
            threadManager.newTh = null;
            threadAdvisor.start(currentJob, getStartingThreadNum(), settings.averageAeBootTime);

            // A failure to assign the profile is logged and does not stop the render.
            try
            {
                currentJob.bossAI.profile = settings.bossAIProfile;
            }
            catch (Exception e)
            {
                LogError(e, "Assigning Boss AI Profile");
            }
            
            // The render-node file is placed only when the setting asks for it, and the English
            // file is always placed, both before the AE threads start.
            if (settings.renderAsRenderOnlyNode) AdobeTools.PlaceAERenderNodeFile(true);

            AdobeTools.PlaceAEEnglishFile(true);
            startAfterEffectsRenderThreads();
            
            currentJob.IgnoreLogsFoldersFromDropbox();
           
            // Cleared only after the render threads have started.
            currentJob.firstTimeLoadingInThisMachine = false;

            bool logAdvice = false;

            currentJob.processVideoRenderAssignments(logAdvice);
            
            currentJob.writeMachinesInfo();
        }

        /// <summary>
        /// When no other machine is rendering this file and it has multi-machine frames or forces
        /// overwrite, unfinished frames are cleaned first. Hashing is used when temp frames are
        /// deleted on restart or overwrite is forced. Locked outputs only add errors and a message.
        /// Each output folder is then created if needed and write-tested, and any folder that is
        /// not writable sets stop.
        /// </summary>
        private OutputPrecheckResult precheck_outputFiles()
        {
            if (!isRenderingInOtherMachines(false) && (currentJob.FramesMM > 0 || currentJob.bossInfoLocal.forceOverwriteOfFrames))
            {
                Log("Cleaning Unfinished Frames (file is not rendering in other machines)");

                bool useHashOnFrameDeletion =
                    currentJob.currentStatus.deleteTempFramesOnRestart || currentJob.bossInfoLocal.forceOverwriteOfFrames;

                OutputFileCountResult cleanedFrames = currentJob.checkAllFrames(true, useHashOnFrameDeletion, useHashOnFrameDeletion, false);
                Log( "Clean Result:\n" + cleanedFrames.getSummary() );
            }

            var result = new OutputPrecheckResult
            {
                errors = currentJob.checkLockedOutputs(),
                message = string.Empty,
                stop = false
            };

            if (result.errors.Count > 0)
            {
                // One locked file is named in quotes; several are joined with commas.
                if (result.errors.Count == 1)
                    result.message = "The output file '" + result.errors[0] + "' is locked.";
                else result.message = "The output files " + string.Join(", ", result.errors) + " are locked.";

                result.message += "  After Effects might produce a write error.";
            }

            List<string> outputsWithoutPermissions = new List < string >();

            foreach (var rqi in currentJob.renderQueueItems)
            {
                foreach (var aeo in rqi.outputs)
                {
                    log.add("Output " + IO.UriToLocalPath(aeo.filepath), Logger.print_renderStartInfo);
                    try {
                        string localPath = IO.UriToLocalPath(aeo.filepath);
                        FileInfo fo = new FileInfo(localPath);
                        DirectoryInfo dirInfo = fo.Directory;

                        string dirFullName = dirInfo.FullName;
                        
                        // A path starting with ~ is resolved against the desktop folder for the
                        // existence check and the emptiness check.
                        if(dirFullName.Trim().StartsWith("~"))
                            dirFullName = dirFullName.Replace("~", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));

                        bool dirExists = false;

                        if (!Directory.Exists(dirFullName))
                        {
                            log.add("Creating Directory for output " + localPath, Logger.print_renderStartInfo);

                            try
                            {
                                IO.CreateAllDirs(dirInfo);
                                // Folders created for multi-machine sequence items are marked
                                // hidden.
                                if(rqi.isMultimachineSeq) dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                            }
                            catch (Exception e)
                            {
                                log.add(e, "Couldn't create dir or test file for " + aeo.filepath);
                                dirExists = false;
                            }
                        }

                        dirExists = dirInfo.Exists;
                        
                        if (dirExists)
                        {
                            try
                            {
                                // Writes an empty temp file, and dirExists becomes whether that
                                // write worked. The temp file is then deleted.
                                string testFile = IO.FileInFolder(dirInfo.FullName, "_BossTMP_");
                                dirExists = IO.TryWriteToFile(testFile, "");
                                IO.TryDeleteFile(testFile, 3);
                            } catch (Exception e)
                            {
                                LogError(e, "Testing if output dir is accessible");
                            }
                        }

                        // A folder that is missing or cannot be written to is recorded, and its
                        // error names the queue item. The output index is added only when the item
                        // has more than one output.
                        if (!dirExists)
                        {
                            outputsWithoutPermissions.Add(aeo.filepath);
                            result.errors.Add(
                                $"Destination folder '{dirInfo.FullName}' does not exist and could not be created for '{rqi.name}' (Queue Item {rqi.rqIndex}{(rqi.outputs.Length > 1? $", output {aeo.index})" : ")")}");
                        }
                        else
                        {
                            log.add("Directory for output " + IO.UriToLocalPath(aeo.filepath) + " already exists");
                        }

                        // Records whether the folder held no files. Any exception for one output
                        // is logged and the loop moves on to the next output.
                        rqi.wasOutputFolderEmpty = Directory.GetFiles(dirFullName).Length == 0;
                    }
                    catch (Exception e)
                    {
                        log.add(e, "Creating dir for output " + aeo.filepath);
                    }
                }
            }

            

            // This message replaces any locked-file message. For example, 2 inaccessible outputs
            // give "Destination folder for 2 outputs not accessible."
            if (outputsWithoutPermissions.Count > 0)
            {
                result.stop = true;
                result.message = $"Destination folder {(outputsWithoutPermissions.Count > 1 ? $"for {outputsWithoutPermissions.Count} outputs" : "for output") } not accessible.";
            }
            
            return result;
        }

        /// <summary>
        /// Returns true when there is no job or stopOnMissingEffects is off. An empty
        /// missing-effects list clears isMissingEffects. If the check cannot complete, an effects
        /// list update is started and true is returned so the render is not blocked; otherwise the
        /// result is the inverse of isMissingEffects.
        /// </summary>
        private bool precheck_EffectsOk(bool refreshListFromFile = true)
        {
            if (currentJob == null) return true;
            if (!currentJob.bossInfoLocal.stopOnMissingEffects) return true;

            if (currentJob.missingEffects != null)
                if (currentJob.missingEffects.Count == 0) currentJob.isMissingEffects = false;

            if (!currentJob.checkedMissingEffects)
            {
                currentJob.checkForMissingEffects(refreshListFromFile);
                
                if (!currentJob.checkedMissingEffects)
                {
                    updateAEEffects(announceResult: false);

                    return true;
                }
            }

            if (currentJob.isMissingEffects) return false;
            return true;
        }

        /// <summary>
        /// Finds the smallest mmEta among rendering machines, skipping -1, and whether any of them
        /// has a videoRenderPolicy below VideoPlacementPolicy.Never. Each skip case sets a Skipped
        /// status and returns false.
        /// </summary>
        private bool precheck_isThisMachineNeeded()
        {
            bool allLocked = currentJob.areAllOutputsFilesLocked();
            
            log.add("All Locked: " + allLocked + "\nOther Machines Rendering: " + currentJob.isOnlyMachineRendering, Logger.print_renderSetup);

            List<RenderJobStatus> machinesRendering = currentJob.getAllMachinesRendering();

            int minAdvisedEta = -1;
            bool haveMachineWithGoodMMCapacity = false;
            
            foreach(var j in machinesRendering)
            {
                if (j.videoRenderPolicy < VideoPlacementPolicy.Never) haveMachineWithGoodMMCapacity = true;

                if (j.mmEta == -1) continue;
                if (minAdvisedEta == -1 || j.mmEta < minAdvisedEta)
                    minAdvisedEta = j.mmEta;
            }

            // The threshold is 1.25 times the average AE boot time; for example, a 40-second boot
            // gives 50 seconds, so a min ETA of 45 skips. After an ETA skip the flag is cleared,
            // so the next check of the same job will not skip for this reason. Any pass that does
            // not skip sets it back to true.
            if ( minAdvisedEta > 0 && minAdvisedEta <= settings.averageAeBootTime * 1.25 && currentJob.canSkipBecauseIsNotNeeded && haveMachineWithGoodMMCapacity )
            {
                log.add($"Not rendering. Other machines are almost finished. (Min ETA until done: {minAdvisedEta} secs, estimated time for AE to launch on this PC: {(int)settings.averageAeBootTime} secs | {currentJob.getName()}", 
                    Logger.print_renderSetup);
                currentJob.setStatus("Skipped", "Machine not needed", true);
                currentJob.canSkipBecauseIsNotNeeded = false;

                return false;
            }

            currentJob.canSkipBecauseIsNotNeeded = true;

            // A video-only job that is not multi-machine is skipped once as many machines are
            // rendering it as it has render queue items; for example, 2 items and 2 machines skip.
            if (currentJob.bossInfoLocal.videoOnly && !currentJob.bossInfoLocal.multimachinifyOnRender )
                if (machinesRendering.Count >= currentJob.renderQueueItems.Count)
                {
                    log.add($"Not rendering. Render is not optimized for multiple threads, and there are already enough machines working on it ({currentJob.getName()} - {machinesRendering.Count} machines on it)",
                        Logger.print_renderSetup);

                    currentJob.setStatus("Skipped", "Not set for Multi-Machine", true);

                    return false;
                }
            
            // When other machines are rendering and every output is locked, the current render is
            // also cleared with setCurrentRender(null).
            if (!currentJob.isOnlyMachineRendering &&  allLocked)
            {
                log.add("Not rendering. Outputs are locked, and other machines are rendering this file ("+
                    currentJob.getName() + ")", Logger.print_renderSetup);

                
                
                try
                {
                    var lastChange = File.GetLastWriteTime(currentJob.filepath);
                }
                catch (Exception ) { }

                currentJob.setStatus("Skipped", "Rendered in other machines", true);
                
                log.add("rendering = null because otherMachines && allLocked");
                setCurrentRender(null);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the install path and the forced-version path into the current job, and does
        /// nothing when there is no current job.
        /// </summary>
        private void copyAeInstallationSettingsToRender()
        {
            currentJob?.copyAeInstallationSettings(settings.aeInstallationPath, settings.forceAeVersionPath);
        }
    }
}
