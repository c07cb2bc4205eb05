using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuaviBex;
using System.Reflection;
using System.Windows.Forms;
using RenderBoss;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Two copies sharing one work folder: this test process's RenderBoss (as rb_gui's Main builds it) and a second copy, the real
    /// program started with mono under Xvfb in a network namespace and a UTS namespace the test makes (its own machine name, its
    /// own address for port 8055 on a private veth link to this one, its own app folder through XDG_CONFIG_HOME).
    /// </summary>
    public class MachineTests
    {
        const string PeerName = "rbpeer";

        /// <summary>The real program run as another machine. Needs root (ip netns, unshare).</summary>
        sealed class Peer : IDisposable
        {
            static int count;
            public readonly string name, appFolder, ns, ip, link;
            readonly int pid; // xvfb-run's: its children are the Xvfb and the program
            readonly bool ownsNamespace;

            public Peer(string workFolder, string name = PeerName, string args = "", Peer sameMachine = null)
            {
                int n = Interlocked.Increment(ref count) % 200;
                this.name = name;
                appFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "peer" + Guid.NewGuid())).FullName;
                if (ownsNamespace = sameMachine == null)
                {
                    int me = Process.GetCurrentProcess().Id;
                    ns = $"rbmt{me}_{n}";
                    link = $"rbv{me % 10000}_{n}";
                    string hostIp = $"10.{20 + me % 200}.{n}.1";
                    ip = $"10.{20 + me % 200}.{n}.2";
                    string output = Sh($"ip netns add {ns} && ip link add {link}a type veth peer name {link}b && ip link set {link}b netns {ns}"
                       + $" && ip addr add {hostIp}/30 dev {link}a && ip link set {link}a up"
                       + $" && ip netns exec {ns} sh -c 'ip link set lo up && ip addr add {ip}/30 dev {link}b && ip link set {link}b up && ip route add default via {hostIp}'");
                    if (!Sh($"ip netns exec {ns} ip -4 addr").Contains(ip)) throw new InvalidOperationException(output);
                    // its settings: the same work folder, and this machine reached by TCP (no name resolution here)
                    var settings = new Settings(new Logger()) { workfolder = workFolder };
                    settings.forceMachinesToLocal[Environment.MachineName] = true;
                    SaveIn(appFolder, settings);
                }
                else
                {
                    ns = sameMachine.ns;
                    ip = sameMachine.ip;
                    link = sameMachine.link;
                    appFolder = sameMachine.appFolder;
                }
                string bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../RenderBoss/bin/Debug/net48"));
                string script = Path.Combine(appFolder, "start" + n + ".sh");
                File.WriteAllText(script, $"exec ip netns exec {ns} unshare --uts sh -c 'hostname {name} && exec xvfb-run -a -s \"-screen 0 1280x900x24\" mono \"AE Render Boss.exe\" {args}'\n");
                var psi = new ProcessStartInfo("sh", "\"" + script + "\"")
                {
                    UseShellExecute = false, WorkingDirectory = bin, RedirectStandardOutput = true, RedirectStandardError = true
                };
                psi.EnvironmentVariables["XDG_CONFIG_HOME"] = appFolder;
                psi.EnvironmentVariables["HOME"] = appFolder;
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                psi.EnvironmentVariables["RENDERBOSS_WEB_SERVER"] = "http://127.0.0.1:7429";
                var p = Process.Start(psi);
                string outFile = Path.Combine(appFolder, "output.txt");
                p.OutputDataReceived += (s, e) => { lock (this) File.AppendAllText(outFile, e.Data + "\n"); };
                p.ErrorDataReceived += (s, e) => { lock (this) File.AppendAllText(outFile, e.Data + "\n"); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                pid = p.Id;
                process = p;
            }

            public readonly Process process;

            /// <summary>Cuts the link between the two machines (TCP); the shared folder stays.</summary>
            public void Cut() => Sh($"ip netns exec {ns} ip link set {link}b down");

            /// <summary>Saves settings as the app folder's info.jat, as the program does.</summary>
            static void SaveIn(string appFolder, Settings settings)
            {
                string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appFolder);
                try { settings.save(); }
                finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
            }

            public string Log => TryRead(Path.Combine(appFolder, "Render Boss", "log.txt"));

            public static string TryRead(string file)
            {
                try { return File.ReadAllText(file); }
                catch (Exception) { return string.Empty; }
            }

            /// <summary>Stops the program's processes where they are (SIGSTOP).</summary>
            public void Stop() => Sh($"pkill -STOP -P {pid}");

            /// <summary>Lines of its log naming a packet it received: "&lt;== #n METHOD TYPE from SOURCE...".</summary>
            public bool Received(string method, string what) =>
                Regex.IsMatch(Log, $@"<== #\d+ {method} {Regex.Escape(what)}", RegexOptions.IgnoreCase);

            /// <summary>Its saved settings (info.jat), as JSON.</summary>
            public JObject Settings => JObject.Parse(RenderBoss.Settings.AutoDecodeText(TryRead(Path.Combine(appFolder, "Render Boss", "info.jat"))));

            /// <summary>xwininfo of the first top-level X window of its display whose title contains :title (Map State tells if shown).</summary>
            public string Window(string title)
            {
                string mono = Sh($"pgrep -P {pid} -x mono").Trim();
                string env = Sh($"tr '\\0' ' ' < /proc/{mono}/environ");
                string x = $"nsenter -t {mono} -u -n env DISPLAY={Regex.Match(env, @"DISPLAY=(\S+)").Groups[1].Value} XAUTHORITY={Regex.Match(env, @"XAUTHORITY=(\S+)").Groups[1].Value} xwininfo";
                string id = Regex.Match(Sh(x + " -root -children"), @"(0x[0-9a-f]+) ""[^""]*" + Regex.Escape(title)).Groups[1].Value;
                return id.Length == 0 ? "" : Sh(x + " -id " + id);
            }

            public void Dispose()
            {
                Sh($"pkill -9 -P {pid}; kill -9 {pid}");
                process.WaitForExit(5000);
                if (ownsNamespace) Sh($"ip netns del {ns}");
            }

            public static string Sh(string command)
            {
                var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command.Replace("\"", "\\\"") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        static Boss NewBoss(string workFolder, Action<Settings> configure = null)
        {
            // the TCP server is static: the previous copy's exit stops it 3 s later (on a thread), which would stop this one's
            Boss.WaitFor(() => !TcpServer.Active, 10);
            return new Boss(s =>
            {
                s.workfolder = workFolder;
                s.forceMachinesToLocal[PeerName] = true;
                configure?.Invoke(s);
            });
        }

        // A job of one composition in the shared work folder's Render Items, as the AE extension writes it (tests/Boss.cs)
        static void WriteJob(string workFolder, string name, int frames) =>
            Boss.WriteJob(workFolder, Boss.JobInfo(workFolder, name, Boss.Item(1, name, Path.Combine(workFolder, "Out", name + "_[####].png"), frames)));

        // the job is in both queues (the peer's has a row for it)
        static RenderJob WaitForJob(Boss b, Peer peer, string name)
        {
            Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue?.searchJobByName(name) != null
                && Regex.IsMatch(peer.Log, $"Filled row for job '{name}'", RegexOptions.IgnoreCase), 30), peer.Log);
            return b.boss.renderJobQueue.searchJobByName(name);
        }

        static string NewWorkFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wf" + Guid.NewGuid())).FullName;

        // Each copy lists the other on the machines screen with its status; a copy that stops updating its file goes offline.
        [Fact]
        public void EachCopyListsTheOtherAndAStoppedCopyGoesOffline()
        {
            string workFolder = NewWorkFolder();
            using (var peer = new Peer(workFolder))
            using (var b = NewBoss(workFolder))
            {
                Assert.True(Boss.WaitFor(() => b.boss.machineList.getMachineByName(PeerName)?.Status == RenderMachine.STATUS_UNLICENSED, 40), peer.Log);
                var row = b.boss.machineList.getListViewItems(0, true).items.Single(i => i.Text.Equals(PeerName, StringComparison.OrdinalIgnoreCase));
                Assert.StartsWith("Unlicensed", row.SubItems[1].Text);
                string peerList = Path.Combine(peer.appFolder, "Render Boss", "machines.in");
                Assert.True(Boss.WaitFor(() => Peer.TryRead(peerList).ToLower().Contains(Environment.MachineName.ToLower() + ";" + RenderMachine.STATUS_UNLICENSED), 30), peer.Log);
                // the machines screen: each header over its own column
                Assert.True(Boss.WaitFor(() => Cell(MachineRow(PeerName), "Status")?.StartsWith("Unlicensed") == true), Cell(MachineRow(PeerName), "Status"));
                Assert.Equal(RenderBoss.RenderBoss.Info.Version, Cell(MachineRow(PeerName), "Version"));

                // asked for its info, the peer answers by TCP alone (its machine file, older by a second at least, stays), then
                // stops (SIGSTOP): 5 minutes after the last it sent (the program's own rule, no shorter) it is offline here
                string file = Directory.GetFiles(Path.Combine(workFolder, "Nodes"), PeerName + ".rbn.json").Single();
                var m = b.boss.machineList.getMachineByName(PeerName);
                Assert.True(Boss.WaitFor(() => DateTime.Now - File.GetLastWriteTime(file) > TimeSpan.FromSeconds(2) && DateTime.Now - m.LastUpdated > TimeSpan.FromSeconds(2), 60), peer.Log);
                DateTime before = m.LastUpdated;
                m.requestInfoUpdate();
                Assert.True(Boss.WaitFor(() => m.LastUpdated > before, 60), SideLog + "\n" + peer.Log);
                peer.Stop();
                Assert.True(Boss.WaitFor(() => b.boss.machineList.getMachineByName(PeerName).Status == RenderMachine.STATUS_OFFLINE
                    && Cell(MachineRow(PeerName), "Status")?.StartsWith("Offline") == true, 8 * 60), SideLog);
            }
        }
    
        static ListViewItem MachineRow(string name) => Invoke(() =>
            ListViewOf("machineListview").Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text.Equals(name, StringComparison.OrdinalIgnoreCase)));

        static string Cell(ListViewItem row, string header) => row == null ? null : Invoke(() =>
        {
            var column = ListViewOf("machineListview").Columns.Cast<ColumnHeader>().Single(c => c.Text == header);
            return column.Index < row.SubItems.Count ? row.SubItems[column.Index].Text : null;
        });

        static ListView ListViewOf(string field) =>
            (ListView)typeof(RenderBossUI).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(RenderBoss.RenderBoss.UI);

        // the window's handle exists as under Application.Run (the UI calls Invoke)
        static T Invoke<T>(Func<T> f) => RenderBoss.RenderBoss.UI.Handle != IntPtr.Zero ? (T)RenderBoss.RenderBoss.UI.Invoke(f) : default(T);

        static RenderMachine WaitForPeer(Boss b, Peer peer)
        {
            Assert.True(Boss.WaitFor(() => b.boss.machineList.getMachineByName(PeerName)?.Status == RenderMachine.STATUS_UNLICENSED, 40), peer.Log);
            return b.boss.machineList.getMachineByName(PeerName);
        }

        static string Me => Environment.MachineName;

        static string SideLog => Peer.TryRead(Logger.GetLogFile());

        // Commands by TCP (the peer is forced local, so ping by name is not needed): each arrives by the peer's TCP server and acts there.
        [Fact]
        public void CommandsByTcpArriveAndAct()
        {
            string workFolder = NewWorkFolder();
            using (var peer = new Peer(workFolder))
            using (var b = NewBoss(workFolder))
            {
                var m = WaitForPeer(b, peer);
                Assert.False(m.isRemote);
                try
                {
                    b.boss.sendActionToMachine("turn on", m);
                    Assert.True(Boss.WaitFor(() => peer.Received("TcpServer", "Action from " + Me + ": turn on"), 20), peer.Log);
                    // the peer's own licence check refuses it
                    Assert.True(Boss.WaitFor(() => peer.Log.Contains("Turning Auto-Start On (Remote Action from " + Me + ")") && peer.Log.Contains("can't turn on")), peer.Log);

                    foreach (string action in new[] { "turn off", "stop render", "stop queue", "recheck license", "reset license", "force machine local|false" })
                        b.boss.sendActionToMachine(action, m);
                    b.boss.sendNotification(PeerName, "Hello there", "From the test");
                    b.boss.settings.minimizeToTray = true;
                    b.boss.sendSettingsToMachines(new[] { PeerName }, includeOptions: true);
                    RenderBoss.RenderBoss.FolderDictionary.addEntry("Macbook", "Macbook", "/Volumes/Work/", "/mnt/work/", false, false, true);
                    b.boss.sendFolderDictionaryToMachines(new[] { m }, false);

                    foreach (string action in new[] { "turn off", "stop render", "stop queue", "recheck license", "reset license", "force machine local|false" })
                        Assert.True(Boss.WaitFor(() => peer.Received("TcpServer", "Action from " + Me + ": " + action), 20), action + "\n" + peer.Log);
                    Assert.True(Boss.WaitFor(() => peer.Log.Contains("Rechecking License (remote command)") && peer.Log.Contains("Remote remove")), peer.Log);
                    Assert.True(Boss.WaitFor(() => peer.Log.Contains("Tray Message: Hello there  -  From the test")), peer.Log);
                    Assert.True(Boss.WaitFor(() => peer.Settings["forceMachinesToLocal"]?[Me] == null), peer.Log); // no longer forced
                    Assert.True(Boss.WaitFor(() => peer.Settings["minimizeToTray"]?.Value<bool>() == true), peer.Log);
                    string dict = Path.Combine(peer.appFolder, "Render Boss", "folderDictionaryAllMachines.dict");
                    Assert.True(Boss.WaitFor(() => Peer.TryRead(dict).Contains("/mnt/work/")), peer.Log);

                    // replace: the peer keeps only what was sent
                    RenderBoss.RenderBoss.FolderDictionary.clear();
                    RenderBoss.RenderBoss.FolderDictionary.addEntry("Pcbox", "Pcbox", "D:\\Work\\", "/srv/work/", false, false, true);
                    b.boss.sendFolderDictionaryToMachines(new[] { m }, true);
                    Assert.True(Boss.WaitFor(() => Peer.TryRead(dict).Contains("/srv/work/") && !Peer.TryRead(dict).Contains("/mnt/work/")), peer.Log);
                }
                finally { RenderBoss.RenderBoss.FolderDictionary.clear(); }
            }
        }

        // A job's status set on the other copy by TCP (skip, then resume; restart is resume with the temporary frames deleted at
        // its next render): it acts there, and the status it has then comes back by TCP and shows here.
        [Fact]
        public void JobStatusSetOnTheOtherCopyByTcpActsThereAndShowsHere()
        {
            string workFolder = NewWorkFolder();
            WriteJob(workFolder, "shot", 1);
            using (var peer = new Peer(workFolder))
            using (var b = NewBoss(workFolder))
            {
                WaitForPeer(b, peer);
                var job = WaitForJob(b, peer, "shot");
                foreach (string status in new[] { "Skipped", "Pending" })
                {
                    b.boss.changeMultipleJobsStatusInMachine(new[] { "shot" }, PeerName, false, status);
                    Assert.True(Boss.WaitFor(() => peer.Received("TcpServer", $"Action from {Me}: change render status:shot:{status}:"), 20), peer.Log);
                    Assert.True(Boss.WaitFor(() => Regex.IsMatch(SideLog, $@"<== #\d+ \w+ JobInfo from {PeerName} - {status}:  shot", RegexOptions.IgnoreCase)
                        && job.getAllMachinesUsingFile(false).Any(s => s.machineName == PeerName && s.status == status), 20), SideLog);
                }
            }
        }

        // A job rendering on this copy (started as the render loop does after its licence check): its status and progress go to
        // the other copy by TCP, where the job is found and updated.
        [Fact]
        public void StatusAndProgressOfARenderHereShowOnTheOtherCopy()
        {
            string workFolder = NewWorkFolder();
            WriteJob(workFolder, "film", 4);
            using (var peer = new Peer(workFolder))
            using (var b = NewBoss(workFolder, s => s.aeInstallationPath = Path.Combine(Boss.Stubs, "AfterEffects")))
            {
                WaitForPeer(b, peer);
                var job = WaitForJob(b, peer, "film");
                b.StartNextRender();
                Assert.True(Boss.WaitFor(() => peer.Received("TcpServer", $"JobInfo from {Me} - Rendering:  film"), 40), SideLog);
                Assert.True(Boss.WaitFor(() => Regex.IsMatch(peer.Log, $@"<== #\d+ TcpServer RenderProgress from {Me} [1-9]\d*%", RegexOptions.IgnoreCase), 60), peer.Log);
                Assert.True(Boss.WaitFor(() => job.currentStatus.status == "Success" && peer.Received("TcpServer", $"JobInfo from {Me} - Success:  film"), 60), SideLog);
                Assert.DoesNotContain("Couldn't update job status", peer.Log);
            }
        }

        // TCP cut (the link between the two machines down): the same commands go by action files in the shared work folder.
        [Fact]
        public void WithTcpCutCommandsArriveByActionFiles()
        {
            string workFolder = NewWorkFolder();
            using (var peer = new Peer(workFolder))
            using (var b = NewBoss(workFolder))
            {
                var m = WaitForPeer(b, peer);
                peer.Cut();
                b.boss.sendActionToMachine("turn on", m);
                b.boss.sendActionToMachine("recheck license", m);
                Assert.True(Boss.WaitFor(() => peer.Received("IO", "Action from " + Me + ": turn on") && peer.Log.Contains("can't turn on"), 40), SideLog);
                Assert.True(Boss.WaitFor(() => peer.Received("IO", "Action from " + Me + ": recheck license") && peer.Log.Contains("Rechecking License (remote command)"), 40), peer.Log);
            }
        }

        // A second start of the program on the same machine (same name, same app folder) while one runs hands over to it:
        // the running copy, started on the tray, shows its window.
        [Fact]
        public void SecondStartShowsTheRunningCopysWindow()
        {
            string workFolder = NewWorkFolder();
            using (var first = new Peer(workFolder, args: "onTray"))
            {
                string title = "(" + PeerName + ")";
                Assert.True(Boss.WaitFor(() => first.Window(title).Contains("IsUnMapped"), 30), first.Window(title) + first.Log);
                using (var second = new Peer(workFolder, sameMachine: first))
                {
                    Assert.True(Boss.WaitFor(() => first.Window(title).Contains("IsViewable"), 30), first.Window(title) + first.Log);
                    Assert.True(second.process.WaitForExit(15000));
                }
            }
        }
    }
}
