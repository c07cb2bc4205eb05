/*
 * Builds and routes the messages RenderBoss machines exchange, and reads the command files other
 * machines leave in the shared work folder. Outgoing notifications, actions, settings, folder
 * dictionaries, machine info and job status become CommandToSend objects through
 * createCommandToSend and are queued with addCommandToQueueAndSend. groupByBroadcastList first
 * decides which remote targets can share one command and which need their own. Incoming JSON
 * packets for machine info, job status and render progress are applied to machineList and
 * renderJobQueue before the UI is refreshed. Command files are read as JSON packets, or as legacy
 * semicolon lines when parsing fails, and both readers filter by target, StartTime,
 * lastUntargettedAction and age before executing, deleting or Dropbox-ignoring the file.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Policy;
using System.Xml.Serialization;
using System.Data;
using static RenderBoss.BossCommClient;
using System.Data.SqlTypes;
using System.IO.Compression;
using System.Management;
using RenderBoss;
using static RenderBoss.RenderBoss;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms.VisualStyles;
using System.Runtime.InteropServices.ComTypes;
using ICSharpCode.SharpZipLib.Zip;

namespace RenderBoss
{
    public partial class RenderBoss : SelfLogging
    {
        // Job Queue cleanup
        internal JobFileCleaner JobCleaner;
        // Number of render cycles left 
        private int renderLoopsLeft = 0;
        /// <summary>
        /// Compared with StartTime when reading command files: a file stamped before this instance
        /// started is never executed.
        /// </summary>
        private int lastGeneralNotification = 0;
        private ReportManager reports;
        internal Settings settings;
        private System.Diagnostics.Process UpdateProcess;
        // Time the WorkFolder has been focused in the ui
        private DateTime workFolderFocusedTime = new DateTime();
        // Time the last update was checked
        private DateTime lastCheckedForUpdate = new DateTime();
        // Actions thread and indicator
        private Thread actionFileThread;
        private bool actionThreadRunning = false;
        // Ignore untargeted actions that happened before lastUntargettedAction
        private DateTime lastUntargettedAction;
        // Are there pending actions to process?
        private bool pendingActions = false;
        private bool notifiedAboutServerError = false;
        public bool logServerResponse = false;
        public bool forceCheckUpdate = false;
        /// <summary>
        /// A command older than this many seconds is no longer executed. It may still stay on disk
        /// until SECS_BEFORE_DELETING is passed.
        /// </summary>
        private const int SECS_FOR_REQUEST_TIMEOUT = 150;
        /// <summary>
        /// An untargeted command file older than this many seconds is deleted when read. Targeted
        /// files are deleted at once.
        /// </summary>
        private const int SECS_BEFORE_DELETING = 200;
        private bool debugRemoteActions = false;
        private string debugMessage = "";
        public bool checkingForUpdates = false;
        public bool parametricStartOnTray;
        internal Logger log;
        private Thread MachineFilesThread;
        public string publicIP = null;
        private List<string> recentWorkFolders;
        private int init = 0;
        internal static RenderBossUI UI;
        internal RenderThreadAdvisor threadAdvisor;
        internal RenderThreadManager threadManager;

        public bool taskbarNotification = false;
        private bool? lastRenderWasMultiMachine = null;
        private int tcpFails = 0;
        private const int MAX_TCP_FAILS = 10;
        public bool forceStop = false;
        public bool pendingDictionarySave = false;
        public bool warnAboutForceStop = false;
        private bool loadingJobQueue = false;

        private bool loadedJobQueue;
        private string lastMachineListStr;
        private readonly Func<bool> exitCheck;
        private bool alreadyUpdatingBossFiles = false;
        private bool toggleBusy = false;
        private bool initializing = false;
        private double timeToStartAe;
        private bool criticalErrorShown = false;

        // List of command to send, and thread that processes it
        List<CommandToSend> commandQueue;
        Thread commandQueueProcessingThread;

        // File Watchers to monitor files
        private QuaviBex.FileChangeDetector aeOutFileWatcher;
        private QuaviBex.FileChangeDetector machineListWatcher;
        private QuaviBex.FileChangeDetector bossFileWatcher;
        private QuaviBex.FileChangeDetector statusFileWatcher;
        private QuaviBex.FileChangeDetector actionFileWatcher;
        private QuaviBex.FileChangeDetector netLicenseFileWatcher;

        // Used to prevent spammed commands
        private string lastStrOut = "";
        private DateTime lastStrDate = new DateTime();

        private Thread updateAEEffectsTh;
        private readonly string[,] knownErrors;
        private readonly ErrorOrWarningToIgnore[] errorsToIgnore;
        private readonly List<ErrorOrWarningToIgnore> warningsToIgnore;
        private readonly ErrorOrWarningToIgnore[] knownWarnings;

        /// Stores command ids and commands to match responses, since responses don't remember the original command id
        Dictionary<string, CommandToSend> commandsPendingResponse;

        List<string> aeCommsBuffer;
        Thread AECommProcessingThread;

        bool doneExit;

        Thread RenderLoopThread;

        public bool updateBossLogInUI = false;
        private int MasterLoopPeriod = 0;
        private bool alreadyNotifiedAboutWorkFolderError;
        /// <summary>
        /// The position of an icon in this array is how an icon travels in notification text.
        /// sendNotification writes that index and executeNotification reads it back.
        /// </summary>
        private readonly ToolTipIcon[] toolTipIcons;
        private readonly MenuItem trayActive;
        private DateTime nextStatusChange;
        private Thread sendLogsThread;
        private RenderProgressCalculator renderProgress;
        private readonly List<RenderJob> ameRenders;
        private Thread ameThread;
        private int masterLoopCycles = 0;


        /// <summary>
        /// Names with no matching machine are dropped silently, so the result can be shorter than
        /// machineNames. An empty array gives an empty list.
        /// </summary>
        public List<RenderMachine> GetMachines(string[] machineNames)
        {
            List<RenderMachine> renderMachines = new List<RenderMachine>();
            foreach (string m in machineNames)
            {
                RenderMachine rm = machineList.getMachineByName(m);
                if (rm != null)
                    renderMachines.Add(rm);
            }
            return renderMachines;
        }

        /// <summary>
        /// Folds the whole notification into one message string and sends it with no separate title
        /// or icon, so the second overload adds nothing further.
        /// </summary>
        public void sendNotification(NotificationInfo info)
        {
            if (info == null) return;
            // The icon is matched by its integer value against toolTipIcons. If several entries
            // match, the last one wins; if none match, index 0 is sent.
            int icon = -1;
            for (int i = 0; i < toolTipIcons.Length; i++)
                if (info.icon == (int)toolTipIcons[i])
                    icon = i;
            // Fields are ordered to match what executeNotification reads after the "notification"
            // tag. For example, "Disk full", title "NODE3", the icon at index 2 and no link give
            // "Disk full;NODE3;2;". A null link formats as an empty field.
            string message = string.Format("{0};{1};{2};{3}", info.message, info.title, icon >= 0 ? icon : 0, info.link);
            sendNotification(info.target, message);
        }

        /// <summary>
        /// Title and icon index are appended only when given. An icon that is None, or is not in
        /// toolTipIcons, adds no field.
        /// </summary>
        public void sendNotification(string target, string message, string title = null, ToolTipIcon icon = ToolTipIcon.None)
        {
            string fullmsg = message ?? "";
            if (title != null) fullmsg += ";" + title;
            if (icon != ToolTipIcon.None)
            {
                int iconIdx = -1;
                for (int i = 0; i < toolTipIcons.Length; i++)
                    if (icon.Equals(toolTipIcons[i])) iconIdx = i;
                if (iconIdx != -1) fullmsg += string.Format(";{0}", iconIdx);
            }
            // The "target", "source" and "notification" lines are the legacy line form. Asterisks
            // and spaces are trimmed from the target name written here, while createCommandToSend
            // receives target as passed.
            List<string> extraData = new List<string>()
            {
                "target;"+target.Trim('*', ' '),
                "source;"+Environment.MachineName,
                "notification;"+fullmsg
            };
            CommandToSend c = createCommandToSend(target, extraData, SendMethods.TcpClient);
            // The packet body carries the same text as the legacy notification line, so receivers
            // reading either form get the same message.
            c.packet.body = fullmsg;
            c.packet.type = CommandType.Notification;
            addCommandToQueueAndSend(c);
        }

        // only broadcast when strictly necessary
        public void sendActionToMachines(string action, List<RenderMachine> targets, SendMethods sendMethod = SendMethods.Auto)
        {
            // The "action;" line feeds executeLegacyCommand on receivers that read legacy lines.
            // The packet body repeats the action for the typed packet path.
            List<string> extraData = new List<string>
            {
                "action;" + action
            };
            // Find out if we need to broadcast or send individually
            BroadcastLists broadcastLists = groupByBroadcastList(targets);
            // All machines in the together group are covered by one command, so the action is sent
            // once for them. Each machine in the individual group gets its own command below.
            if (broadcastLists.together.Count > 0)
            {
                CommandToSend c = createCommandToSend(broadcastLists.together, CommandType.Legacy, lines: extraData);
                c.packet.body = action;
                c.packet.type = CommandType.Action;
                // sendMethod overrides whatever method createCommandToSend picked. The default is
                // Auto.
                c.method = sendMethod;
                addCommandToQueueAndSend(c);
            }
            foreach (RenderMachine machine in broadcastLists.individual)
            {
                CommandToSend c = createCommandToSend(machine, CommandType.Legacy, lines: extraData);
                c.packet.body = action;
                c.packet.type = CommandType.Action;
                c.method = sendMethod;
                addCommandToQueueAndSend(c);
            }
        }

        public void sendActionToMachine(string action, RenderMachine machine, SendMethods sendMethod = SendMethods.Auto)
        {
            sendActionToMachines(action, new List<RenderMachine>() { machine }, sendMethod);
        }

        /// <summary>
        /// Returns false and sends nothing when no machine has this name. Otherwise the action goes
        /// out with SendMethods.Auto.
        /// </summary>
        public bool sendActionToMachine(string action, string machineName)
        {
            RenderMachine machine = machineList.getMachineByName(machineName);
            if (machine == null) return false;
            sendActionToMachine(action, machine);
            return true;
        }

        public void sendActionToAllMachines(string action, bool removeOffline = true, bool removeThisMachine = false, bool removeRemoteMachines = false)
        {
            // With the defaults, offline machines are dropped and this machine is kept. A null
            // list means nothing is sent.
            List<RenderMachine> rl = machineList.FilterMachines(null, false, removeThisMachine, removeOffline: removeOffline, removeRemoteMachines: removeRemoteMachines);
            if (rl != null)
                sendActionToMachines(action, rl);
        }

        /// <summary>
        /// Every include flag defaults to false. FTP info goes out only when reports do, and
        /// automatic reports are always included.
        /// </summary>
        internal void sendSettingsToMachines(string[] machineNames = null, bool includeLicense = false, bool includeWorkFolder = false,
            bool includeReports = false, bool includeOptions = false, bool internalData = false, bool includeThreadOptions = false, bool includeUiSettings = false,
            bool includeCleanupSettings = false, string newWorkFolder = null)
        {
            List<string> settingsList = settings.getSettingsList(newWf: newWorkFolder, includeLicense: includeLicense, includeWorkFolder: includeWorkFolder, 
                includeReports: includeReports, includeFtpInfo: includeReports, includeOptions: includeOptions, privateSettings: internalData, includeThreadOptions: includeThreadOptions,
                includeUiSettings: includeUiSettings, includeCleanupSettings: includeCleanupSettings, includeAutoReports: true);

            // The settings are encoded once, and the same string is used both as the second legacy
            // line and as the packet body for every target.
            string settingsStr = Settings.Encode(settingsList);

            // settings will be sent via legacy for backwards compatibility
            List<string> extraData = new List<string>()
            {
                "settings;",
                settingsStr
            };

            List<RenderMachine> rml = null;
            // With no names given, the targets are all online machines other than this one. With
            // names given, every known machine with those names is used, whether online or not.
            if (machineNames == null)
            {
                rml = machineList.FilterMachines(removeThisMachine: true, removeOffline: true);
            }
            else
            {
                rml = GetMachines(machineNames);
            }
            if (rml == null)
            {
                return;
            }

            foreach (RenderMachine rm in rml)
            {
                if (rm == null) continue;

                CommandToSend c = createCommandToSend(rm, CommandType.Legacy, lines: extraData);
                c.packet.type = CommandType.Settings;
                c.packet.body = settingsStr;
                addCommandToQueueAndSend(c);
            }
        }

        /// <summary>
        /// Nothing is sent when machines is null, even though null is the default. The callers must
        /// pass the targets explicitly.
        /// </summary>
        internal void sendFolderDictionaryToMachines(RenderMachine[] machines = null, bool replaceAll = false)
        {
            if (machines == null) return;
            // Every dictionary is exported once to JSON, and the same JSON goes to each machine.
            string s = FolderDictionary.exportAllDictionariesToJson();
            foreach (RenderMachine rm in machines)
            {
                if (rm == null) continue;
                CommandToSend fullDictionary = createCommandToSend(rm, CommandType.FolderDictionaryMerge, s, lines: null);
                // A Merge packet adds to the receiver's dictionaries. replaceAll switches the type
                // to FolderDictionaryReplace.
                if (replaceAll)
                    fullDictionary.packet.type = CommandType.FolderDictionaryReplace;
                addCommandToQueueAndSend(fullDictionary);
            }
        }

        /// <summary>
        /// A null target is ignored. Otherwise this is the one-machine case of
        /// sendMachineInfoToMachines.
        /// </summary>
        public void sendMachineInfo(RenderMachine target, bool requestInfoBack = false, int? sourcePacketId = null)
        {
            if (target != null)
                sendMachineInfoToMachines(new List<RenderMachine>() { target }, requestInfoBack, sourcePacketId: sourcePacketId);
        }

        public void sendMachineInfoToMachines(List<RenderMachine> targets, bool requestInfoBack = false, bool removeOffline = true, int? sourcePacketId = null)
        {
            // rmi has no value when thisMachine is null. In that case the method logs an error and
            // sends nothing.
            MachineSharedInfo? rmi = thisMachine?.getSharedInfo();
            if (targets == null)
                targets = machineList.FilterMachines(removeOffline: removeOffline);

            if (!rmi.HasValue)
            {
                Log("ERROR: Couldn't send machine info because is null");
                return;
            }

            // The same JSON snapshot of this machine goes to every target, whether broadcast or
            // sent individually.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(rmi);
            BroadcastLists broadcastLists = groupByBroadcastList(targets);
            if (broadcastLists.together.Count > 0)
            {
                CommandToSend c = createCommandToSend(broadcastLists.together, CommandType.MachineInfo, json);
                // When answering another packet, the reply's id number is that packet's id
                // negated; for example, 42 becomes -42.
                if (sourcePacketId.HasValue)
                    c.packet.id.num = -sourcePacketId.Value;
                // MachineInfoTwoWay replaces MachineInfo when requestInfoBack is true, asking the
                // target to send its own info back.
                if (requestInfoBack)
                    c.packet.type = CommandType.MachineInfoTwoWay;
                addCommandToQueueAndSend(c);
            }
            foreach (RenderMachine machine in broadcastLists.individual)
            {
                CommandToSend c = createCommandToSend(machine, CommandType.MachineInfo, json);
                if (sourcePacketId.HasValue)
                    c.packet.id.num = -sourcePacketId.Value;
                if (requestInfoBack)
                    c.packet.type = CommandType.MachineInfoTwoWay;
                addCommandToQueueAndSend(c);
            }
        }

        /// <summary>
        /// Applies a machine's shared info, keyed by the packet's source name. Parse errors and
        /// other exceptions are caught and logged with the raw body.
        /// </summary>
        public void receiveMachineInfo(CommandPacket packet)
        {
            RenderMachine srm = machineList.getMachineByName(packet.source.name);
            try
            {
                MachineSharedInfo sharedInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<MachineSharedInfo>(packet.body);

                // An unknown sender that is not this machine is registered as a new RenderMachine.
                // Its default names are cleared, so the packet's source name is the only one it
                // has.
                if (srm == null && !thisMachine.IsSameMachine(packet.source.name))
                {
                    srm = new RenderMachine(this, false);
                    srm.Names.Clear();
                    srm.Name = packet.source.name;

                    srm.copyPropertiesFrom(sharedInfo);

                    machineList.addMachine(srm);
                    // This path returns before the UI refresh below, so a newly added machine
                    // appears in the list only through other refreshes.
                    thisMachine.writeInfo(); // writeInfo writes this machine's file from the object's info (and sets its IP to this one's)
                    return;
                }
                srm.copyPropertiesFrom(sharedInfo);
                // A direct info packet clears this flag on the known machine before the machine
                // list in the UI is redrawn.
                srm.reportedNotConnectedToWeb = false;
                updateMachineListInUI();

            }
            catch (Exception e)
            {
                LogError(e, $"Parsing MachineSharedInfo json: {packet?.body}");
            }
        }

        private BroadcastLists groupByBroadcastList(List<RenderMachine> targets)
        {
            // Converts to an array so both overloads share one set of grouping rules.
            return groupByBroadcastList(targets.ToArray());
        }

        /// <summary>
        /// Splits targets into a shared group and individual sends. The shared group holds only
        /// remote machines that accept more than IO commands, and it is used only when at least two
        /// targets are remote.
        /// </summary>
        private BroadcastLists groupByBroadcastList(RenderMachine[] targets)
        {
            BroadcastLists broadcastLists = new BroadcastLists()
            {
                together = new List<RenderMachine>(),
                individual = new List<RenderMachine>()
            };

            // Null targets give two empty lists, so the callers' loops send nothing.
            if (targets == null) return broadcastLists;

            // A single target, or none, never needs a broadcast.
            if (targets.Length < 2)
            {
                broadcastLists.individual.AddRange(targets);
                return broadcastLists;
            }

            int remoteMachines = 0;
            foreach (RenderMachine m in targets)
            {
                // The remote count includes remote machines limited to IO commands, even though
                // those are placed in the individual list.
                if (m.isRemote) remoteMachines++;
                if (m.onlySupportsIOCommands || !m.isRemote)
                    broadcastLists.individual.Add(m);
                else
                    broadcastLists.together.Add(m);
            }

            // For example, [local L, remote R1, remote R2] gives individual [L] and together [R1,
            // R2]. [L, R1] counts only one remote, so both end up individual.
            if (remoteMachines < 2)
            {
                broadcastLists.individual.AddRange(broadcastLists.together);
                broadcastLists.together.Clear();
            }

            return broadcastLists;
        }

        /// <summary>
        /// A null target is ignored. Otherwise this wraps the list overload.
        /// </summary>
        public void sendRenderJobStatusToMachines(RenderJob job, RenderMachine target, bool applyToOtherMachines = false)
        {
            if (target != null)
                sendRenderJobStatusToMachines(job, new List<RenderMachine>() { target }, applyToOtherMachines);
        }

        /// <summary>
        /// With no targets given, all online machines are used. applyToOtherMachines tells
        /// receivers to overwrite the job's main status, not only this machine's entry.
        /// </summary>
        public void sendRenderJobStatusToMachines(RenderJob job, List<RenderMachine> targets = null, bool applyToOtherMachines = false)
        {
            if (targets == null)
                targets = machineList.FilterMachines(removeOffline: true);

            // A missing job or status stops the send after a log line.
            if (job?.currentStatus == null)
            {
                Log("ERROR: Couldn't send job info because is null");
                return;
            }

            RenderJobStatusSharedInfo rjsi = new RenderJobStatusSharedInfo()
            {
                status = job.currentStatus,
                appliesToOtherMachines = applyToOtherMachines
            };
            // The receiver finds the job by this name through renderJobQueue.searchJobByName, so
            // the name is written into the status before serializing.
            rjsi.status.jobName = job.getName();

            string json = Newtonsoft.Json.JsonConvert.SerializeObject(rjsi);

            BroadcastLists broadcastLists = groupByBroadcastList(targets);
            if (broadcastLists.together.Count > 0)
            {
                // The shared group is sent through SendMethods.Web. Individual machines use the
                // default method picked by createCommandToSend.
                CommandToSend c = createCommandToSend(broadcastLists.together, CommandType.JobInfo, json, method: SendMethods.Web);
                addCommandToQueueAndSend(c);
            }
            foreach (RenderMachine machine in broadcastLists.individual)
            {
                CommandToSend c = createCommandToSend(machine, CommandType.JobInfo, json);
                addCommandToQueueAndSend(c);
            }
        }

        /// <summary>
        /// Applies a job status sent by another machine, or by this one. Nothing changes if either
        /// the source machine or the named job is unknown here.
        /// </summary>
        public void receiveJobStatus(CommandPacket packet)
        {
            // Machine info will be from serverpacket.source
            RenderMachine srm = machineList.getMachineByName(packet.source.name);
            if (srm == null)
            {
                Log("Couldn't update job status because source machine '" + packet?.source?.name + "' couldn't be found");
                return;
            }
            try
            {
                RenderJobStatusSharedInfo rjsi = Newtonsoft.Json.JsonConvert.DeserializeObject<RenderJobStatusSharedInfo>(packet.body);
                RenderJob rj = renderJobQueue.searchJobByName(rjsi?.status?.jobName);
                if (rj == null)
                {
                    Log("Couldn't update job status because Job '" + rjsi?.status?.jobName + "' couldn't be found. Json: '" + packet.body + "'");
                    return;
                }
                // The status is tagged with the sending machine so the per-machine lists and
                // dictionaries record it under that machine.
                rjsi.status.machine = srm;
                // The job's main status is overwritten only when the sender asked for that, or
                // when the sender is this machine.
                if (rjsi.appliesToOtherMachines || srm.isThisMachine)
                {
                    rj.currentStatus.copyStatusFrom(rjsi.status);
                    // Errors and warnings from another machine have their reason replaced with the
                    // sender's name, for example "Reported by NODE2".
                    if ((rj.currentStatus.status == "Error" || rj.currentStatus.status == "Warning") && !thisMachine.IsSameMachine(packet.source.name))
                        rj.currentStatus.reason = "Reported by " + packet.source.name;
                }
                // Runs whether or not the main status changed, so every report updates the
                // sender's own entry.
                rj.updateStatusOnAllListsAndDictionaries(rjsi.status);
                renderJobQueue.updateJobInTable(rj);
                UI.updateJobInfoWindow();
            }
            catch (Exception e)
            {
                LogError(e, $"Parsing RenderJobStatusSharedInfo json: {packet?.body}");
            }
        }


        /// <summary>
        /// Applies a render progress report to the job named in it. An unknown source or job is
        /// logged and ignored, and the job table and info window are refreshed afterwards.
        /// </summary>
        public void receiveRenderProgress(CommandPacket packet)
        {
            // Machine info will be from serverpacket.source
            RenderMachine srm = machineList.getMachineByName(packet.source.name);
            if (srm == null)
            {
                Log("Couldn't update job status because source machine '" + packet?.source?.name + "' couldn't be found");
                return;
            }
            try
            {
                RenderProgressTracker rp = Newtonsoft.Json.JsonConvert.DeserializeObject<RenderProgressTracker>(packet.body);
                RenderJob rj = renderJobQueue.searchJobByName(rp?.jobName);
                if (rj == null)
                {
                    Log("Couldn't update job status because Job '" + rp?.jobName + "' couldn't be found. Json: '" + packet.body + "'");
                    return;
                }
                rj.updateProgressFromProgressTracker(rp);
                renderJobQueue.updateJobInTable(rj);
                UI.updateJobInfoWindow();
            }
            catch (Exception e)
            {
                LogError(e, $"Parsing RenderJobStatusSharedInfo json: {packet?.body}");
            }
        }

        /// <summary>
        /// Reads one command file as a JSON CommandPacket, then decides whether to execute, delete
        /// or keep it. Any parse failure hands the same file to executeCommandFile_Legacy.
        /// </summary>
        private void executeIOCommandFile(string file, bool ignoreFromDropbox = false)
        {
            if (!File.Exists(file))
            {
                if (debugRemoteActions) Log("Execution Cancelled (file not found)", debugMessage);
                return;
            }
            // The file's write time is only a starting value. It is replaced by the packet's own
            // timestamp once parsing succeeds.
            DateTime timeWritten = File.GetLastWriteTime(file);
            double secsPassed = 0;

            // Check if we can delete the command based on when it was sent
            CommandPacket packet = null;
            string lines = "";

            // Read the command info
            try
            {
                lines = File.ReadAllText(file);
                if (debugRemoteActions) Log("File Content: " + lines, debugMessage);
                packet = Newtonsoft.Json.JsonConvert.DeserializeObject<CommandPacket>(lines);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                executeCommandFile_Legacy(file, ignoreFromDropbox);
                return;
            }
            catch (Exception e)
            {
                LogError(e, $"Reading and parsing content from file '({lines}'");
                executeCommandFile_Legacy(file, ignoreFromDropbox);
                return;
            }

            // Get the list of targets
            List<RenderMachine> targetMachines = new List<RenderMachine>();
            bool targeted = false;
            bool executeCmd = false;
            // A packet counts as targeted only if this machine is among its listed targets. Lists
            // naming only other or unknown machines fall into the untargeted branch below, the
            // same as a null list.
            if (packet.targets == null)
                targeted = false;
            else
            {
                foreach (RemoteMachine m in packet.targets)
                {
                    RenderMachine tm = machineList.getMachineByName(m.name);
                    if (tm != null)
                    {
                        targetMachines.Add(tm);
                        if (tm.isThisMachine)
                        {
                            targeted = true;
                            executeCmd = true;
                        }
                    }
                }
            }

            // Set the timestamp for the command
            timeWritten = packet.timestamp;

            // Seconds since the file was written
            secsPassed = (QuaviBex.DateTimeTools.NowWithOffset() - timeWritten).TotalSeconds;

            // If no target, verify if it's the first one written after
            // the last untargeted one
            if (!targeted)
            {
                executeCmd = timeWritten.CompareTo(lastUntargettedAction) == 1;
                // Untargeted files are never Dropbox-ignored, since other machines may still need
                // to read them.
                ignoreFromDropbox = false;
                if (debugRemoteActions && !executeCmd)
                    Log($"Execution Cancelled (Untargeted file datetime ({timeWritten}) " +
                        $"is not newer than last untargeted action ({lastUntargettedAction}))", debugMessage);

                lastUntargettedAction = timeWritten;
            }

            // If the file was written before we started the app, don't read
            // it and just delete it instead
            if (StartTime.CompareTo(timeWritten) == 1)
            {
                if (targeted && debugRemoteActions)
                    Log($"Skipping execution (requested while Render Boss was not running)");
                executeCmd = false;
            }

            // If targeted, skip if the file was written for way too long
            // Sometimes files get lost, don't want to keep them 
            // and possibly do unintended callbacks
            if (executeCmd && secsPassed > SECS_FOR_REQUEST_TIMEOUT)
            {
                if (debugRemoteActions)
                    Log($"Execution Cancelled (requested too long ago)", debugMessage);
                executeCmd = false;
            }

            // Delete command file if it was processed or one way too old
            bool deleteMe = targeted;
            if (deleteMe)
                Log("Deleting processed targeted file");
            else if (secsPassed > SECS_BEFORE_DELETING)
            {
                Log("Deleting command file (too old)");
                deleteMe = true;
            }

            // Try to delete it
            if (deleteMe)
            {
                try
                {
                    // Deletion runs on its own thread, so a locked or syncing file does not hold
                    // up command processing.
                    new Thread(() => QuaviBex.IO.TryDeleteFile(file)).Start();
                }
                catch (Exception e)
                {
                    log.add(e, "executeActionFile(" + file + ") - Deleting file.");
                }
            }

            else if (ignoreFromDropbox)
            {

                // Determine if we expect the job to exist in one of the remote boss,
                // in which case we don't want to ignore it
                foreach (RenderMachine tm in targetMachines)
                    if (tm.isRemote)
                    {
                        ignoreFromDropbox = false;
                        break;
                    }

                if (ignoreFromDropbox)
                    QuaviBex.IO.IgnoreDropboxPath(file);
            }
            if (!executeCmd) return;

            // The parsed packet goes through the same verification and dispatch as packets from
            // other transports, marked as arriving by IO.
            bool verified = verifyAndProcessIncomingPacket(packet, SendMethods.IO);
            if (!verified)
                return;
        }

        /// <summary>
        /// Reads the line format "key;value;...". Only "target" and "time" lines matter here, and
        /// the whole file is passed to executeLegacyCommand if it is to run.
        /// </summary>
        private void executeCommandFile_Legacy(string file, bool ignoreFromDropbox = false)
        {
            if (!File.Exists(file))
            {
                if (debugRemoteActions) Log("Execution Cancelled (file not found)", debugMessage);
                return;
            }
            // Used as the command time when the file has no "time" line or its value fails to
            // parse.
            DateTime timeWritten = File.GetLastWriteTime(file);
            double secsPassed = 0;

            // Check if we can delete the command based on when it was sent
            string[] lines = File.ReadAllLines(file);

            // Get the list of targets
            List<RenderMachine> targetMachines = new List<RenderMachine>();
            bool targeted = false;
            bool executeCmd = false;
            if (debugRemoteActions) Log("File Content: " + String.Join(" | ", lines), debugMessage);
            string[] targetParts = null;
            for (int i = 0; i < lines.Length; i++)
            {

                // Split always returns at least one element, so parts[0] is safe even on blank
                // lines. When several "target" lines exist, the last one wins.
                string[] parts = lines[i].Split(';');
                if (parts[0].Equals("target", StringComparison.OrdinalIgnoreCase))
                {
                    targetParts = parts;
                }
                else if (parts[0].Equals("time", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        timeWritten = DateTime.Parse(parts[1]);
                    }
                    catch (Exception e)
                    {
                        LogError(e, "Parsing DateTime from " + (parts.Length > 1 ? parts[1] : ""));
                    }
                }
            }

            // Seconds since the file was written
            secsPassed = (QuaviBex.DateTimeTools.NowWithOffset() - timeWritten).TotalSeconds;

            // A file with no "target" line is never executed here, and it is deleted only after
            // SECS_BEFORE_DELETING.
            if (targetParts != null)
            {
                // Tokens are read in order and the first decisive one ends the scan. For example,
                // on NODEB, "target;NODEA;NODEB" collects NODEA, then matches NODEB and runs as
                // targeted, while "target;-NODEB;*" stops at the exclusion and does not run.
                for (int j = 1; j < targetParts.Length; j++)
                {
                    string p = targetParts[j];
                    // Like the JSON path, "*" runs only if newer than lastUntargettedAction. If it
                    // is not newer, the scan goes on, so a later explicit name can still target
                    // this machine.
                    if (p.Equals("*"))
                    {
                        executeCmd = timeWritten.CompareTo(lastUntargettedAction) == 1;
                        targeted = false;
                        ignoreFromDropbox = false;
                        if (debugRemoteActions && !executeCmd)
                            Log($"Execution Cancelled (Untargeted file datetime ({timeWritten}) " +
                                $"is not newer than last untargeted action ({lastUntargettedAction}))", debugMessage);

                        lastUntargettedAction = timeWritten;

                        if (executeCmd)
                            break;
                    }
                    else if (p.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        targeted = true;
                        executeCmd = true;
                        break;
                    }
                    else if (p.Equals("-" + Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (debugRemoteActions) Log("Execution Cancelled (In ignore list: '-' symbol)", debugMessage);
                        executeCmd = false;
                        break;
                    }
                    else
                    {
                        if (ignoreFromDropbox)
                        {
                            // Add other machines that are going to run this command so 
                            // we know if we need to keep the file or not
                            RenderMachine tm = machineList.getMachineByName(p);
                            if (tm != null)
                                targetMachines.Add(tm);
                        }
                    }
                }
            }

            // If the file was written before we started the app, don't read
            // it and just delete it instead
            if (StartTime.CompareTo(timeWritten) == 1)
            {
                if (targeted && debugRemoteActions)
                    Log($"Skipping execution (requested while Render Boss was not running)");
                executeCmd = false;
            }

            // If targeted, skip if the file was written for way too long
            // Sometimes files get lost, don't want to keep them 
            // and possibly do unintended callbacks
            if (executeCmd && secsPassed > SECS_FOR_REQUEST_TIMEOUT)
            {
                if (debugRemoteActions)
                    Log($"Execution Cancelled (requested too long ago)", debugMessage);
                executeCmd = false;
            }

            // Delete command file if it was processed or one way too old
            bool deleteMe = targeted;
            if (deleteMe)
                Log("Deleting processed targeted file");
            else if (secsPassed > SECS_BEFORE_DELETING)
            {
                Log("Deleting command file (too old)");
                deleteMe = true;
            }

            // Try to delete it
            if (deleteMe)
            {
                try
                {
                    new Thread(() => QuaviBex.IO.TryDeleteFile(file)).Start();
                }
                catch (Exception e)
                {
                    log.add(e, "executeActionFile(" + file + ") - Deleting file.");
                }
            }

            else if (ignoreFromDropbox)
            {

                // Determine if we expect the job to exist in one of the remote boss,
                // in which case we don't want to ignore it
                foreach (RenderMachine tm in targetMachines)
                    if (tm.isRemote)
                    {
                        ignoreFromDropbox = false;
                        break;
                    }

                if (ignoreFromDropbox)
                    QuaviBex.IO.IgnoreDropboxPath(file);
            }
            if (!executeCmd) return;

            // Receives every line of the file, not just the target and time lines parsed above.
            executeLegacyCommand(lines);
        }


        /// <summary>
        /// Shows a tray message from a line shaped "notification;message;title;iconIndex;link".
        /// Only the message is required, and nothing is shown when
        /// settings.acceptRemoteNotifications is off.
        /// </summary>
        private void executeNotification(string line)
        {
            string[] parts = line.Split(';');
            if (parts[0] == "notification" && parts.Length > 1 && settings.acceptRemoteNotifications)
            {
                string msg = parts[1];
                string title = "";
                ToolTipIcon icon = ToolTipIcon.Info;
                if (parts.Length > 2)
                    title = parts[2];
                // A bad or out-of-range icon index is logged and the icon stays Info.
                if (parts.Length > 3)
                    try { icon = toolTipIcons[int.Parse(parts[3])]; }
                    catch (Exception e)
                    {
                        log.add(e, "parseAndShowNotification(" + line + ")  1");
                    }
                string link = null;

                // "~reports" in the link becomes the active report folder, with any "~workfolder"
                // in that folder replaced by settings.workfolder.
                if (parts.Length > 4)
                    link = parts[4].Replace("~reports", settings.getActiveReportFolder().Replace("~workfolder", settings.workfolder));
                // Double spaces are the line-break encoding inside the single-line message.
                msg = msg.Replace("  ", "\n");
                UI.trayMessage(msg, title, icon, 30000, link);
            }
        }

        /// <summary>
        /// Each null flag means "decide from current state". Web resets only if disconnected, a
        /// client only if it is disconnected, and the TCP server restarts only if it is active.
        /// </summary>
        internal void ResetConnections(
            bool? resetWeb = null, bool? resetServerConnections = null, bool? resetClients = null)
        {
            Log(" --- Resetting connections ---");
            if (resetWeb ?? !CommServerClient.isConnected())
            {
                Log(" -- Resetting Web Connection");
                CommServerClient.reconnect(true, 0, 2000);
            }

            // Only direct connections to other local machines are considered. Remote machines have
            // no client connection here, and every local machine is logged even when it is not
            // reset.
            foreach (RenderMachine m in machineList.machines)
                if (!m.isThisMachine && !m.isRemote)
                {

                    Log(" -- Resetting client connection to " + m.Name);
                    if (resetClients ?? !m.commClient.isConnected())
                        m.commClient.reconnect(true, 0, 5000);
                }
            if (resetServerConnections ?? TcpServer.Active)
            {
                // Runs on its own thread because of the waits. The server is stopped and, after 3
                // s, started again; after 1 s more, online non-remote machines are told to
                // reconnect their TCP clients.
                new Thread(() =>
                {
                    Log(" -- Stopping TCP Server");
                    stopTCPServer();
                    Thread.Sleep(3000);
                    Log(" -- Starting TCP Server");
                    startTCPServer();
                    Thread.Sleep(1000);
                    sendActionToAllMachines("reconnect tcp client", true, false, true);
                }).Start();
            }
        }

        /// <summary>
        /// Logs the web link, each local machine's client link and the TCP server's client list.
        /// The true argument is passed on every line.
        /// </summary>
        internal void PrintAllConnectionsInfo()
        {
            Log("     -- Connection Status --", true);
            Log("      --- Web Server: " + (CommServerClient.isConnected() ? "Connected" : "Not Connected"), true);
            Log("      --- Local Machines ---", true);
            List<RenderMachine> machines = machineList.machines;
            foreach (RenderMachine m in machines)
                if (!m.isThisMachine && !m.isRemote)
                    Log("         - " + m.Name + ": " + (m.commClient.isConnected() ? "Connected" : "Not Connected"), true);
            TcpServer.PrintClientList(true);
            Log("      ------------------", true);
        }
    }
}
