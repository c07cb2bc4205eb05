using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using QuaviBex;
using RenderBoss.Tables;

namespace RenderBoss
{
    /// <summary>
    /// The machines sharing the work folder: this machine, and one for each machine file (&lt;NAME&gt;.rbn.json, or a legacy
    /// &lt;NAME&gt;.rbn) in the work folder's machines folder. They are kept up to date from those files and from the machine
    /// info the machines send each other.
    /// </summary>
    public class RenderMachineList : SelfLogging
    {
        private static readonly Dictionary<string, Color> StatusColors = new Dictionary<string, Color>
        {
            { RenderMachine.STATUS_RENDERING, Color.FromArgb(38, 84, 46) },
            { RenderMachine.STATUS_READY, Color.FromArgb(40, 56, 76) },
            { RenderMachine.STATUS_PAUSED, Color.FromArgb(54, 54, 54) },
            { RenderMachine.STATUS_UNLICENSED, Color.FromArgb(96, 40, 40) },
            { RenderMachine.STATUS_OFFLINE, Color.FromArgb(24, 24, 24) },
        };

        private readonly RenderBoss boss;

        internal RenderMachine thisMachine { get; }
        internal List<RenderMachine> machines { get; } = new List<RenderMachine>();

        /// <summary>Set when the machine files changed: the master loop then reads them again.</summary>
        internal bool refreshMachineFiles = false;

        internal RenderMachineList(RenderBoss boss)
        {
            this.boss = boss;
            thisMachine = new RenderMachine(boss, true);
            machines.Add(thisMachine);
        }

        internal RenderMachine getMachineByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            if (thisMachine.HasName(name)) return thisMachine;
            lock (machines) return machines.FirstOrDefault(m => m.HasName(name));
        }

        internal void addMachine(RenderMachine machine)
        {
            lock (machines)
                if (!machines.Contains(machine)) machines.Add(machine);
        }

