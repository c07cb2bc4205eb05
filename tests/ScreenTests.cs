using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using QuaviBex;
using RenderBoss;
using Xunit;
using Xunit.Abstractions;

namespace Tests
{
    /// <summary>
    /// The main window's menus, buttons and forms, run through their controls (PerformClick and the controls' own events)
    /// on the program as Main joins it, its window shown as Application.Run shows it.
    /// </summary>
    public class ScreenTests
    {
        readonly ITestOutputHelper output;
        public ScreenTests(ITestOutputHelper output) { this.output = output; }

        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        static RenderBossUI UI => RenderBoss.RenderBoss.UI;

        /// <summary>A field or property of the window, by name.</summary>
        static object F(string name)
        {
            FieldInfo f = typeof(RenderBossUI).GetField(name, Any);
            if (f != null) return f.GetValue(f.IsStatic ? null : UI);
            return typeof(RenderBossUI).GetProperty(name, Any).GetValue(UI);
        }

        static T F<T>(string name) => (T)F(name);

        /// <summary>Clicks a menu item, button or tray item of the window, by field name.</summary>
        static void Click(string name)
        {
            object c = F(name);
            if (c is ToolStripItem item) item.PerformClick();
            else if (c is Button button) button.PerformClick();
            else if (c is MenuItem menuItem) menuItem.PerformClick();
            else throw new ArgumentException(name);
        }

        /// <summary>Raises a control's protected On&lt;Event&gt; as the user's action would.</summary>
        static void Raise(Control control, string onEvent, EventArgs e) =>
            control.GetType().GetMethod(onEvent, Any, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });

        /// <summary>Shows the window as Application.Run does and waits for its Shown work (tray, settings, machine list).</summary>
        static void Show(Boss b)
        {
            UI.Show();
            Assert.True(Boss.WaitFor(() => UI.allLoaded && b.boss.thisMachine != null));
            // unlicensed, the program opens the licence window 3 s after it starts (from a thread of its own)
            Assert.True(Boss.WaitFor(() => (F("licenseForm") as Form)?.Visible == true));
            F<Form>("licenseForm").Close();
        }

