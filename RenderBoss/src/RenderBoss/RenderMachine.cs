/*
 * Holds the known state of one render node, either the machine this process runs on or a peer, and
 * moves that state between node files, line-based remote messages and the boss's broadcast calls.
 * A peer is loaded from a file through read, which tries JSON first and then the legacy line
 * format with retries. checkIfMachineTimedOutOffline then marks stale entries offline, and later
 * remote updates arrive through parse or setFromRemoteLines. For the local machine, setStatus
 * compares getStatusSum fingerprints and calls broadcastInfo. writeInfo builds getSharedInfo on
 * the caller's thread and writes it on a single background thread. Identity checks combine Name,
 * the accumulated Names list and a MAC dictionary, and connection choices depend on ping time
 * (isRemote) and version gating (onlySupportsIOCommands).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.IO;

using Newtonsoft.Json;

using QuaviBex;

using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RenderBoss
{
    public class RenderMachine : SelfLogging
    {
        #region Declareations

        /// <summary>
        /// Created in the boss-based and file-based constructors only, so an instance built from
        /// lines alone leaves this null.
        /// </summary>
        internal BossCommClient commClient;
        internal RenderJob currentRender;

        /// <summary>
        /// Every name this machine has been seen under, filled through AddName (including from the
        /// Name setter) and searched by HasName.
        /// </summary>
        public List<string> Names { get; } = new List<string>();
        private string _name = "";

        public bool ForceConnectionLocal { get; set; } = false;
        internal void setPingMillis(double newPing) => pingMillis = newPing;
        /// <summary>
        /// Counts as remote when the ping is negative or above 6000 ms, unless forced local: 0 (the
        /// default) or 250 is local, while -1 or 7000 is remote.
        /// </summary>
        internal bool isRemote { get => !ForceConnectionLocal && (pingMillis < 0 || pingMillis > 6000); }

        internal bool propertiesChanged = true;
        internal bool reportedNotConnectedToWeb = false;

        /// <summary>
        /// AddName runs before _name changes, so the new value is compared against the old Name;
        /// setting "a" then "B" leaves "B" in Names.
        /// </summary>
        public string Name { get => _name; set { AddName(value); _name = value; } }
        public string OS { get; set; } = "";
        public string Status { get; set; } = STATUS_OFFLINE;
        private string _shortStatusUI = "";
        private bool? _onlySupportsIOCommands = null;
        private string _appVersion = null;
        public string WorkFolderPath { get; set; }
        public string IP { get; set; } = "";
        public string LocalIP { get; set; } = "";

        public string UUID { get; set; }
        public string RenderName { get; set; } = "";
        public string Nickname { get; set; }
        public string StatusDetails { get; set; } = "";
        private string _statusUI = "";
        public long FreeRam { get; set; } = -1;
        public int CpuUsage { get; set; } = -1;
        /// <summary>
        /// Starts 46 seconds in the past, so the first setStatus call sees more than 45 seconds
        /// since the last update and writes immediately.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now.AddSeconds(-46);
        /// <summary>
        /// Copy of LastUpdated taken right after a remote line update, marking when the remote side
        /// last reported.
        /// </summary>
        internal DateTime lastUpdatedByRemote = DateTime.MinValue;
        internal DateTime lastFailedCommunication = DateTime.MinValue;
        public int framesRendered { get; set; } = -1;
        internal string Filepath { get; set; }
        internal string ContentFile { get; set; }
        public string[] MacAddresses { get; set; }




        /// <summary>
        /// Computed on first read and cached, so later changes to AppVersion or OS do not change
        /// the answer. The threshold passed to CompareVersions is chosen by isMacOS, and the result
        /// is true when that comparison is positive.
        /// </summary>
        public bool onlySupportsIOCommands
        {
            get
            {
                if( !_onlySupportsIOCommands.HasValue)
                {
                    if (isMacOS()) _onlySupportsIOCommands = (QuaviBex.Versioning.CompareVersions("1.0.0.0", AppVersion) > 0);
                    else _onlySupportsIOCommands = (QuaviBex.Versioning.CompareVersions("1.2.0.17", AppVersion) > 0);
                }
                return _onlySupportsIOCommands.Value;
            }
        }

        internal string Checksum
        {
            get
            {
                // Flips to true once more than five minutes pass without an update, so the
                // checksum changes even when no field does.
                bool checkSeconds = ((DateTime.Now - LastUpdated).TotalMinutes > 5);//if greater than five minutes since last update, changes made here
                // Integer division buckets the readings so small changes don't alter the sum:
                // CpuUsage 45 and 59 both give 2, 60 gives 3. The -1 flags separate unknown values
                // from real zeros.
                string statSum = string.Format("{0}{1}{2}{3}", CpuUsage / 20, FreeRam / 2000, CpuUsage == -1, FreeRam == -1); //roughly category changes
                string sum = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}", //Create a checksum
                    Name, Status, ShortStatusUI, VideoRenderPolicy, currentRender, statSum, IP, Threads, RenderName, checkSeconds, pingMillis);
                // Lowercasing makes changes that only affect letter case produce the same
                // checksum.
                sum = sum.ToLower();

                return sum;


            }
        }
        internal bool awaitingPing { get; set; } = false;
        internal bool notifyOnPingBack { get; set; } = false;
        /// <summary>
        /// Set only through setPingMillis or from saved settings in the file constructor. The
        /// default of 0 keeps an unpinged machine local in isRemote.
        /// </summary>
        internal double pingMillis { get; private set; } = 0;
        internal DateTime lastPingSent = DateTime.MinValue;
        internal Thread pingWaiterThread = null;



        
        public string ShortStatusUI
        {
            get
            {
                // The stored label is shown only while rendering. In any other state the text
                // comes from Status and StatusDetails.
                if (Status == STATUS_RENDERING && !String.IsNullOrWhiteSpace(_shortStatusUI)) return _shortStatusUI;
                return getStatusForUI();
            }
            set { _shortStatusUI = value; }
        }
        public string AppVersion
        {
            get
            {
                // With no version assigned, this reports the running application's own version.
                if (_appVersion == null) return RenderBoss.Info.Version;

                return _appVersion;
            }
            set { _appVersion = value; }
        }

        /// <summary>
        /// Builds the name used to match machines, for example Name "Box" with MacAddresses
        /// {"A1","B2"} gives "Box:A1:B2". With defaultToMachineName set, or with no MACs, it is
        /// just Name.
        /// </summary>
        public string GetNetName(bool defaultToMachineName = false)
        {
            if( defaultToMachineName)
            {
                return Name;
            }
            string netName = Name;
            if (MacAddresses != null)
                if (MacAddresses.Length != 0)
                    netName += ":" + String.Join(":", MacAddresses);
            return netName;
        }

        public bool HasName(string name)
        {
            if (String.IsNullOrWhiteSpace(name)) return false;
            // The current Name is matched case-insensitively, but the Names list lookup uses the
            // list's default ordinal comparison.
            if (name.Equals(Name, StringComparison.OrdinalIgnoreCase)) return true;
            if (Names.Contains(name)) return true;
            return false;
        }




        /// <summary>
        /// Anything other than exactly "win" counts as macOS, including the empty default, so a
        /// machine whose OS was never set is treated as macOS.
        /// </summary>
        public bool isMacOS()
        {
            return !OS.Equals("win");
        }


        public void AddNamesFromMachine(RenderMachine machine)
        {
            if (machine == null) return;
            AddName(machine.Name);
            foreach (string s in machine.Names)
                AddName(s);
        }

        /// <summary>
        /// Blank names and names already known through HasName are skipped, which keeps Names free
        /// of repeats of the current Name.
        /// </summary>
        public void AddName(string name) 
        {
            if (String.IsNullOrWhiteSpace(name)) return;
            if (HasName(name)) return;
            Names.Add(name);
        }


        public bool IsSameMachine(RenderMachine comparisonMachine)
        {
            if (comparisonMachine == null) return false;
            return IsSameMachine(comparisonMachine.GetNetName(false));
        }
        /// <summary>
        /// Tries, in order, an exact net-name match, the first colon segment as a known name, and
        /// then every segment as a MAC. "Box:A1:B2" against "Box:A1" fails the first check but
        /// matches on "Box".
        /// </summary>
        public bool IsSameMachine(string NetName)
        {
            if (String.IsNullOrWhiteSpace(NetName)) return false;
            if (NetName.Equals(GetNetName(false))) return true;
            string[] segs = NetName.Split(':');
            if (HasName(segs[0])) return true;
            
            return containsMac(segs); //Will match the second part
        }
        
        public string StatusUI
        {
            get
            {
                if (String.IsNullOrWhiteSpace(_statusUI)) return getStatusForUI();
                return _statusUI;
            }
            set { _statusUI = value; }
        }
        public int Threads { get; set; } = 0;
        public int VideoRenderPolicy { get; set; }
        /// <summary>
        /// Passed as the extra argument to logging calls to mark them as this class's debug output.
        /// Assignments are ignored.
        /// </summary>
        private string debug { get { return Logger.print_debug_renderMachine; } set { } }
        public bool isThisMachine { get; private set; } = false;
        internal void setIsThisMachine(bool isThisMachine)
        {
            this.isThisMachine = isThisMachine;
        }
        internal bool isConnectingToClient = false;

        public List<TcpClientHandler> tcpClients = new List<TcpClientHandler>();

        /// <summary>
        /// A null name marks the cache as empty until sharedInfo fills it.
        /// </summary>
        private MachineSharedInfo _sharedInfo = new MachineSharedInfo() { name = null }; 

        /// <summary>
        /// While true, checkIfMachineTimedOutOffline skips the old-version exemption and the second
        /// stale-time branch.
        /// </summary>
        public bool fileLocked = true;
        private string lastStatusSum = "";
        private string classChannel = typeof(RenderMachine).Name;



        private readonly Logger log = new Logger();

        /// <summary>
        /// Lookup used by containsMac. It is rebuilt from MacAddresses by updateMacDictionary and
        /// is not updated when MacAddresses is assigned directly.
        /// </summary>
        private Dictionary<string, bool> macAddressDictionary = new Dictionary<string, bool>();
        private readonly RenderBoss boss;
        #endregion

        internal RenderMachine(RenderBoss main, bool isThisMachine = false)
        {

            boss = main;

            // The client receives Name as it stands here, which is still the empty initial value,
            // before the local machine's name is assigned below.
            commClient = new BossCommClient(Name);
            Status = STATUS_PAUSED;
            if (isThisMachine)
            {
                this.isThisMachine = true;
                Name = Tools.ThisMachineName(false);
                UUID = Tools.ThisMachineID();
                MacAddresses = LANTools.GetAllMacAddresses();
                // Must follow the MacAddresses assignment so containsMac sees the local addresses.
                updateMacDictionary();
            }
        }

        /// <summary>
        /// Loads a peer from its node file, applies the stale-status check and then builds the
        /// client, so the client gets the name read from the file.
        /// </summary>
        internal RenderMachine(RenderBoss main, FileInfo file)
        {
            boss = main;
            Filepath = file.FullName;
            read();
            checkIfMachineTimedOutOffline();
            commClient = new BossCommClient(Name);


            try
            {
                // Any failure reading saved pings or forced-local settings is swallowed, leaving
                // the ping at 0 and the connection not forced local.
                if (boss.settings.pings.ContainsKey(Name)) pingMillis = boss.settings.pings[Name];
                // Forced local when any settings entry with a true value names this machine under
                // any of its known names.
                ForceConnectionLocal = boss.settings.forceMachinesToLocal.Any(f => f.Value && HasName(f.Key)); // read() capitalizes Name
            }
            catch (System.Exception) { }
        }

        public RenderMachine(string[] lines)
        {
            parse(lines);
            checkIfMachineTimedOutOffline();
            // Set after parsing, so machines built from legacy lines always report Windows
            // regardless of the file.
            OS = "win";

        }
        
        /// <summary>
        /// Asks the peer to open a connection back to us. It is skipped for ourselves and, unless
        /// forced, when any TCP handler is already active.
        /// </summary>
        public void requestIncomingConnectionAsClient(bool force = false)
        {
            if (this.isThisMachine) return;
            if (!force)
            {
                if (hasActiveClients()) return;
            }

            boss.sendActionToMachine("reconnect tcp client", this, SendMethods.Auto);
        }
        public bool hasActiveClients()
        {
            if (tcpClients == null) return false;

            foreach (TcpClientHandler client in tcpClients)
                if (client.isActive()) return true;


            return false;
        }

        /// <summary>
        /// Opens an outgoing client connection unless this is the local machine, a connection
        /// attempt is in progress, or (without force) the client is already connected.
        /// </summary>
        public void connectAsClient(bool force = false)
        {
            if (this.isThisMachine) return;
            if (isConnectingToClient) return;
            if (!force)
            {
                if (commClient != null)
                    if (commClient.isConnected()) return;
            }
            // Guard flag against overlapping attempts. Each exit path below resets it, including
            // both failure paths.
            isConnectingToClient = true;
            try
            {
                commClient.connectToMachine(this, boss?.getOnMessageFunctionForClient(commClient, SendMethods.TcpClient));
                isConnectingToClient = false;
                Log("Connected to " + commClient.Name, null);
            }
            catch (System.Net.Sockets.SocketException se)
            {
                isConnectingToClient = false;
                Log("Could not connect to " + commClient.Name + " (" + se.Message + ")", null);
            }
            catch (Exception x)
            {
                isConnectingToClient = false;
                LogError(x, "Trying to connect to " + commClient.Name, true, false);
            }
        }


        #region Read/Write

        /// <summary>
        /// JSON is tried first, and the legacy line reader runs only when read_json returns false.
        /// </summary>
        public void read()
        {
            if (Filepath == null) { Log("Couldn't read because filepath is null"); return; }

            bool success = read_json();

            if (!success) read_legacy();
        }

        /// <summary>
        /// Reads Filepath plus ".json". Malformed JSON is logged at debug level and any other
        /// failure as an error; both return false so read falls back to the legacy format.
        /// </summary>
        internal bool read_json()
        {
            String file = Filepath + ".json";
            FlexFile flex = new FlexFile(file);
            try
            {
                string text = flex.readText();

                var json = JsonConvert.DeserializeObject<MachineSharedInfo>(text);

                Log("   <== MachineInfo (IO) from " + json.name + " (" + json.status + ")", null);
                copyPropertiesFrom(json);
                // Files without MAC addresses get an empty array so later code can enumerate
                // without a null check.
                if (MacAddresses == null) MacAddresses = new string[0];
                updateMacDictionary();
                return true;
            }
            catch (JsonReaderException)
            {
                Log("Couldn't read machine " + flex?.Name + " file as JSON", debug);
                return false;
            }
            catch (Exception x)
            {
                LogError(x, "Finding Machine JSON Files", true, false);
                return false;
            }
        }

        /// <summary>
        /// Duplicate MAC entries raise ArgumentException on Add and are skipped, so each address
        /// appears once with the value true.
        /// </summary>
        private void updateMacDictionary()
        {
            macAddressDictionary.Clear();
            if (MacAddresses == null) return;
            foreach (string mac in MacAddresses)
            {
                try
                {
                    macAddressDictionary.Add(mac, true);

                }
                catch (ArgumentException) { } //Key already present
            }
        }

        /// <summary>
        /// Runs on its own thread. While the machine stays offline, it sends "request machine info"
        /// over each method in turn, waiting 8 seconds before the first try and after each one.
        /// Four local methods take about 40 seconds in the worst case.
        /// </summary>
        internal void getStatusStubborn()
        {
            new Thread(() =>
            {
                if (isThisMachine) return; //Already have current status, cannot get from ourself!

                List<SendMethods> methodsToTry = new List<SendMethods>();

                int waitTime = 8000;
                Thread.Sleep(waitTime);

                // Machines limited to file-based commands cannot answer the request, so the loop
                // is never started for them.
                if( onlySupportsIOCommands) //Do nothing, because request percentage will not work, and that's how stubborn machine works
                {
                    return;
                }

                // Remote machines are reached only through the web route, while local ones try
                // both TCP directions, then web, then automatic selection.
                if (isRemote)
                {
                    methodsToTry.Add(SendMethods.Web);
                }
                else
                {
                    methodsToTry.Add(SendMethods.TcpClient);
                    methodsToTry.Add(SendMethods.TcpServer);
                    methodsToTry.Add(SendMethods.Web);
                    methodsToTry.Add(SendMethods.Auto);
                }

                foreach (SendMethods method in methodsToTry)
                {
                    if (RenderBoss.Exiting) return;
                    if (Status != STATUS_OFFLINE) return; //machine came back online
                    Log(String.Format("Stubbornly attempting to connect to {0} via {1}", Name, method));
                    boss.sendActionToMachine("request machine info", this, method);
                    Thread.Sleep(waitTime);
                    if (Status != STATUS_OFFLINE)//machine came back online
                    {
                        Log(String.Format("Stubborness worked for {0} ({1})", Name, method));
                        return; //machine came back online
                    }

                    // Once the web server has reported this machine as not connected, trying the
                    // remaining methods is abandoned after the web attempt.
                    if (method == SendMethods.Web && reportedNotConnectedToWeb) //This is an unnecessary extra call to the server if we already asked it.
                    {
                        Log("Stubborn method stopping because Web Communications Server reported " + Name + " is not connected.");
                        return;
                    }
                }
                Log("Stubborness didn't work for " + Name + ". Maybe machine is actually offline.");
                return; //Stubborness didn't work. Machine is probably actually offline.
            }).Start();
        }

        /// <summary>
        /// Copies fields from a deserialized node record. The Name setter also registers the
        /// capitalized name in Names.
        /// </summary>
        internal void copyPropertiesFrom(MachineSharedInfo json)
        {
            Name = TextTools.Capitalize(json.name);
            Nickname = TextTools.Capitalize(json.nickname);
            Status = json.status;
            UUID = json.id;
            AppVersion = json.version;
            OS = json.os;
            RenderName = json.rendering;
            ShortStatusUI = json.label;
            CpuUsage = json.cpu;
            Threads = json.threads;
            FreeRam = json.ram;
            IP = json.ip;
            LocalIP = json.localIp;
            VideoRenderPolicy = json.videoPolicy;
            WorkFolderPath = json.workFolder;
            try
            {
                // An unparsable timestamp becomes DateTime.MinValue, which the stale check then
                // treats as long past, so the machine is marked offline.
                LastUpdated = DateTime.Parse(json.lastWriteTime);
            }
            catch (Exception)
            {
                LastUpdated = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Up to five attempts, each followed by a random 20–99 ms pause. An empty file or a read
        /// error counts as a failed attempt, and only a non-empty read stops early.
        /// </summary>
        public void read_legacy()
        {

            if (Filepath == null) { Log("Couldn't read because filepath is null"); return; }
            FlexFile flex = new FlexFile(Filepath);
            Logger.Add("Reading " + flex.Name, debug);
            int retries = 0;
            while (retries < 5)
            {
                try
                {
                    string[] lines = flex.readLines();
                    if(lines.Length > 0)
                    {
                        // The temporary instance has already been parsed, given OS "win" and
                        // passed through the stale check before it is handed to CopyPropertiesT
                        // with this instance.
                        RenderMachine info = new RenderMachine(lines);
                        Tools.CopyPropertiesT<RenderMachine, RenderMachine>(info, this, null);
                        return;
                    }
                    
                }
                catch (Exception x)
                {
                    Logger.Add(x, "Reading and parsing file File:" + Filepath, true, true);
                }
                int waitTime = new Random().Next(20, 100); //wait a few tenths of a second
                System.Threading.Thread.Sleep(waitTime);
                retries++;
            }
            Log("ERROR - Could not read lines from " + Filepath);
        }

        /// <summary>
        /// Applies a remote line update, then records the resulting LastUpdated as the time of the
        /// last remote report.
        /// </summary>
        internal void setFromRemoteLines(string[] lines)
        {
            parse(lines);
            lastUpdatedByRemote = LastUpdated;
        }

        /// <summary>
        /// Each line is "key;value" with case-insensitive keys, for example "cpu;45" sets CpuUsage
        /// to 45. Unknown keys and lines without a semicolon are ignored, and only the text after
        /// the first semicolon up to the next one is used.
        /// </summary>
        private void parse(string[] lines)
        {

            foreach (string str in lines)
            {
                var segs = str.Split(';');
                if (segs.Length > 1)
                {
                    if (segs[0].Equals("name", StringComparison.OrdinalIgnoreCase)) Name = segs[1];
                    if (segs[0].Equals("status", StringComparison.OrdinalIgnoreCase)) Status = segs[1];
                    if (segs[0].Equals("version", StringComparison.OrdinalIgnoreCase)) AppVersion = segs[1] + "*";
                    if (segs[0].Equals("rendering", StringComparison.OrdinalIgnoreCase)) RenderName = WebUtility.UrlDecode(segs[1]);
                    if (segs[0].Equals("label", StringComparison.OrdinalIgnoreCase)) ShortStatusUI = segs[1];
                    if (segs[0].Equals("lastWriteTime", StringComparison.OrdinalIgnoreCase))
                    {
                        try { LastUpdated = DateTime.Parse(segs[1]); }
                        catch (Exception)
                        {
                            LastUpdated = DateTime.MinValue; //special value for easy debugging
                        }
                    }
                    // Non-numeric values leave the previous reading in place rather than failing
                    // the whole parse.
                    if (segs[0].Equals("cpu", StringComparison.OrdinalIgnoreCase)) { try { CpuUsage = int.Parse(segs[1]); } catch (Exception) { } }
                    if (segs[0].Equals("threads", StringComparison.OrdinalIgnoreCase)) { try { Threads = int.Parse(segs[1]); } catch (Exception) { } }
                    if (segs[0].Equals("ram", StringComparison.OrdinalIgnoreCase)) { try { FreeRam = long.Parse(segs[1]); } catch (Exception) { } }
                    if (segs[0].Equals("ip", StringComparison.OrdinalIgnoreCase)) IP = segs[1];
                    if (segs[0].Equals("localIp", StringComparison.OrdinalIgnoreCase)) LocalIP = segs[1];
                    if (segs[0].Equals("videoPolicy", StringComparison.OrdinalIgnoreCase)) { try { VideoRenderPolicy = int.Parse(segs[1]); } catch (Exception) { } }
                    
                    
                }
            }


        }
        #endregion


        /// <summary>
        /// Sets StatusDetails to the last-seen time (or date when 23 hours or more have passed) and
        /// switches to offline when more than five minutes have passed, unless the old-version
        /// exemption applies.
        /// </summary>
        private void checkIfMachineTimedOutOffline()
        {
            bool removeOldMachines = true;
            #region Check the application version

            if (!fileLocked)
            { //Don't perform these checks on live machines
                if (AppVersion != null)
                {
                    var versionSegs = AppVersion.Replace("(BETA)", "").Trim().Split('.');
                    if (versionSegs.Length == 4)
                        if (versionSegs[0] == "1" && versionSegs[1] == "0" && versionSegs[2] == "0")
                        {
                            try
                            {
                                int midVersion = int.Parse(versionSegs[3]); //Get the last version
                                if (midVersion <= 88) removeOldMachines = false; //Minor version 88 or lower are not auto-offlined
                            }
                            catch (Exception) { }
                        }
                }
            }
            #endregion

            double hoursSinceLastUpdate = (DateTime.Now - LastUpdated).TotalHours;
            if (hoursSinceLastUpdate >= 23)
            {
                StatusDetails = LastUpdated.ToShortDateString(); //show old date
            }
            else
                StatusDetails = LastUpdated.ToShortTimeString(); //show old time

            if (removeOldMachines)
            {
                // A machine that was rendering when it went silent gets a possibly-crashed note
                // before being set offline.
                if ((DateTime.Now - LastUpdated).TotalMinutes > 5) //change status to offline after no activity for some time
                {
                    if (Status == RenderMachine.STATUS_RENDERING) StatusDetails = "Last Seen: " + StatusDetails + " - Possibly Crashed)";
                    Status = RenderMachine.STATUS_OFFLINE;
                    LogDebug("Auto-Offlining Machine " + Name + " (1)");
                }
                else
                {
                    if (!fileLocked && LastUpdated.AddMinutes(5).CompareTo(DateTime.Now) == -1)
                    {
                        StatusDetails = "Last Seen: " + StatusDetails;
                        LogDebug("Auto-Offlining Machine " + Name + " (2)");
                    }
                    else
                    {
                        StatusDetails = "";
                        LogDebug("Auto-Offlining Machine " + Name + " (3)");
                    }
                }
            }
        }

        /// <summary>
        /// Index 0, 1 and 2 give "Always", "When Needed" and "Never". Any other policy value throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string videoRenderPolicyText()
        {
            return RenderPolicy[VideoRenderPolicy];
        }

        /// <summary>
        /// True as soon as any entry is a known MAC. Non-MAC entries such as the name segment
        /// simply fail the lookup.
        /// </summary>
        public bool containsMac(string[] macs)
        {//If any mac matches a macs in this machine...
            foreach (string mac in macs)
                if (containsMac(mac)) return true;
            return false;
        }
        /// <summary>
        /// Every stored value is true, so the result is true for a known address and false when the
        /// key is missing. A null address fails inside the lookup and is logged, then reported as
        /// false.
        /// </summary>
        public bool containsMac(string mac)
        {
            try
            {
                return macAddressDictionary[mac];
            }
            catch (KeyNotFoundException)
            {
                return false;
            }
            catch (Exception x )
            {
                LogError(x, "Trying to find mac address '" + mac + "' in this machine.", true, false);
                return false;
            }
        }

        
        /// <summary>
        /// Status goes through TextTools.Capitalize, with StatusDetails added in parentheses when
        /// it is not blank.
        /// </summary>
        internal string getStatusForUI()
        {
            string msg = TextTools.Capitalize(Status);
            if (!String.IsNullOrWhiteSpace(StatusDetails)) msg += " (" + StatusDetails + ")";
            return msg;
        }


        internal string getMachineStatus()
        {
            return Status;
        }

        /// <summary>
        /// Fingerprint that setStatus compares to decide whether to broadcast. It includes the
        /// running thread count, so boss and its threadManager must be set.
        /// </summary>
        internal string getStatusSum()
        {
            string statusSum = String.Format("{0}|{1}:{2}|{3}:{4}|{5}|{6}{7}|{8}", 
                Status, StatusUI, StatusDetails, currentRender?.getName(), currentRender?.RenderedFrames, VideoRenderPolicy, LastUpdated, IP, boss.threadManager.getRunningThreadCount());
            return statusSum;
        }

        /// <summary>
        /// Updates status and details and broadcasts when something visible changed, when forced,
        /// or when more than 45 seconds have passed since LastUpdated.
        /// </summary>
        internal void setStatus(string newStatus, string newStatusUI = null, string reason = "", bool forceWrite = false)
        {
            string oldStatus = this.Status;

            var timeSinceLastUpdate = (DateTime.Now - LastUpdated).TotalSeconds;


            bool oldStatusIsSame = oldStatus.Equals(newStatus);
            if( newStatus != oldStatus)
            {
                // Coming back from offline triggers a ping refresh on every machine before the new
                // status is applied.
                if(oldStatus.Equals(STATUS_OFFLINE))
                {
                    boss.sendActionToAllMachines("update all pings", true, false, false);
                }
            }
            Status = newStatus;
            // The default empty reason clears StatusDetails. Passing null keeps the existing
            // details.
            if (reason != null) StatusDetails = reason;
            if (newStatusUI != null) this.StatusUI = newStatusUI;
            bool statusChanged = lastStatusSum != getStatusSum();
            lastStatusSum = getStatusSum();

            // broadcastInfo resets LastUpdated, so the 45-second periodic write counts from the
            // last broadcast.
            if (statusChanged || forceWrite || timeSinceLastUpdate > 45)
            { //Statuses will be updated every 30 seconds out of reliability (Actually every 45 (see where we don't update LastUpdated))
                log?.add(String.Format("Writing Status {0} -> {1} (UI: {2})  ForceWr: {3} Time Since Last Update: {4}", oldStatus, newStatus, newStatusUI, forceWrite, timeSinceLastUpdate), debug);
                int attempt = 0;
                // Up to three broadcast attempts with a 50 ms pause after each failure. Failures
                // are logged but never rethrown.
                while (attempt < 3)
                {
                    try
                    {
                        broadcastInfo();
                        break;
                    }
                    catch (Exception x)
                    {
                        LogError(x, String.Format("Writing Machine Status (attempt {0})", attempt + 1));
                        System.Threading.Thread.Sleep(50);
                    }
                    attempt++;
                }

            }

        }


        /// <summary>
        /// Built on first access and cached afterwards. getSharedInfo always sets the name from
        /// Environment.MachineName, so the cache is not rebuilt.
        /// </summary>
        public MachineSharedInfo sharedInfo
        { 
            get
            {
                if (_sharedInfo.name == null) _sharedInfo = getSharedInfo();
                return _sharedInfo;
            }
        }

        /// <summary>
        /// Builds the record that is sent and written for a node. The name, OS, CPU, RAM and IP
        /// readings come from the host running this code, while the other fields come from this
        /// instance. It can also change ShortStatusUI and IP.
        /// </summary>
        public MachineSharedInfo getSharedInfo()
        {

            string job = string.Empty;
            // Frames use "total;FramesMM;rendered", with -1 for each part when nothing is
            // rendering.
            string frames = "-1;-1;-1";
            if (Status == STATUS_RENDERING && currentRender != null)
            {
                // With zero target threads but threads still running, the render is winding down,
                // so the label shows "Stopping" and the job name and frames stay empty.
                if (boss.threadManager.targetThreads == 0 && boss.threadManager.getRunningThreadCount() > 0)//machine is paused and rendering
                {
                    ShortStatusUI = "Stopping " + currentRender.getName().Replace(Environment.NewLine, "") + "...";
                } else
                {
                    job = TextTools.UrlEncode(currentRender.getName().Replace(Environment.NewLine, ""));
                    if (currentRender != null) frames = string.Format("{0};{1};{2}", currentRender.bossInfoLocal.totalFrames, currentRender.FramesMM, currentRender.RenderedFrames);
                }
            }
            var cpuAvg = (int)PerformanceData.GetCpuAverage();
            var ram = (long)PerformanceData.GetFreeRam();
            // With fewer than 10 CPU readings or a zero average, the last stored CpuUsage is sent
            // instead.
            if (PerformanceData.GetCpuReadings() < 10 || PerformanceData.GetCpuAverage() == 0f) cpuAvg = CpuUsage;
            string ipv4s = string.Empty;
            // If the address lookup fails, IP keeps its previous value and the local address list
            // stays empty.
            try
            {
                ipv4s = string.Join(";", QuaviBex.LANTools.GetLocalIPv4Addresses());
                IP = QuaviBex.LANTools.GetLocalIPv4();
            }
            catch (Exception) { }

            int threads = -1;
            if (boss?.threadManager != null) threads = boss.threadManager.getRunningThreadCount();

            MachineSharedInfo json = new MachineSharedInfo()
            {
                name = Environment.MachineName,
                nickname = this.Nickname,
                os = QuaviBex.Tools.GetOSId(),
                id = UUID,
                status = Status,
                rendering = job,
                frames = frames,
                label = ShortStatusUI,
                videoPolicy = VideoRenderPolicy,
                lastWriteTime = DateTimeTools.NowZulu(false),
                ip = IP,
                localIp = ipv4s,
                version = AppVersion.Trim(new char[] { ' ', '\n' }),
                ram = ram,
                cpu = cpuAvg,
                threads = threads,
                workFolder = WorkFolderPath,
            };
            // For the local machine, the work folder comes from the boss settings rather than this
            // instance.
            if (isThisMachine) json.workFolder = boss.settings.workfolder;
            return json;
        }



        /// <summary>
        /// LastUpdated is stamped before sending, so the outgoing record and the setStatus timer
        /// both use the send time.
        /// </summary>
        internal void broadcastInfo(bool requestInfoBack = false)
        {
            LastUpdated = DateTime.Now;
            boss.sendMachineInfoToMachines(null, requestInfoBack, true);
        }

        internal void requestInfoUpdate()
        {
            boss.sendActionToMachine("request machine info", this, SendMethods.Auto);
        }

        /// <summary>
        /// At most one write runs at a time. The thread clears this field when it finishes.
        /// </summary>
        Thread machineWritingThread;

        /// <summary>
        /// Writes this host's record into the machines folder, either the boss default or the one
        /// under the given work folder. It builds the record on the calling thread and hands the
        /// file write to a background thread.
        /// </summary>
        internal void writeInfo(string workFolder = null)
        {
            DirectoryInfo machinesDir = null;

            Log("Saving Machine Info");
            if (boss == null) return;
            if( machineWritingThread != null)
                if( machineWritingThread.IsAlive)
                {
                    Log("Machine Writing thread is already active");
                    return;
                }
            if (workFolder == null) machinesDir = boss.getMachinesDir();
            else machinesDir = new DirectoryInfo(RenderBoss.GetMachinesSubfolder(workFolder));

            // Stamped before the write, so LastUpdated moves forward even if the folder turns out
            // to be unusable.
            this.LastUpdated = DateTime.Now;
            try
            {
                MachineSharedInfo json = getSharedInfo();


                // Creation is attempted only when the drive root exists. The check below stops the
                // write if the folder is still missing.
                if (!machinesDir.Exists && machinesDir.Root.Exists)
                {
                    try
                    {
                        machinesDir.Create(); //Just give it a try and see if it works
                    }
                    catch (Exception)
                    {
                        Log("Couldn't create Nodes Folder on " + machinesDir);
                    }

                }
                if (!machinesDir.Exists)
                {
                    Log(" Couldn't create folder for Node File " + machinesDir);
                    return;
                }

                // The path ends in ".rbn", and writeMachineJSON adds ".json", so the file is named
                // "<MachineName>.rbn.json".
                string filepath = IO.GetFileInDir(machinesDir, Environment.MachineName + ".rbn").FullName;

                // Checked again because the folder work above takes time and another call may have
                // started a writer meanwhile.
                if (machineWritingThread != null)
                    if (machineWritingThread.IsAlive)
                    {
                        Log("Machine Writing thread is already active (2)");
                        return;
                    }
                machineWritingThread = new Thread(() => { writeMachineJSON(json, filepath); machineWritingThread = null; });
                machineWritingThread.Start();

            }
            catch (Exception x)
            {
                LogError(x, "Writing ThisMachine info");
            }
        }

        /// <summary>
        /// Serializes with default Json.NET settings and writes to the path plus ".json". Errors
        /// are logged and not thrown.
        /// </summary>
        private void writeMachineJSON(Object json, string filepathNoExtension)
        {
            try
            {
                var jsonString = JsonConvert.SerializeObject(json);
                var flex = new FlexFile(filepathNoExtension + ".json");
                flex.write(jsonString);
            }
            catch (Exception x)
            {
                LogError(x, "Writing JSON Machine File");
            }
        }

        public void deleteFiles()
        {
            // Covers the base file, patterns for its ".json" and ".rbn" variants, and a temporary
            // file named after the local machine.
            string[] files = new string[] { Filepath, Filepath + ".json*", Filepath + ".rbn*", Filepath + "_" + Tools.ThisMachineName(false) + ".tmp" };
            foreach (var file in files)
                IO.TryDeleteFile(file, 3, 100);
        }

        /// <summary>
        /// Status values are compared against these strings throughout, for example in the stale
        /// check and in getStatusStubborn.
        /// </summary>
        public static String STATUS_READY = "ready";
        public static String STATUS_RENDERING = "rendering";
        public static String STATUS_PAUSED = "paused";
        public static String STATUS_OFFLINE = "offline";
        public static String STATUS_UNLICENSED = "unlicensed";

        /// <summary>
        /// Indexed by VideoRenderPolicy in videoRenderPolicyText, so the order of these entries
        /// defines what each policy number means.
        /// </summary>
        public static readonly string[] RenderPolicy = { "Always", "When Needed", "Never" };

        internal static bool READS_WRITES_LEGACY_FILES = false;//For back-compatibility.  It was very difficult to synchronize reading and writing over samba shares
    }
}