        /// <summary>
        /// The machines (sorted by name) with one of the statuses given (any if null), less those removed.
        /// only_thisSession keeps the machines running now: not offline, and heard of in the last 5 minutes.
        /// </summary>
        internal List<RenderMachine> FilterMachines(string[] statuses = null, bool only_thisSession = false, bool removeThisMachine = false,
            bool removePaused = false, bool removeOffline = false, bool removeUnlicensed = false, bool removeRemoteMachines = false)
        {
            lock (machines)
                return machines.Where(m =>
                        (statuses == null || statuses.Any(s => s.Equals(m.Status, StringComparison.OrdinalIgnoreCase)))
                        && !(only_thisSession && (m.Status == RenderMachine.STATUS_OFFLINE || (DateTime.Now - m.LastUpdated).TotalMinutes > 5))
                        && !(removeThisMachine && m.isThisMachine)
                        && !(removePaused && m.Status == RenderMachine.STATUS_PAUSED)
                        && !(removeOffline && m.Status == RenderMachine.STATUS_OFFLINE)
                        && !(removeUnlicensed && m.Status == RenderMachine.STATUS_UNLICENSED)
                        && !(removeRemoteMachines && m.isRemote))
                    .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal List<RenderMachine> filterMachinesByStatus(string[] statuses, bool updateFromFiles = false)
        {
            if (updateFromFiles) updateAllMachinesInfo(true);
            return FilterMachines(statuses);
        }

        /// <summary>
        /// The machines that are on (ready or rendering).
        /// </summary>
        internal List<RenderMachine> getActiveMachinesOnly(bool updateFromFiles = false, bool removeThisMachine = false)
        {
            if (updateFromFiles) updateAllMachinesInfo(true);
            return FilterMachines(new[] { RenderMachine.STATUS_READY, RenderMachine.STATUS_RENDERING }, removeThisMachine: removeThisMachine);
        }

        /// <summary>
        /// Updates the machines from their machine files (adding the machines new to the list), or else asks each of them
        /// for its info. A file not written for 5 minutes reads as offline.
        /// </summary>
        internal void updateAllMachinesInfo(bool fromFiles)
        {
            addMachine(thisMachine); // the list is emptied when the work folder changes
            if (!fromFiles)
            {
                foreach (RenderMachine m in FilterMachines(removeThisMachine: true)) m.requestInfoUpdate();
                return;
            }
            DirectoryInfo dir = boss.getMachinesDir();
            if (dir == null || !dir.Exists) return;
            IEnumerable<string> paths = dir.GetFiles("*.rbn*")
                .Select(f => f.FullName.Substring(0, f.FullName.LastIndexOf(".rbn", StringComparison.OrdinalIgnoreCase) + 4)).Distinct();
            foreach (string path in paths)
            {
                try
                {
                    if (thisMachine.HasName(Path.GetFileNameWithoutExtension(path))) continue;
                    RenderMachine fromFile = new RenderMachine(boss, new FileInfo(path));
                    if (string.IsNullOrWhiteSpace(fromFile.Name)) continue;
                    RenderMachine machine = getMachineByName(fromFile.Name);
                    if (machine == null) addMachine(fromFile);
                    else if (fromFile.LastUpdated >= machine.LastUpdated || (DateTime.Now - machine.LastUpdated).TotalMinutes > 5) // or the list's own info is too old: the file's offline rule applies
                    {
                        Tools.CopyPropertiesT(fromFile, machine);
                        machine.Filepath = path;
                    }
                }
                catch (Exception e)
                {
                    LogError(e, "Reading machine file " + path);
                }
            }
        }

        /// <summary>
        /// Measures the ping of every machine that isn't offline, at once, waiting for them at most timeout ms.
        /// </summary>
        internal void updateAllPings(int timeout = 5000)
        {
            List<Thread> threads = FilterMachines(removeOffline: true).Select(m => new Thread(() => boss.sendPing(m))).ToList();
            threads.ForEach(t => t.Start());
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            foreach (Thread t in threads) t.Join(TimeSpan.FromMilliseconds(Math.Max(0, (end - DateTime.Now).TotalMilliseconds)));
        }

        /// <summary>
        /// Applies the saved 'force connection local' settings to the machines.
        /// </summary>
        internal void updateAllForceLocals()
        {
            foreach (RenderMachine m in FilterMachines())
                m.ForceConnectionLocal = boss.settings.forceMachinesToLocal.Any(f => f.Value && m.HasName(f.Key)); // Name may come capitalized (copyPropertiesFrom)
        }

        /// <summary>
        /// Writes the machines and their statuses, one 'name;status' line each, to the file the After Effects script reads.
        /// </summary>
        internal void updateMachinesInfoFileForAe()
        {
            IO.TryWriteLinesToFile(RenderBoss.MachineInfoFile, FilterMachines().Select(m => m.Name + ";" + m.Status).ToArray());
        }

        /// <summary>
        /// Keeps asking the offline machines for their info, in case they are on but were missed.
        /// </summary>
        internal void requestInfoFromAllMachinesStubborn()
        {
            foreach (RenderMachine m in FilterMachines(removeThisMachine: true)) m.getStatusStubborn();
        }

        internal void disconnectAll()
        {
            foreach (RenderMachine m in FilterMachines()) m.commClient?.disconnect();
        }

        /// <summary>
        /// The rows of the machines screen, sorted by column col: Machine, Status, Rendering, Threads, CPU, Free RAM,
        /// Network, Version. The checksum changes when any row does.
        /// </summary>
        internal MachineListViewResults getListViewItems(int col, bool asc)
        {
            List<UpdatedListViewItem> items = new List<UpdatedListViewItem>();
            foreach (RenderMachine m in FilterMachines())
            {
                UpdatedListViewItem item = new UpdatedListViewItem { Text = m.Name };
                item.SubItems.AddRange(new[]
                {
                    m.ShortStatusUI,
                    m.Status == RenderMachine.STATUS_RENDERING ? TextTools.UrlDecode(m.RenderName) : string.Empty,
                    m.Threads > 0 ? m.Threads.ToString() : string.Empty,
                    m.CpuUsage >= 0 ? m.CpuUsage + "%" : string.Empty,
                    m.FreeRam >= 0 ? Tools.MegabytesToHumanReadable(m.FreeRam) : string.Empty,
                    m.isThisMachine ? "This machine" : (m.isRemote ? "Remote" : $"Local ({m.pingMillis:0} ms)") + (m.ForceConnectionLocal ? " (forced)" : string.Empty),
                    m.AppVersion,
                });
                item.BackColor = StatusColors.TryGetValue(m.Status ?? string.Empty, out Color color) ? color : StatusColors[RenderMachine.STATUS_OFFLINE];
                item.checksum = RenderBossUI.CalculateChecksumOfRow(item);
                items.Add(item);
            }
            Comparer<UpdatedListViewItem> byColumn = Comparer<UpdatedListViewItem>.Create((a, b) => compareCells(a, b, col));
            items = (asc ? items.OrderBy(i => i, byColumn) : items.OrderByDescending(i => i, byColumn)).ToList();
            return new MachineListViewResults
            {
                items = items,
                checksum = col + "|" + asc + "|" + string.Join("|", items.Select(i => i.checksum))
            };
        }

        private static int compareCells(UpdatedListViewItem a, UpdatedListViewItem b, int col)
        {
            if (col < 0 || col >= a.SubItems.Count || col >= b.SubItems.Count) return 0;
            string x = a.SubItems[col].Text, y = b.SubItems[col].Text;
            if (double.TryParse(x.TrimEnd('%'), out double dx) && double.TryParse(y.TrimEnd('%'), out double dy)) return dx.CompareTo(dy);
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