        // Links, files and folders open through the system opener: the stand-in (stubs/xdg-open) first on PATH, for the
        // whole run, so that whichever opener Mono keeps is the stand-in; it records what it opens in Opened.
        static readonly string Opened = Path.Combine(Path.GetTempPath(), "opened" + Guid.NewGuid());
        static ScreenTests()
        {
            Environment.SetEnvironmentVariable("PATH", Boss.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("XDG_OPEN_RECORD", Opened);
        }

        static bool WasOpened(string what) => Boss.WaitFor(() => File.Exists(Opened) && File.ReadAllLines(Opened).Contains(what));

        static string OpenedText => File.Exists(Opened) ? File.ReadAllText(Opened) : "nothing opened";

        /// <summary>
        /// Answers every message box that opens (Yes/OK, or No/Cancel/OK when :yes is false) and keeps its text. A box may
        /// run its modal loop on the test's thread or on a thread of the program: each is answered on its own thread.
        /// </summary>
        sealed class MessageBoxes : IDisposable
        {
            public readonly List<string> texts = new List<string>();
            readonly HashSet<Form> answered = new HashSet<Form>();
            readonly System.Threading.Timer timer;

            public MessageBoxes(bool yes = true)
            {
                string[] answers = yes ? new[] { "Yes", "OK" } : new[] { "No", "Cancel", "OK" };
                timer = new System.Threading.Timer(_ =>
                {
                    try
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.IsHandleCreated).ToArray())
                        {
                            lock (answered) if (!answered.Add(f)) continue;
                            f.BeginInvoke(new MethodInvoker(() =>
                            {
                                var buttons = f.Controls.OfType<Button>().ToArray();
                                var button = answers.Select(a => buttons.FirstOrDefault(c => c.Text.Replace("&", "") == a)).FirstOrDefault(c => c != null);
                                if (button == null) { lock (answered) answered.Remove(f); return; }
                                lock (texts) texts.Add((string)f.GetType().GetField("msgbox_text", Any).GetValue(f));
                                button.PerformClick();
                            }));
                        }
                    }
                    catch (Exception) { } // the forms list changed meanwhile: the next tick looks again
                }, null, 100, 100);
            }

            public bool Saw(string part) { lock (texts) return texts.Any(t => t.Contains(part)); }

            public void Dispose() => timer.Dispose();
        }

        /// <summary>A job as the AE extension writes it (tests/Boss.cs), its output in a folder of its own.</summary>
        static string MakeJob(string workFolder, string name, bool multiMachine = false)
        {
            string outDir = Directory.CreateDirectory(Path.Combine(workFolder, "Out", name)).FullName;
            var info = Boss.JobInfo(workFolder, name, Boss.Item(1, "Comp 1", Path.Combine(outDir, "comp_[####].png"), 3));
            info.originalAepUri = info.aepFilepath;
            info.multimachinifyOnRender = multiMachine;
            return Boss.WriteJob(workFolder, info);
        }

        /// <summary>A job "long" of 100 frames, rendering long enough to act on it meanwhile.</summary>
        static void MakeLongJob(string workFolder)
        {
            string file = MakeJob(workFolder, "long");
            var info = JsonConvert.DeserializeObject<BossFileInfo>(File.ReadAllText(file));
            info.renderQueueItems[0].endFrame = 99;
            info.totalFrames = 100;
            File.WriteAllText(file, JsonConvert.SerializeObject(info));
        }

        static ListView JobList => F<ListView>("jobQueueListView");

        static string[] JobRows => JobList.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();

        /// <summary>Selects the job's row and right-clicks it: the queue's menu opens for it.</summary>
        static void RightClickJob(string name)
        {
            foreach (ListViewItem item in JobList.Items) item.Selected = item.Text.Equals(name, StringComparison.OrdinalIgnoreCase);
            Raise(JobList, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
        }

        /// <summary>This run's log file (written in the background).</summary>
        static string LogText() { try { return File.ReadAllText(Logger.GetLogFile()); } catch (Exception) { return string.Empty; } }

        static bool LogHas(string part, int seconds = 10) => Boss.WaitFor(() => LogText().Contains(part), seconds);

        /// <summary>Whether this machine ran (or sent) the status :action for the job "alpha", as its log says.</summary>
        static bool Ran(string action) => LogHas(": change render status:alpha:" + action);

        /// <summary>
        /// Waits till this machine's send queue is empty and its thread done: what it sends to itself (a status, then the
        /// job's info with it) is handled on that thread, so a status still on its way could land after the next one set.
        /// </summary>
        static bool SendsDone(Boss b) => Boss.WaitFor(() =>
            ((System.Collections.ICollection)typeof(RenderBoss.RenderBoss).GetField("commandQueue", Any).GetValue(b.boss)).Count == 0
            && !Tools.ThreadIsWorking((Thread)typeof(RenderBoss.RenderBoss).GetField("commandQueueProcessingThread", Any).GetValue(b.boss)));

        static int Count(string text, string part) { int n = 0; for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) n++; return n; }

        /// <summary>
        /// Another machine in the work folder ("fakepc", Ready): its machine file as this machine writes its own. The
        /// commands sent to it go, with useIOCommOnly, as action files in the work folder, which :sent collects.
        /// </summary>
        static void AddFakeMachine(Boss b)
        {
            string nodes = Path.Combine(b.workFolder, "Nodes");
            string own = null;
            sent.Clear();
            Assert.True(Boss.WaitFor(() => (own = Directory.Exists(nodes) ? Directory.GetFiles(nodes, "*.rbn.json").FirstOrDefault() : null) != null, 20));
            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(own));
            json["name"] = "fakepc";
            json["id"] = Guid.NewGuid().ToString();
            json["status"] = RenderMachine.STATUS_READY;
            json["lastWriteTime"] = DateTime.Now.ToString();
            File.WriteAllText(Path.Combine(nodes, "fakepc.rbn.json"), json.ToString());
            Assert.True(Boss.WaitFor(() =>
            {
                b.boss.machineList.updateAllMachinesInfo(true);
                b.boss.updateMachineListInUI();
                return Machines.Items.Count == 2;
            }, 20));
        }

        /// <summary>The action files written so far (and kept), for the commands sent by IO.</summary>
        static readonly List<string> sent = new List<string>();
        static bool Sent(Boss b, string target, string part, int seconds = 15, string part2 = "") => Boss.WaitFor(() =>
        {
            foreach (var f in Directory.GetFiles(b.workFolder, "*.rba", SearchOption.AllDirectories))
                try { string t = File.ReadAllText(f); if (!sent.Contains(t)) sent.Add(t); } catch (Exception) { }
            return sent.Any(t => t.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0 && t.Contains(part) && t.Contains(part2));
        }, seconds);

        /// <summary>The action :action sent to :target (a command packet in an action file).</summary>
        static bool SentAction(Boss b, string target, string action) => Sent(b, target, "\"body\":\"" + action + "\"");

        static ListView Machines => F<ListView>("machineListview");

        static void SelectMachines(params string[] names)
        {
            foreach (ListViewItem item in Machines.Items) item.Selected = names.Any(n => n.Equals(item.Text, StringComparison.OrdinalIgnoreCase));
        }

        static string[] SelectedMachines => UI.getSelectedMachineNames().Select(n => n.ToLower()).OrderBy(n => n).ToArray();

        static readonly string Me = Environment.MachineName.ToLower();

        // ---------------------------------------------------------------- Job queue

        // Sorting by a column, the info window (select, double-click, "More Info"), the job's status from its menu, remove.
        [Fact]
        public void JobQueueSortsShowsInfoAndSetsStatus()
        {
            using (var b = new Boss())
            using (var boxes = new MessageBoxes())
            {
                MakeJob(b.workFolder, "alpha");
                MakeJob(b.workFolder, "beta");
                Show(b);
                // first shown by name, ascending; a click on the column header reverses it, another puts it back
                Assert.True(Boss.WaitFor(() => JobRows.SequenceEqual(new[] { "Alpha", "Beta" }), 30), string.Join(",", JobRows));
                Raise(JobList, "OnColumnClick", new ColumnClickEventArgs(0));
                Assert.True(Boss.WaitFor(() => JobRows.SequenceEqual(new[] { "Beta", "Alpha" })), string.Join(",", JobRows));
                Raise(JobList, "OnColumnClick", new ColumnClickEventArgs(0));
                Assert.True(Boss.WaitFor(() => JobRows.SequenceEqual(new[] { "Alpha", "Beta" })), string.Join(",", JobRows));

                var job = b.boss.renderJobQueue.searchJobByName("alpha");
                string report = Path.Combine(b.workFolder, "Reports", Tools.ThisMachineName(true), ReportManager.GetJobFilename(job) + ".html");
                Directory.CreateDirectory(Path.GetDirectoryName(report));
                File.WriteAllText(report, "the job's report");
                RightClickJob("alpha");
                Assert.Equal(new[] { job.file.FullName }, F<string[]>("selectedRenders"));
                Assert.True(F<ContextMenuStrip>("fileQueueMenu").Visible);
                // its report and output folder open with the system opener
                Click("seeReportMenuItem");
                Assert.True(WasOpened(report), OpenedText);
                Click("openOutputFolderMenuItem");
                Assert.True(WasOpened(Path.Combine(b.workFolder, "Out", "alpha")), OpenedText);

                Click("moreInfoToolStripMenuItem");
                var info = F<Form>("renderInfoWindow");
                Assert.True(info.Visible);
                Assert.True(Boss.WaitFor(() => info.Controls[0].Text.Contains("alpha")), info.Controls[0].Text);
                info.Close();
                Raise(JobList, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0));
                info = F<Form>("renderInfoWindow");
                Assert.True(Boss.WaitFor(() => info.Visible && info.Controls[0].Text.Contains("alpha")));
                info.Close();

                // one machine: the render items have no "on..." submenus and act on this machine
                Click("skipMenuItem");
                Assert.True(Boss.WaitFor(() => job.currentStatus.status == "Skipped"), job.currentStatus.status);
                Click("restartRenderMenuItem");
                Assert.True(Ran("Pending::False:True"), LogText());

                Click("refreshStatusToolStripMenuItem1");

                Click("removeMenuItem");
                Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue.searchJobByName("alpha") == null && JobRows.SequenceEqual(new[] { "Beta" })), string.Join(",", JobRows));
                Assert.Empty(boxes.texts);
            }
        }

        // With another machine in the work folder the render items offer this, the local, all and one machine.
        [Fact]
        public void JobQueueRendersAndSkipsOnOtherMachines()
        {
            using (var b = new Boss(s => s.useIOCommOnly = true))
            {
                MakeJob(b.workFolder, "alpha", multiMachine: true);
                Show(b);
                AddFakeMachine(b);
                Assert.True(Boss.WaitFor(() => JobRows.Length == 1, 30));
                RightClickJob("alpha");
                var skip = F<ToolStripMenuItem>("skipMenuItem");
                var restart = F<ToolStripMenuItem>("restartRenderMenuItem");
                Assert.True(new[] { "This machine", "Local machines", "All machines", "A specific machine...", "A specific machine and its local network..." }
                    .SequenceEqual(skip.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text)), string.Join(",", b.boss.machineList.machines.Select(m => m.Name + ":" + m.Status)));
                var job = b.boss.renderJobQueue.searchJobByName("alpha");
                var resume = F<ToolStripMenuItem>("resumeRenderMenuItem"); // a multi-machine job can be continued
                Assert.True(resume.Available);

                // each item sets the job "Pending" here at once and sends the status to its machines (this one too, through
                // the send queue): a "Pending" sent is awaited in the log (Ran) and the queue's end before the next item, or the two race
                skip.DropDownItems[0].PerformClick(); // this machine
                Assert.True(Boss.WaitFor(() => job.currentStatus.status == "Skipped"), job.currentStatus.status);
                restart.DropDownItems[0].PerformClick();
                Assert.True(Ran("Pending::False:True") && SendsDone(b), LogText());
                skip.DropDownItems[2].PerformClick(); // all machines
                Assert.True(Sent(b, "fakepc", "change render status:alpha:Skipped"), string.Join("\n", sent));
                Assert.True(Boss.WaitFor(() => job.currentStatus.status == "Skipped"), job.currentStatus.status);
                resume.DropDownItems[0].PerformClick();
                Assert.True(Ran("Pending::False:False") && SendsDone(b), LogText());
                skip.DropDownItems[1].PerformClick(); // local machines
                Assert.True(Boss.WaitFor(() => job.currentStatus.status == "Skipped"), job.currentStatus.status);
                ((ToolStripMenuItem)restart.DropDownItems[3]).DropDownItems[0].PerformClick(); // fakepc, from start
                Assert.True(Sent(b, "fakepc", "change render status:alpha:Pending:", 30, ":False:True"), string.Join("\n", sent));

                // soft and force stop go to the machines that may be rendering the job
                Click("softStopToolStripMenuItem");
                Assert.True(Sent(b, "fakepc", "stop file:alpha:False"), string.Join("\n", sent));
                Click("forceStopToolStripMenuItem");
                Assert.True(Sent(b, "fakepc", "stop file:alpha:True"), string.Join("\n", sent));
            }
        }

        // Frames: delete output frames, the multi-machine frames (all, unfinished, reveal), temp images; clearing the queue.
        [Fact]
        public void JobQueueDeletesFramesAndClearsTheQueue()
        {
            using (var b = new Boss())
            using (var boxes = new MessageBoxes())
            {
                MakeJob(b.workFolder, "alpha");
                MakeJob(b.workFolder, "beta");
                string outDir = Path.Combine(b.workFolder, "Out", "alpha");
                for (int i = 0; i < 3; i++) File.WriteAllText(Path.Combine(outDir, $"comp_{i:0000}.png"), "a frame of more than ten bytes");
                Show(b);
                Assert.True(Boss.WaitFor(() => JobRows.Length == 2, 30));
                Click("button_fileQueue");
                RightClickJob("alpha");

                Click("deleteOutputFramesToolStripMenuItem");
                Assert.True(Boss.WaitFor(() => Directory.GetFiles(outDir, "*.png").Length == 0), string.Join(",", Directory.GetFiles(outDir)));

                Click("allToolStripMenuItem");
                Assert.True(Boss.WaitFor(() => boxes.Saw("No frames found.")), string.Join("|", boxes.texts));
                Click("unfinishedOnlyToolStripMenuItem");
                Assert.True(Boss.WaitFor(() => boxes.Saw("No temporary frames found.")), string.Join("|", boxes.texts));
                Click("revealIntoOutputFolderToolStripMenuItem");
                Assert.True(Boss.WaitFor(() => boxes.Saw("didn't find frames that could be moved")), string.Join("|", boxes.texts));

                Click("deleteTempFilesButton");
                Click("button4"); // clear finished: none has succeeded
                Boss.WaitFor(() => false, 2);
                Assert.Equal(2, JobRows.Length);
                Click("button12"); // clear all
                Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue.renderJobs.Count == 0 && JobRows.Length == 0, 30), string.Join(",", JobRows));
                Assert.Empty(Directory.GetFiles(Path.Combine(b.workFolder, "Render Items"), "*.jboss"));
            }
        }

        // RelinkAepForm: the jobs' project moved to another folder; the form relinks them there and adds it to the folder
        // dictionary, through which the job not relinked ("beta", same old folder) finds its project there too.
        [Fact]
        public void RelinkFormRelinksTheProject()
        {
            using (var b = new Boss())
            using (var boxes = new MessageBoxes())
            {
                MakeJob(b.workFolder, "alpha");
                MakeJob(b.workFolder, "beta");
                Show(b);
                Assert.True(Boss.WaitFor(() => JobRows.Length == 2, 30));
                string moved = Directory.CreateDirectory(Path.Combine(b.workFolder, "Moved Disk", "Projects")).FullName; // longer than the old path's rest
                foreach (string aep in new[] { "alpha.aep", "beta.aep" }) File.Move(Path.Combine(b.workFolder, "Projects", aep), Path.Combine(moved, aep));
                RightClickJob("alpha");
                Click("toolStripMenuItem12");
                var form = Application.OpenForms.OfType<RelinkAepForm>().Single();
                var folder = (TextBox)typeof(RelinkAepForm).GetField("folderText", Any).GetValue(form);
                folder.Text = moved;
                try
                {
                    form.Controls[0].Controls.OfType<Button>().Single(c => c.Text == "Relink").PerformClick();
                    var job = b.boss.renderJobQueue.searchJobByName("alpha");
                    Assert.Equal(Path.Combine(moved, "alpha.aep"), job.bossInfoLocal.aepFilepath);
                    var beta = b.boss.renderJobQueue.searchJobByName("beta");
                    Assert.True(Boss.WaitFor(() => beta.bossInfoLocal.aepFilepath == Path.Combine(moved, "beta.aep")), beta.bossInfoLocal.aepFilepath);
                    Assert.Empty(boxes.texts);
                    Assert.True(form.IsDisposed);
                }
                finally // the dictionary entries it added (and saved) are not for the tests after it
                {
                    RenderBoss.RenderBoss.FolderDictionary.clear();
                    RenderBoss.RenderBoss.FolderDictionary.save();
                }
            }
        }

        // ---------------------------------------------------------------- Rendering controls

        // Thread panel, threads and starting threads, the policy, chart swap, auto-scroll; idle stop buttons and force-stop;
        // auto-start.
        [Fact]
        public void ThreadPanelStopAndAutoStartControls()
        {
            using (var b = new Boss(s => { s.showBottomPanel = false; s.startingThreads = 1; }))
            using (var boxes = new MessageBoxes())
            {
                Show(b);
                var panel = F<Panel>("bottomPanel");
                Assert.False(panel.Visible);
                Click("showHideMoreButton");
                Assert.True(panel.Visible && b.boss.settings.showBottomPanel);
                Click("showHideMultiThreadPanelToolStripMenuItem");
                Assert.False(panel.Visible || b.boss.settings.showBottomPanel);
                typeof(RenderBossUI).GetMethod("ProcessCmdKey", Any).Invoke(UI, new object[] { new Message(), Keys.Control | Keys.T });
                Assert.True(panel.Visible);

                var combo = F<ComboBox>("threadManagementCombo");
                combo.SelectedIndex = 0; // manual: starting threads up to the processor count
                Assert.True(Boss.WaitFor(() => b.boss.settings.threadManagementPolicy == 0));
                Click("addStartingThreadCountButton");
                Assert.True(Boss.WaitFor(() => F<Label>("startingRenderThreadCountText").Text == Math.Min(2, Environment.ProcessorCount).ToString()));
                Assert.Equal(Math.Min(2, Environment.ProcessorCount), b.boss.settings.startingThreads);
                Click("substractStartingThreadCountButton");
                Click("substractStartingThreadCountButton");
                Assert.True(Boss.WaitFor(() => b.boss.settings.startingThreads == 1 && F<Label>("startingRenderThreadCountText").Text == "1"));
                combo.SelectedIndex = 3;
                Assert.True(Boss.WaitFor(() => b.boss.settings.threadManagementPolicy == 3));

                Click("swapChartButton"); // Mono's chart has no areas to swap: nothing to do

                var scroll = F<CheckBox>("autoScrollToBottomCheck");
                bool was = b.boss.settings.scrollToBottom;
                scroll.Checked = !scroll.Checked;
                Assert.Equal(!was, b.boss.settings.scrollToBottom);

                // idle: stop render and stop queue have nothing to stop; force-stop warns only while rendering
                Click("stopRenderButton");
                Click("cancelQueueButton");
                var force = F<CheckBox>("forceStopCheck");
                force.Checked = true;
                Boss.WaitFor(() => false, 1);
                Assert.True(b.boss.forceStop);
                Assert.Empty(boxes.texts);
                force.Checked = false;
                Assert.False(b.boss.forceStop);

                // auto-start from the button, the check box, the tray and Ctrl+Enter: each asks, each is refused while unlicensed
                var check = F<CheckBox>("workFolderCheck");
                string turningOn = "Turning Auto-Start On (User via UI)";
                int asked = Count(LogText(), turningOn);

                Click("startRenderButton");
                check.Checked = true;
                Click("trayActive");
                typeof(RenderBossUI).GetMethod("ProcessCmdKey", Any).Invoke(UI, new object[] { new Message(), Keys.Control | Keys.Enter });
                Click("autoStartOnOffCtrlEnterToolStripMenuItem");

                Assert.True(Boss.WaitFor(() => Count(LogText(), turningOn) >= asked + 5), LogText());
                Assert.True(Count(LogText(), "Render Boss can't turn on") >= 5, LogText());
                Assert.False(b.boss.settings.watchWorkFolder);
                Assert.False(check.Checked);
                Assert.False(F<MenuItem>("trayActive").Checked);
                Assert.Equal(RenderMachine.STATUS_UNLICENSED, b.boss.thisMachine.Status);
            }
        }

        // While rendering (started as the render loop starts it once the licence lets it): force-stop warns, Stop Render stops.
        [Fact]
        public void StopRenderWhileRendering()
        {
            using (var b = new Boss(s => s.aeInstallationPath = Path.Combine(Boss.Stubs, "AfterEffects")))
            using (var boxes = new MessageBoxes())
            {
                MakeLongJob(b.workFolder);
                Show(b);
                Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue.searchJobByName("long") != null, 30));
                var job = b.boss.renderJobQueue.searchJobByName("long");
                b.StartNextRender();
                try { StopRender(b, job, boxes); }
                finally
                {
                    if (b.boss.thisMachineIsRendering()) new Thread(() => b.boss.stopRender(false, true, false)).Start();
                    Boss.WaitFor(() => !b.boss.thisMachineIsRendering(), 30);
                }
            }
        }

        // Closing the window while rendering, with close to tray off, asks first; Yes ends the program and stops the render.
        [Fact]
        public void ClosingTheWindowWhileRenderingAsksAndYesExits()
        {
            using (var b = new Boss(s => { s.aeInstallationPath = Path.Combine(Boss.Stubs, "AfterEffects"); s.closeToTray = false; }))
            using (var boxes = new MessageBoxes())
            {
                MakeLongJob(b.workFolder);
                Show(b);
                Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue.searchJobByName("long") != null, 30));
                b.StartNextRender();
                Assert.True(Boss.WaitFor(() => b.boss.thisMachineIsRendering(), 30));

                UI.Close();
                Assert.True(boxes.Saw("This will stop the current render."));
                Assert.True(RenderBoss.RenderBoss.Exiting);
                Assert.True(Boss.WaitFor(() => !b.boss.thisMachineIsRendering(), 40));
            }
        }

        void StopRender(Boss b, RenderJob job, MessageBoxes boxes)
        {
            Assert.True(Boss.WaitFor(() => job.currentStatus.status == "Rendering", 30), job.currentStatus.status);
            Assert.True(Boss.WaitFor(() => b.boss.thisMachineIsRendering(), 10), "rendering, but no render thread counted");

            F<CheckBox>("forceStopCheck").Checked = true;
            Assert.True(boxes.Saw("Force-Stopping a render can corrupt the frames"));
            F<CheckBox>("forceStopCheck").Checked = false;

            // threads + and - (shown while rendering) change the target, never below one
            if (!F<Panel>("bottomPanel").Visible) Click("showHideMoreButton");
            var target = F<Label>("renderTargetThreadsText");
            Assert.True(F<Panel>("currentThreadButtonPanel").Visible);
            target.Text = "1";
            Click("addThreadButton");
            Assert.Equal("2", target.Text);
            Click("removeThreadButton");
            Assert.Equal("1", target.Text);
            Click("removeThreadButton");
            Assert.Equal("1", target.Text);

            Click("stopRenderButton");
            Assert.True(Boss.WaitFor(() => !b.boss.thisMachineIsRendering(), 40), job.currentStatus.status);
            Assert.True(Boss.WaitFor(() => job.currentStatus.status != "Rendering", 20), job.currentStatus.status);
            Assert.NotEqual("Success", job.currentStatus.status);
        }

        // ---------------------------------------------------------------- Machines screen

        // Selection buttons; commands, the folder dictionary and settings to the selected machines (another gets them by IO).
        [Fact]
        public void MachinesScreenSelectsAndSendsCommands()
        {
            using (var b = new Boss(s => { s.useIOCommOnly = true; s.includeThisPc = true; }))
            using (var boxes = new MessageBoxes())
            {
                MakeJob(b.workFolder, "alpha");
                Show(b);
                AddFakeMachine(b);
                Click("button_machines");
                Button Named(string text) => F<Panel>("machinesBottomPanel").Controls.OfType<Button>().Single(c => c.Text == text);

                Named("All").PerformClick();
                Assert.Equal(new[] { "fakepc", Me }, SelectedMachines);
                Named("None").PerformClick();
                Assert.Empty(SelectedMachines);
                SelectMachines("fakepc");
                Named("Invert").PerformClick();
                Assert.Equal(new[] { Me }, SelectedMachines);
                F<CheckBox>("includeThisPcCheck").Checked = false;
                Assert.False(b.boss.settings.includeThisPc);
                Named("All Online").PerformClick();
                Assert.Equal(new[] { "fakepc" }, SelectedMachines);
                Click("startRenderOnMachinesOnlineButton");
                Assert.True(SentAction(b, "fakepc", "turn on"), string.Join("\n", sent));

                SelectMachines("fakepc");
                foreach (var (item, action) in new[] {
                    ("autoStartOffToolStripMenuItem", "turn off"), ("waitForFramesInProgressToolStripMenuItem", "stop queue"),
                    ("forceStopToolStripMenuItem1", "stop queue now"), ("waitForFrameInProgressToolStripMenuItem", "stop render"),
                    ("forceStopToolStripMenuItem2", "stop render now"), ("alwaysToolStripMenuItem", "set videos always"),
                    ("recheckToolStripMenuItem", "recheck license"), ("clearToolStripMenuItem", "reset license"),
                    ("checkForUpdatesToolStripMenuItem", "update app now"), ("copyToWorkFolderToolStripMenuItem", "copy log"),
                    ("clearToolStripMenuItem1", "reset log"), ("restartToolStripMenuItem2", "restartApp"), ("closeToolStripMenuItem1", "exit app"),
                    ("restartToolStripMenuItem3", "restart system"), ("shutdownToolStripMenuItem1", "shutdown system") })
                {
                    Click(item);
                    Assert.True(SentAction(b, "fakepc", action), item + "\n" + string.Join("\n", sent));
                }
                Assert.True(boxes.Saw("Force-Stopping a render can corrupt the frames"));
                Assert.True(boxes.Saw("This will clear the License in the selected computers"));
                Assert.True(boxes.Saw("restart the selected machine(s)") && boxes.Saw("shut down the selected machine(s)"));

                // the job submenus list the queue and set the job's status on the selected machines
                Raise(F<ContextMenuStrip>("machineContextMenu"), "OnOpening", new System.ComponentModel.CancelEventArgs());
                F<ToolStripMenuItem>("machineSubMenuSkipJob").DropDownItems[0].PerformClick();
                Assert.True(Sent(b, "fakepc", "change render status:alpha:Skipped", 30), string.Join("\n", sent));

                Click("forceConnectionLocalToolStripMenuItem");
                bool Forced() => b.boss.settings.forceMachinesToLocal.Any(kv => kv.Key.Equals("fakepc", StringComparison.OrdinalIgnoreCase) && kv.Value);
                Assert.True(Forced(), string.Join(",", b.boss.settings.forceMachinesToLocal.Keys));
                // its row, filled before, shows it in the Network cell at the list's next refresh (and no longer once set back)
                string Network() => Machines.Items.Cast<ListViewItem>().Single(i => i.Text.Equals("fakepc", StringComparison.OrdinalIgnoreCase)).SubItems[6].Text;
                Assert.True(Boss.WaitFor(() => Network().EndsWith("(forced)"), 30), Network());
                Click("setConnectionAutomaticallyToolStripMenuItem");
                Assert.False(Forced());
                Assert.True(Boss.WaitFor(() => !Network().EndsWith("(forced)"), 30), Network());
                Click("retestToolStripMenuItem");
                Click("refreshStatusToolStripMenuItem");

                // folder dictionary merge/replace, the work folder, settings (their form)
                SelectMachines();
                Click("toolStripMenuMergeFolderDictionary");
                Assert.True(boxes.Saw("You need to check at least one machine."));
                SelectMachines("fakepc");
                Click("toolStripMenuMergeFolderDictionary");
                Assert.True(Sent(b, "fakepc", "\"type\":" + (int)CommandType.FolderDictionaryMerge + ","), string.Join("\n", sent));
                Click("toolStripMenuReplaceFolderDictionary");
                Assert.True(Sent(b, "fakepc", "\"type\":" + (int)CommandType.FolderDictionaryReplace + ","), string.Join("\n", sent));
                string settingsSent = "\"type\":" + (int)CommandType.Settings + ",";
                Click("toolStripMenuSendWorkFolder");
                Assert.True(boxes.Saw("This will change the Work Folder path in the selected machine(s)"));
                Assert.True(Sent(b, "fakepc", settingsSent), string.Join("\n", sent));
                int settings = sent.Count(t => t.Contains(settingsSent));
                Named("Send Settings...").PerformClick();
                var form = F<SendSettingsForm>("sendSettingsForm");
                Assert.True(form.Visible);
                ((CheckBox)typeof(SendSettingsForm).GetField("optionsCheck", Any).GetValue(form)).Checked = true;
                ((Button)typeof(SendSettingsForm).GetField("sendButton", Any).GetValue(form)).PerformClick();
                Assert.True(form.IsDisposed);
                Assert.Null(F("sendSettingsForm"));
                Assert.True(Boss.WaitFor(() => Sent(b, "fakepc", settingsSent, 0) && sent.Count(t => t.Contains(settingsSent)) > settings), string.Join("\n", sent));

                Click("removeMachineToolStripMenuItem");
                Assert.True(Boss.WaitFor(() => b.boss.machineList.getMachineByName("fakepc") == null));
            }
        }

        // The video policy, logs, licence and status commands run on this machine when it is the one selected; system
        // restart/shutdown only where the machine accepts system commands, and STOP SHUTDOWN stops it.
        [Fact]
        public void MachinesScreenCommandsRunOnThisMachine()
        {
            string bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sd" + Guid.NewGuid())).FullName;
            string record = Path.Combine(bin, "record");
            File.WriteAllText(Path.Combine(bin, "shutdown"), "#!/bin/sh\necho \"$@\" >> '" + record + "'\n");
            Process("chmod", "+x " + Path.Combine(bin, "shutdown"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (var b = new Boss(s => { s.includeThisPc = true; s.acceptSystemCommands = false; }))
                using (var boxes = new MessageBoxes())
                {
                    Show(b);
                    Assert.True(Boss.WaitFor(() => Machines.Items.Count == 1));
                    Click("button_machines");
                    SelectMachines(Me);
                    Click("neverToolStripMenuItem");
                    Assert.True(Boss.WaitFor(() => b.boss.settings.videoRenderPolicy == VideoPlacementPolicy.Never));
                    Click("whenNeededOnlyIfNoOtherMachinesAvailableToolStripMenuItem");
                    Assert.True(Boss.WaitFor(() => b.boss.settings.videoRenderPolicy == VideoPlacementPolicy.When_Needed));
                    Click("copyToWorkFolderToolStripMenuItem");
                    Assert.True(Boss.WaitFor(() => Directory.GetFiles(b.workFolder, "Log *.txt").Length == 1));
                    Click("autoStartOnToolStripMenuItem");
                    Assert.True(LogHas("Turning Auto-Start On (Remote Action from"), LogText());
                    Assert.False(b.boss.settings.watchWorkFolder);
                    Click("clearToolStripMenuItem");
                    Assert.True(LogHas("Remote remove"), LogText());
                    Click("clearToolStripMenuItem1");
                    Assert.True(Boss.WaitFor(() => !File.Exists(Logger.GetLogFile()) || !LogText().Contains("Remote remove")));

                    Click("restartToolStripMenuItem3");
                    Click("shutdownToolStripMenuItem1");
                    Boss.WaitFor(() => false, 3);
                    Assert.False(File.Exists(record));
                    Assert.False(F<Button>("stopShutdownButton").Visible);
                    // accepted: the restart is announced with its STOP SHUTDOWN button (Mono can't start shutdown with the
                    // program's Windows arguments: their quote is never closed)
                    b.boss.settings.acceptSystemCommands = true;
                    Click("restartToolStripMenuItem3");
                    Assert.True(Boss.WaitFor(() => F<Button>("stopShutdownButton").Visible));
                    Assert.Equal("Machine will restart...", UI.getStatusLabelText());
                    Click("stopShutdownButton");
                    Assert.True(Boss.WaitFor(() => File.Exists(record) && File.ReadAllText(record).Contains("/a")));
                    Assert.False(F<Button>("stopShutdownButton").Visible);
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        static void Process(string file, string args) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = false }).WaitForExit();

        // MultiMachineAssistant: opened from the menu; renders the checked jobs on the checked machines; opens again once closed.
        [Fact]
        public void MultiMachineAssistantRendersOnMachinesAndReopens()
        {
            using (var b = new Boss(s => s.useIOCommOnly = true))
            using (var boxes = new MessageBoxes())
            {
                MakeJob(b.workFolder, "alpha");
                Show(b);
                AddFakeMachine(b);
                Assert.True(Boss.WaitFor(() => b.boss.renderJobQueue.searchJobByName("alpha") != null, 30));
                Click("setMultiMachineRendersToolStripMenuItem");
                var form = F<MultiMachineAssistant>("multiMachineAssistantForm");
                Assert.True(form.Visible);
                var jobs = (ListView)typeof(MultiMachineAssistant).GetField("jobsList", Any).GetValue(form);
                var machines = (ListView)typeof(MultiMachineAssistant).GetField("machinesList", Any).GetValue(form);
                Assert.Equal("Alpha", jobs.Items.Cast<ListViewItem>().Single().Text);
                Assert.Contains(machines.Items.Cast<ListViewItem>(), i => i.Text.Equals("fakepc", StringComparison.OrdinalIgnoreCase) && i.Checked);
                foreach (ListViewItem i in machines.Items) i.Checked = i.Text.Equals("fakepc", StringComparison.OrdinalIgnoreCase);
                jobs.Items[0].Checked = true;
                Button Named(string text) => form.Controls[0].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(c => c.Text == text);
                Named("Render on Machines").PerformClick();
                Assert.True(SentAction(b, "fakepc", "turn on"), string.Join("\n", sent));
                Assert.True(Sent(b, "fakepc", "change render status:alpha:Pending"), string.Join("\n", sent));
                Named("Stop Queue on Machines").PerformClick();
                Assert.True(SentAction(b, "fakepc", "stop queue"), string.Join("\n", sent));

                form.Close();
                Click("setMultiMachineRendersToolStripMenuItem");
                var again = F<MultiMachineAssistant>("multiMachineAssistantForm");
                Assert.NotSame(form, again);
                Assert.True(again.Visible);
                again.Close();
            }
        }

        // ---------------------------------------------------------------- Main menu

        // Options, licence window, reports, effects list, troubleshooting logs, AE extension, updates, about, tray, exit.
        [Fact]
        public void MainMenuOpensItsWindowsAndRunsItsItems()
        {
            using (var b = new Boss())
            using (var boxes = new MessageBoxes())
            {
                Show(b);
                Click("settingsToolStripMenuItem");
                var options = F<OptionsWindow>("optionsForm");
                Assert.True(options.Visible);
                options.Close();
                Click("licenseToolStripMenuItem");
                Assert.True(F<Form>("licenseForm").Visible);
                F<Form>("licenseForm").Close();

                string index = IO.FileInFolder(b.boss.settings.getActiveReportFolder(), "index.html");
                File.WriteAllText(index, "reports");
                Click("seeReportsToolStripMenuItem"); // opens the report folder's index.html with the system opener
                Assert.True(WasOpened(index), OpenedText);
                Click("updateInstalledEffectsListToolStripMenuItem");
                Assert.True(LogHas("Updating Effects definitions"), LogText());

                Click("activateDiagnosticLoggingToolStripMenuItem");
                Assert.True(Logger.Channels.All(c => c.Value));
                Assert.True(boxes.Saw("Detailed logging activated."));
                Click("deactivateDiagnosticLoggingToolStripMenuItem");
                Assert.Contains(Logger.Channels, c => !c.Value);
                Assert.True(boxes.Saw("Logging returned to default."));
                Click("sendLatestLogsForSupportToolStripMenuItem");
                Assert.True(boxes.Saw("You need to enter license info to send your logs"));
                Click("openLogsToolStripMenuItem1");
                Assert.True(WasOpened(Logger.GetLogFile()), OpenedText);
                Click("clearLogsToolStripMenuItem");
                Assert.True(Boss.WaitFor(() => !File.Exists(Logger.GetLogFile()) || !LogText().Contains("Detailed logging")), LogText());

                // AE extension install/remove look for After Effects' user scripts folders under the user profile (shared with
                // other runs: found or not, the program says so); the update check runs on a thread of its own and says what it found
                Click("installToolStripMenuItem");
                Assert.True(Boss.WaitFor(() => boxes.Saw("No versions of AE were detected") || boxes.Saw("Extension was installed successfully")), string.Join("|", boxes.texts));
                int checks = Count(LogText(), "Checking AE Extension installations...");
                Click("removeToolStripMenuItem");
                Assert.True(Boss.WaitFor(() => Count(LogText(), "Checking AE Extension installations...") > checks), LogText());
                Click("updateNowToolStripMenuItem");
                Assert.Equal("Checking for updates...", UI.getStatusLabelText());
                Assert.True(Boss.WaitFor(() => boxes.Saw("No update found.")), string.Join("|", boxes.texts));

                Click("aboutToolStripMenuItem");
                Assert.True(boxes.Saw("Version " + RenderBoss.RenderBoss.Info.Version));

                Click("sendToTrayToolStripMenuItem");
                Assert.False(UI.Visible);
                Click("trayShow");
                Assert.True(UI.Visible);

                // exit (with cleanup, unlike the fixture's) archives the log into Logs/ once it says it closes
                Click("exitToolStripMenuItem");
                Assert.True(RenderBoss.RenderBoss.Exiting);
                Assert.Contains(Directory.GetFiles(IO.GetFilepathInAppFolder("Logs")), f => File.ReadAllText(f).Contains("Closing app...offline  waitForFrames:True  cleanup:True"));
            }
        }

        // Help links go to the system opener with their address; Contact Us sends the request (SupportRequestUI) to the support address.
        [Fact]
        public void HelpLinksAndContactUs()
        {
            string records = Path.Combine(Path.GetTempPath(), "web" + Guid.NewGuid());
            var web = new WebStandIn.WebServer(7451, records, records);
            web.Start();
            Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", "http://127.0.0.1:7451");
            try
            {
                using (var b = new Boss())
                using (var boxes = new MessageBoxes())
                {
                    Show(b);
                    foreach (var (item, link) in new[] { ("quickStartGuideToolStripMenuItem", "QuickStartGuide"), ("helpPortalToolStripMenuItem", "Help"),
                        ("multiMachineSetupAndRenderingVideoToolStripMenuItem", "MultiMachineTutorial"), ("purchaseANewLicenseToolStripMenuItem", "Buy"),
                        ("whatsNewToolStripMenuItem", "UpdateHistory"), ("moreSofwareToolStripMenuItem", "MoreSoftware"), ("youTubeChannelToolStripMenuItem", "YouTube") })
                    {
                        Click(item);
                        Assert.True(WasOpened("http://127.0.0.1:7451/api/LinkRedirection?code=FUNCTION_KEY&name=" + link), item + ": " + OpenedText);
                    }
                    typeof(RenderBossUI).GetMethod("ProcessCmdKey", Any).Invoke(UI, new object[] { new Message(), Keys.F1 });
                    Assert.True(Boss.WaitFor(() => File.ReadAllLines(Opened).Count(l => l.EndsWith("name=Help")) == 2), OpenedText);

                    Click("contactUsToolStripMenuItem");
                    var form = F<SupportRequestUI>("supportForm");
                    Assert.True(form.Visible);
                    void Set(string field, string text) => ((TextBox)typeof(SupportRequestUI).GetField(field, Any).GetValue(form)).Text = text;
                    Set("emailText", "someone@example.com");
                    Set("nameText", "Some One");
                    Set("messageText", "The queue stays empty.");
                    ((Button)typeof(SupportRequestUI).GetField("sendButton", Any).GetValue(form)).PerformClick();
                    Assert.True(Boss.WaitFor(() => boxes.Saw("Your message was sent"), 30), string.Join("|", boxes.texts));
                    string request = Directory.GetFiles(records, "*SupportRequest*").Select(File.ReadAllText).Single();
                    Assert.Contains("The queue stays empty.", request);
                    Assert.Contains("\"file\":\"UEsDB", request); // the zip of the logs
                    Assert.True(Boss.WaitFor(() => form.IsDisposed && F("supportForm") == null));
                }
            }
            finally
            {
                web.Stop();
                Environment.SetEnvironmentVariable("RENDERBOSS_WEB_SERVER", null);
            }
        }

        // FolderDictionaryForm: the entries typed are saved in the dictionary; closing hands back to the window, which opens a new one.
        [Fact]
        public void FolderDictionaryFormSavesItsEntries()
        {
            using (var b = new Boss())
            {
                Show(b);
                Click("folderDictionaryToolStripMenuItem");
                var form = F<FolderDictionaryForm>("folderDictionaryWindow");
                Assert.True(form.Visible);
                var grid = (DataGridView)typeof(FolderDictionaryForm).GetField("grid", Any).GetValue(form);
                grid.Rows.Add("", @"X:\Projects\", b.workFolder + "/Projects/");
                form.Controls.OfType<Button>().Single(c => c.Text == "Save").PerformClick();
                Assert.True(form.IsDisposed);
                Assert.Null(F("folderDictionaryWindow"));
                Assert.Contains(RenderBoss.RenderBoss.FolderDictionary.allDictionaries.Values.SelectMany(d => d.getEntries() ?? new Dictionary<string, string>()),
                    e => e.Value.Contains("Projects"));
                Click("folderDictionaryToolStripMenuItem");
                var again = F<FolderDictionaryForm>("folderDictionaryWindow");
                Assert.True(again.Visible && !again.IsDisposed);
                Assert.Equal(1, ((DataGridView)typeof(FolderDictionaryForm).GetField("grid", Any).GetValue(again)).Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
                again.Close();
            }
        }

        // ---------------------------------------------------------------- Developer panels

        // Typing "lalaladev" in the AE console shows the developer panels: log channels, log buttons, release track, TCP server.
        [Fact]
        public void DeveloperPanels()
        {
            using (var b = new Boss())
            {
                Show(b);
                var log = F<RichTextBox>("renderLogText");
                foreach (char c in "lalaladev") Raise(log, "OnKeyPress", new KeyPressEventArgs(c));
                Assert.True(F<Button>("button_devTests").Visible && F<Button>("button_bossLog").Visible);
                F<Button>("button_bossLog").PerformClick();
                Assert.True(F<Panel>("container").Controls.Contains(F<Panel>("panel_bossLog")));

                var channels = F<ComboBox>("logChannelDropdown");
                Assert.True(channels.Items.Count > 0);
                channels.SelectedIndex = 0;
                Raise(channels, "OnSelectionChangeCommitted", EventArgs.Empty);
                string channel = (string)channels.SelectedItem;
                var enabled = F<CheckBox>("selectedLogChannelEnabled");
                Assert.Equal(Logger.Channels[channel], enabled.Checked);
                enabled.Checked = !enabled.Checked;
                Assert.Equal(enabled.Checked, Logger.Channels[channel]);
                Click("bossLog_ButtonLogAll");
                Assert.True(Logger.Channels.All(c => c.Value));
                Click("button2"); // log none
                Assert.True(Logger.Channels.All(c => !c.Value));
                Click("bossLog_ButtonSave");
                Click("bossLog_ButtonLoadDefaults");
                Assert.Contains(Logger.Channels, c => c.Value);
                Click("bossLog_ButtonLoad");
                Assert.True(Logger.Channels.All(c => !c.Value));
                Click("bossLog_ButtonLoadDefaults");
                Click("button8"); // print channels
                Assert.Contains(channel, F<RichTextBox>("rbLogText").Text);
                Click("button9"); // clear window
                Assert.Equal("", F<RichTextBox>("rbLogText").Text);

                F<Button>("button_devTests").PerformClick();
                F<TextBox>("addToLogText").Text = "a line from the dev panel";
                Click("addToLogButton");
                Assert.True(LogHas("a line from the dev panel"), LogText());
                F<TextBox>("releaseTrackText").Text = "beta";
                F<Panel>("panel_devTests").Controls.OfType<Button>().Single(c => c.Text == "Set Release Track").PerformClick();
                Assert.Equal("beta", b.boss.settings.releaseTrack);

                int started = Count(LogText(), "TCP Server Thread started");
                Click("stopTcpServerButton");
                Click("startTcpServerButton");
                Assert.True(Boss.WaitFor(() => Count(LogText(), "TCP Server Thread started") > started), LogText());
            }
        }
    }
}
