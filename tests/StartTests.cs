using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using QuaviBex;
using RenderBoss;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        static RenderBossUI UI => RenderBoss.RenderBoss.UI;

        /// <summary>A field of :owner (the window when null), by name.</summary>
        static T F<T>(string name, object owner = null)
        {
            owner = owner ?? UI;
            FieldInfo f = owner.GetType().GetField(name, Any);
            return (T)f.GetValue(f.IsStatic ? null : owner);
        }

        static void Click(string name)
        {
            object c = F<object>(name);
            if (c is ToolStripItem item) item.PerformClick();
            else if (c is Button button) button.PerformClick();
            else ((MenuItem)c).PerformClick();
        }

        /// <summary>Shows the window as Application.Run does and waits for the start to end (unlicensed: the licence window).</summary>
        static void Show(RenderBoss.RenderBoss boss)
        {
            UI.Show();
            Assert.True(Boss.WaitFor(() => UI.allLoaded && boss.thisMachine != null && F<LicenseWindow>("licenseForm")?.IsDisposed == false));
        }

        /// <summary>The panel the container shows.</summary>
        static Control Shown => F<Panel>("container").Controls.Cast<Control>().Single();

        static Control[] All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray();

        /// <summary>A key pressed as the message loop passes it: to the focused control's ProcessCmdKey, which hands it up its parents.</summary>
        static bool Press(Keys key)
        {
            Application.DoEvents();
            Control focused = new[] { "panel_fileQueue", "panel_machines", "panel_aeConsole" }.SelectMany(p => All(F<Panel>(p)))
                .Concat(All(UI)).FirstOrDefault(c => c.Focused) ?? UI;
            var msg = Message.Create(focused.Handle, 0x100, (IntPtr)(int)(key & Keys.KeyCode), IntPtr.Zero);
            var args = new object[] { msg, key };
            Assert.True((bool)typeof(Control).GetMethod("ProcessCmdKey", Any).Invoke(focused, args), key + " pressed in " + focused.GetType().Name + " " + focused.Text);
            return true;
        }

        // rb_gui's Main: the constructor builds the window and initialises; the work folder comes from info.jat.
        [Fact]
        public void StartsWithTheSavedWorkFolderAndItsWindow()
        {
            using (var b = new Boss())
            {
                Assert.NotNull(RenderBoss.RenderBoss.UI);
                Show(b.boss);
                Assert.Equal(IO.NormalizeDir(b.workFolder), IO.NormalizeDir(b.boss.settings.workfolder));
                Assert.True(Boss.WaitFor(() => b.boss.thisMachine != null));
                Assert.Equal(RenderMachine.STATUS_UNLICENSED, b.boss.thisMachine.Status);
            }
        }

        // The main window: the panels switch from their buttons and from Ctrl+1..3 pressed in whatever control has the focus
        // (a panel's own list too), and the status bar shows this machine's status.
        [Fact]
        public void MainWindowSwitchesPanelsAndShowsThisMachinesStatus()
        {
            using (var b = new Boss())
            {
                Show(b.boss);
                Assert.Same(F<Panel>("panel_fileQueue"), Shown);
                foreach (var (button, panel) in new[] { ("button_machines", "panel_machines"), ("button_aeConsole", "panel_aeConsole"), ("button_fileQueue", "panel_fileQueue") })
                {
                    Click(button);
                    Assert.Same(F<Panel>(panel), Shown);
                }

                F<ListView>("jobQueueListView").Focus();
                foreach (var (key, panel) in new[] { (Keys.D3, "panel_aeConsole"), (Keys.D2, "panel_machines"), (Keys.D1, "panel_fileQueue"), (Keys.D2, "panel_machines") })
                {
                    Assert.True(Press(Keys.Control | key));
                    Assert.Same(F<Panel>(panel), Shown);
                }

                Assert.True(Boss.WaitFor(() => F<Label>("statusLabel").Text == b.boss.thisMachine.getStatusForUI()), F<Label>("statusLabel").Text);
                Assert.Equal("Unlicensed", F<Label>("statusLabel").Text);
            }
        }

        // Main with onTray: the window Application.Run shows goes straight to the tray; the tray menu and a double click
        // (Mono sends it without mouse details) bring it back, and Exit ends the program with this machine offline.
        [Fact]
        public void OnTrayStartsInTheTrayAndItsMenuShowsTheWindowAndExits()
        {
            using (var b = new Boss(onTray: true))
            {
                Show(b.boss);
                Assert.False(UI.Visible);
                Click("trayShow");
                Assert.True(UI.Visible);

                UI.sendToTray();
                Assert.False(UI.Visible);
                typeof(RenderBossUI).GetMethod("tray_DoubleClick", Any).Invoke(UI, new object[] { F<NotifyIcon>("trayIcon"), EventArgs.Empty });
                Assert.True(UI.Visible);

                Click("trayExit");
                Assert.True(RenderBoss.RenderBoss.Exiting);
                Assert.Equal(RenderMachine.STATUS_OFFLINE, b.boss.thisMachine.Status);
                Assert.False(UI.Visible);
            }
        }

        // Options: the window opens from the menu; OK saves a new work folder (made if missing) and the options to info.jat,
        // and the next start reads them back.
        [Fact]
        public void OptionsSaveTheWorkFolderAndOptionsForTheNextStart()
        {
            string folder = Path.Combine(Path.GetTempPath(), "wf" + Guid.NewGuid());
            using (var b = new Boss())
            {
                Show(b.boss);
                Click("settingsToolStripMenuItem");
                var options = F<OptionsWindow>("optionsForm");
                Assert.True(options.Visible);
                F<ComboBox>("workFolderCombo", options).Text = folder;
                F<CheckBox>("minimizeToTrayCheck", options).Checked = true;
                F<CheckBox>("closeToTrayCheck", options).Checked = false;
                F<ComboBox>("cleanupCombo", options).SelectedIndex = RenderBossUI.CLEANUP_KeepOnErrors;
                F<Button>("okButton", options).PerformClick();
                Assert.True(options.IsDisposed);
                Assert.True(Directory.Exists(folder));

                var saved = new Settings(new Logger()).load();
                Assert.Equal(IO.NormalizeDir(folder), IO.NormalizeDir(saved.workfolder));
                Assert.True(saved.minimizeToTray);
            }

            RenderBoss.RenderBoss.Exiting = false;
            var again = new RenderBoss.RenderBoss(false);
            try
            {
                Show(again);
                Assert.Equal(IO.NormalizeDir(folder), IO.NormalizeDir(again.settings.workfolder));
                Assert.True(again.settings.minimizeToTray);
                Assert.False(again.settings.closeToTray);
                Assert.Equal(RenderBossUI.CLEANUP_KeepOnErrors, again.settings.cleanupPolicy);
            }
            finally
            {
                again.exit(false, false, false);
                RenderBoss.RenderBoss.Exiting = true;
                Thread.Sleep(500);
            }
        }

        // An empty work folder given in the options is not taken (the change is refused, the folder kept). Turning auto-start
        // on checks the work folder before the licence: one that cannot be made is refused with "Folder not found"; a missing
        // one that can be made is made, and then only the licence refuses.
        [Fact]
        public void AnEmptyOrMissingWorkFolderIsRefusedWithItsMessage()
        {
            using (var b = new Boss())
            {
                Show(b.boss);
                Click("settingsToolStripMenuItem");
                var options = F<OptionsWindow>("optionsForm");
                F<ComboBox>("workFolderCombo", options).Text = "";
                F<Button>("okButton", options).PerformClick();
                Assert.Equal(IO.NormalizeDir(b.workFolder), IO.NormalizeDir(b.boss.settings.workfolder));

                string file = Path.Combine(b.workFolder, "a file");
                File.WriteAllText(file, "");
                b.boss.setWorkFolder(Path.Combine(file, "Work"));
                var refused = b.boss.toggleAutoStart(true);
                Assert.False(refused.result);
                Assert.Equal("Folder not found", refused.reason);

                string missing = Path.Combine(b.workFolder, "new");
                b.boss.setWorkFolder(missing);
                Assert.True(Directory.Exists(missing));
                refused = b.boss.toggleAutoStart(true);
                Assert.False(refused.result);
                Assert.NotEqual("Folder not found", refused.reason);
                Assert.False(b.boss.settings.watchWorkFolder);
            }
        }

        static string ExePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AE Render Boss.exe");

        /// <summary>The program started as the README starts it, with :root as its XDG_CONFIG_HOME and the web stand-in.</summary>
        internal static Process Run(string root, int port, string args)
        {
            var start = new ProcessStartInfo("mono", "\"" + ExePath + "\" " + args) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = root;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["RENDERBOSS_WEB_SERVER"] = "http://127.0.0.1:" + port;
            return Process.Start(start);
        }

        /// <summary>The ids of the program's processes whose app folder is under :root, a restarted one included.</summary>
        static int[] ProgramsIn(string root) => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Where(n =>
        {
            try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains("AE Render Boss.exe") && File.ReadAllText("/proc/" + n + "/environ").Contains("XDG_CONFIG_HOME=" + root + "\0"); }
            catch (Exception) { return false; }
        }).Select(int.Parse).ToArray();

        internal static void Kill(string root)
        {
            foreach (int id in ProgramsIn(root)) try { Process.GetProcessById(id).Kill(); } catch (Exception) { }
        }

        // removeProgFilesScripts: Main removes the old AE extension from After Effects' program folders and exits before the
        // program starts (no lock file, no work folder). Mono's Program Files folder is "" (relative paths), so an old
        // extension's folder is under the program's current folder.
        [Fact]
        public void RemoveProgFilesScriptsRemovesTheOldExtensionAndExits()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "app" + Guid.NewGuid())).FullName;
            string adobe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Adobe");
            string old = Path.Combine(Directory.CreateDirectory(Path.Combine(adobe, "Adobe After Effects CC 2024", "Support Files", "Scripts", "ScriptUI Panels")).FullName, AdobeTools.ScriptFilename);
            File.WriteAllText(old, "");
            var web = new WebStandIn.WebServer(7443, root, root);
            web.Start();
            try
            {
                var program = Run(root, 7443, "removeProgFilesScripts");
                Assert.True(program.WaitForExit(30000));
                Assert.Equal(0, program.ExitCode);
                string app = Path.Combine(root, "Render Boss");
                Assert.Contains("arg 0: removeProgFilesScripts", File.ReadAllText(Path.Combine(app, "log.txt")));
                Assert.False(File.Exists(Path.Combine(app, "lock.lock.lock")));
                Assert.False(Directory.Exists(Path.Combine(app, "Work Folder")));
                Assert.False(File.Exists(old));
            }
            finally
            {
                Kill(root);
                web.Stop();
                Directory.Delete(adobe, true);
            }
        }

        // Restart and exit, sent to the running program as another machine sends them (action files): restart ends the process
        // and starts the program again with its arguments, which listens on 8055 again; exit ends it, and with code 0 even
        // when it comes within the first seconds of a start (before initialize()'s thread opens the licence window).
        [Fact]
        public void RestartAndExitEndTheProgramCleanly()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "app" + Guid.NewGuid())).FullName;
            string app = Path.Combine(root, "Render Boss");
            string actions = IO.NormalizeDir(IO.NormalizeDir(Path.Combine(app, "Work Folder")) + RenderBoss.RenderBoss.SubfolderName_Actions);
            Func<string, int> logged = text => { try { return File.ReadAllLines(Path.Combine(app, "log.txt")).Count(l => l.Contains(text)); } catch (Exception) { return 0; } };
            Func<int> started = () => logged("Initialized. Broadcasting info");
            Func<string, bool> send = action => RenderBoss.RenderBoss.writeActionFile(actions, new[] { "target;" + Environment.MachineName, "action;" + action });
            Directory.CreateDirectory(Path.Combine(app, "Work Folder")); // a work folder in place, as after a first start
            var web = new WebStandIn.WebServer(7442, root, root);
            web.Start();
            try
            {
                Func<string> log = () => { try { return string.Join("\n", File.ReadLines(Path.Combine(app, "log.txt")).Reverse().Take(15)); } catch (Exception) { return "no log"; } };
                var program = Run(root, 7442, "onTray");
                Assert.True(Boss.WaitFor(() => started() == 1, 40), log());
                Assert.True(send("restartApp"), log());
                Assert.True(program.WaitForExit(30000), log());
                Assert.Equal(0, program.ExitCode);

                Assert.True(Boss.WaitFor(() => ProgramsIn(root).Length == 1, 20), log());
                int again = ProgramsIn(root)[0];
                Assert.EndsWith("AE Render Boss.exe\0onTray\0", File.ReadAllText("/proc/" + again + "/cmdline"));
                Assert.True(Boss.WaitFor(() => started() == 2, 40), log());
                using (var client = new System.Net.Sockets.TcpClient()) client.Connect("127.0.0.1", TcpServer.Port);
                Assert.True(send("exit app"), log());
                Assert.True(Boss.WaitFor(() => ProgramsIn(root).Length == 0, 30), log());

                int watching = logged("Initialized File Watchers"); // the log is archived on exit
                program = Run(root, 7442, "onTray");
                Assert.True(Boss.WaitFor(() => logged("Initialized File Watchers") > watching, 40), log());
                Assert.True(send("exit app"), log());
                Assert.True(program.WaitForExit(30000), log());
                Assert.Equal(0, program.ExitCode);
            }
            finally
            {
                Kill(root);
                web.Stop();
            }
        }
    }
}
