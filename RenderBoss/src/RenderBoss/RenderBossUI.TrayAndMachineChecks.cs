/*
 * Handles the main window's side jobs: a background thread that animates a control's background
 * color, tray menu actions, bulk selection of rows in the machine list, pushing loaded settings
 * into controls, scheduling a restart through the Windows shutdown command, and developer test
 * buttons. Calls from worker threads are moved onto the window's thread with Invoke before they
 * touch controls. The flashing field lets only one flash run at a time. The busy flag keeps
 * auto-start toggling and settings application from overlapping. The static sendSettingsForm holds
 * the single send-settings window until clearSendSettings releases it, and each selection helper
 * ends by saving the selection and focusing the list.
 */
using QuaviBex;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static RenderBoss.RenderBoss;

namespace RenderBoss

{
    public partial class RenderBossUI : Form
    {
        /// <summary>
        /// Runs on a new thread so the caller returns at once. Each of the times cycles fades obj
        /// toward flashColor in frames/2 steps, shows flashColor, fades back in frames/2 steps,
        /// then restores the starting color, sleeping 1000/fps ms between steps. Example: frames 10
        /// and fps 20 give 50 ms steps and five steps per half, so one cycle lasts about half a
        /// second.
        /// </summary>
        public void flash(dynamic obj, Color flashColor, int frames, int fps, int times, int waitTime)
        {
            // Does nothing while flashing is non-null, that is, while another flash thread is
            // still running.
            if (!(flashing != null))
            {
                new Thread(() =>
                {
                    // Marks the flash as running. It is cleared at the end, and setting it to null
                    // from elsewhere stops the loop at the start of the next cycle.
                    flashing = obj;
                    var delay = 1000 / fps;

                    if (waitTime > 0)
                        Thread.Sleep(waitTime);

                    for (int t = 0; t < times; t++)
                    {
                        if (flashing == null) return;
                        // The starting color is read again at the start of every cycle on this
                        // worker thread, and the end of the cycle restores exactly this value.
                        var color = (Color)obj.BackColor;
                        // The per-step change is computed in integer arithmetic before it becomes
                        // a float, so it is truncated. Starting R 200 toward flash R 255 with
                        // frames 10 gives 2*(-55)/10 = -11, so the fade goes 200, 211, 222, 233,
                        // 244 and then jumps to 255.
                        float diffR = 2 * (color.R - flashColor.R) / frames;
                        float diffG = 2 * (color.G - flashColor.G) / frames;
                        float diffB = 2 * (color.B - flashColor.B) / frames;
                        // frames/2 truncates, so an odd frames such as 7 gives three steps each
                        // way.
                        for (int i = 0; i < frames / 2; i++)
                        {
                            int r = (int)(color.R - (diffR * i));
                            int g = (int)(color.G - (diffG * i));
                            int b = (int)(color.B - (diffB * i));

                            // Keeps each channel in 0..254, so Color.FromArgb, which throws
                            // outside 0..255, always gets a valid value.
                            if (r > 254) r = 254; if (g > 254) g = 254; if (b > 254) b = 254;
                            if (r < 0) r = 0; if (g < 0) g = 0; if (b < 0) b = 0;
                            var newColor = Color.FromArgb(r, g, b);
                            setBg(obj, newColor);
                            Thread.Sleep(delay);
                        }
                        // The midpoint is flashColor itself, set without clamping.
                        setBg(obj, flashColor);
                        for (int i = 0; i < frames / 2; i++)
                        {
                            // Fades back from flashColor by the same step; with the example above
                            // that is 254 (clamped), 244, 233, 222, 211, after which the starting
                            // 200 is restored.
                            int r = (int)(flashColor.R + (diffR * i));
                            int g = (int)(flashColor.G + (diffG * i));
                            int b = (int)(flashColor.B + (diffB * i));

                            if (r > 254) r = 254; if (g > 254) g = 254; if (b > 254) b = 254;
                            if (r < 0) r = 0; if (g < 0) g = 0; if (b < 0) b = 0;
                            var newColor = Color.FromArgb(r, g, b);
                            setBg(obj, newColor);
                            Thread.Sleep(delay);
                        }
                        setBg(obj, color);
                    }
                    flashing = null;
                }).Start();
            }
        }

        /// <summary>
        /// Hides the form on its own thread. Any failure of Invoke, such as on a form whose handle
        /// no longer exists, is ignored.
        /// </summary>
        public void HideWindow()
        {
            try
            {
                this.Invoke((MethodInvoker)delegate
                {
                    Visible = false;
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Works on any object through dynamic binding, provided it exposes InvokeRequired, Invoke
        /// and BackColor. When called off the owning thread, it calls itself again through Invoke
        /// so the color is set on that thread. Any exception, including a binding failure, is
        /// swallowed.
        /// </summary>
        private void setBg(dynamic obj, Color color)
        {
            try
            {
                if ((bool)obj.InvokeRequired)
                {
                    obj.Invoke(new MethodInvoker(() => { setBg(obj, color); }));
                }
                else
                {
                    obj.BackColor = color;
                }
            }
            catch (Exception) { }
        }

        private void sendCopySettingsButton_Click(object sender, EventArgs e)
        {
            // Selection in the machine list is what counts as a checked machine here.
            if (machineListview.SelectedItems.Count == 0)
            {
                MsgBox("You need to check at least one machine.",
                    "Render Boss",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation
                );
                return;
            }

            // Only one send-settings window exists at a time; while the static field is set,
            // further clicks do nothing until clearSendSettings resets it.
            if (sendSettingsForm == null)
            {
                var machines = getSelectedMachineNames();
                sendSettingsForm = new SendSettingsForm(this, machines);
                sendSettingsForm.Show();
            }
        }

        public RenderBoss getBoss()
        {
            return boss;
        }

        public void clearSendSettings()
        {
            sendSettingsForm = null;
        }

        private void tray_DoubleClick(object sender, EventArgs e)
        {
            MouseEventArgs mouse = e as MouseEventArgs;
            if (mouse == null || mouse.Button == MouseButtons.Left) // Mono raises it with EventArgs.Empty
                showMainWindow();
        }

        private void trayExitNoCleanup_Click(object sender, EventArgs e)
        {
            // Exits with offline status. The second flag is the inverse of the force-stop box and
            // the other two flags are false; this goes straight to boss.exit rather than through
            // the form's exit used by trayExit.
            boss.exit(RenderMachine.STATUS_OFFLINE, !forceStopCheck.Checked, false, false);
        }

        private void trayExit_Click(object sender, EventArgs e)
        {
            exit();
        }

        private void trayActive_Click(object sender, EventArgs e)
        {
            // Requests the opposite of the item's current check. The check itself is updated by
            // setWorkFolderCheckStatus, which sets trayActive.Checked together with the main
            // checkbox.
            toggleAutoStart(!trayActive.Checked);
        }

        private void toggleAutoStart(bool turnOn)
        {
            // Ignores the request while busy, which includes the time before the form is first
            // shown, since busy starts true. busy stays set for the whole synchronous
            // boss.toggleAutoStart call.
            if (busy) return;
            setBusy(true);
            boss.toggleAutoStart(turnOn, null, true, "User via UI");
            setBusy(false);
        }

        private void statusLabel_DoubleClick(object sender, EventArgs e)
        {
        }

        private void checkAllOnline_Click(object sender, EventArgs e)
        {
            checkAllMachinesOnline();
        }

        private void checkAllMachines_Click(object sender, EventArgs e)
        {
            setAllMachinesCheck(true);
        }

        private void checkNoneMachines_Click(object sender, EventArgs e)
        {
            setAllMachinesCheck(false);
        }

        private void checkInvert_Click(object sender, EventArgs e)
        {
            checkInvertMachines();
        }

        internal void checkInvertMachines()
        {
            // When called from another thread, it runs itself again on the window thread through
            // Invoke, which blocks until it finishes; the two helpers below follow the same
            // pattern.
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)delegate
                {
                    checkInvertMachines();
                });
            }
            else
            {
                // Flips every row, including this computer's row, unlike the select-all and
                // select-online helpers, which respect includeThisPcCheck.
                for (int i = 0; i < machineListview.Items.Count; i++)
                {
                    machineListview.Items[i].Selected = !machineListview.Items[i].Selected;
                }
                invokeSaveMachineSelection();
                machineListview.Focus();
            }
        }

        internal void checkAllMachinesOnline()
        {
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)delegate
                {
                    checkAllMachinesOnline();
                });
            }
            else
            {
                try
                {
                    for (int i = 0; i < machineListview.Items.Count; i++)
                    {
                        // A row counts as online unless its status column, the second subitem,
                        // starts with STATUS_OFFLINE, compared without regard to case.
                        var isOnline = !machineListview.Items[i].SubItems[1].Text.StartsWith(
                            RenderMachine.STATUS_OFFLINE,
                            StringComparison.OrdinalIgnoreCase
                        );

                        // This computer's row, matched by name in the first column, is deselected
                        // unless includeThisPcCheck is ticked.
                        if ((
                            machineListview.Items[i].SubItems[0].Text.Equals(
                                Environment.MachineName, StringComparison.OrdinalIgnoreCase
                            )
                            && !includeThisPcCheck.Checked))
                        {
                            isOnline = false;
                        }

                        machineListview.Items[i].Selected = isOnline;
                    }
                }
                catch (Exception) { }
                // An exception, such as a row with too few subitems, ends the loop but keeps the
                // selections already made, and the selection is still saved.
                invokeSaveMachineSelection();
                machineListview.Focus();
            }
        }

        internal void setAllMachinesCheck(bool check)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)delegate
                {
                    setAllMachinesCheck(check);
                });
            }
            else
            {
                for (int i = 0; i < machineListview.Items.Count; i++)
                {
                    // When includeThisPcCheck is off, this computer's row keeps whatever state it
                    // had instead of being set to the requested value.
                    if (!machineListview.Items[i].SubItems[0].Text.Equals(
                        Environment.MachineName, StringComparison.OrdinalIgnoreCase
                        )
                        || includeThisPcCheck.Checked)
                    {
                        machineListview.Items[i].Selected = check;
                    }
                }
                invokeSaveMachineSelection();
                machineListview.Focus();
            }
        }

        private void watchFolderActiveCheck_CheckedChanged(object sender, EventArgs e)
        {
            toggleAutoStart(workFolderCheck.Checked);
        }

        /// <summary>
        /// Tries to apply settings to the UI.
        /// Return true if successful. False means failure.
        /// </summary>
        internal bool applySettings(Settings settings)
        {
            // A null settings object is rejected without logging.
            if (settings == null) return false;

            try
            {
                // The async delegate runs synchronously only up to its first real await. So Invoke
                // can return, and this method can log success and return true, while the body is
                // still waiting for busy to clear. True therefore means only that Invoke did not
                // throw.
                this.Invoke((MethodInvoker)async delegate
                {
                    #region BUSYWAIT
                    while (busy) await Task.Delay(100);
                    // Claims busy so a concurrent toggleAutoStart is ignored while the controls
                    // change.
                    setBusy(true);
                    #endregion

                    setWorkFolderCheckStatus(settings.watchWorkFolder);
                    // The value is captured before setThreadPolicyCombo and written back
                    // afterward. Whatever that call does to settings.startingThreads, both the
                    // settings object and the text box end with the original value.
                    int startingThreads = settings.startingThreads;
                    setThreadPolicyCombo(settings.threadManagementPolicy);
                    settings.startingThreads = startingThreads;
                    setStartingThreadsText(
                        startingThreads.ToString()
                    );
                    showBottomPanel(settings.showBottomPanel);
                    autoScrollToBottomCheck.Checked = settings.scrollToBottom;
                    includeThisPcCheck.Checked = settings.includeThisPc;

                    #region DONEWAIT
                    setBusy(false);
                    #endregion
                });
                Log("Settings applied");
            }
            catch (Exception)
            {
                // Reached only when Invoke itself throws; failures inside the delegate after its
                // first await are not seen here.
                Log("Settings not applied");
                return false;
            }
            return true;
        }

        /// <summary>
        /// With a null source, the machine restarts immediately and without any window. Otherwise
        /// the window and its stop-shutdown button are shown and the restart is scheduled 20
        /// seconds out with an explanatory comment. The /g switch restarts the machine along with
        /// registered applications.
        /// </summary>
        private void restartMachine(string source)
        {
            Process process = new Process();
            process.StartInfo.FileName = "shutdown";
            setStatusLabel("Machine will restart...", 1278);

            if (source == null)
                process.StartInfo.Arguments = "/g /t 0";
            else
            {
                showMainWindow();
                showStopShutdownButton();
                string auxInfo = source;

                // Double quotes are removed so the source cannot close the quoted /c comment
                // early; a source of "render-01" yields "by render-01". A blank source is inserted
                // unchanged.
                if (source.Trim().Length > 0)
                    auxInfo = "by " + source.Replace("\"", "");

                process.StartInfo.Arguments =
                    "/g /t 20 /c \"Remote restart triggered "
                    + auxInfo
                    + " via Render Boss."
                    + "\n\nTo stop it, click the STOP SHUTDOWN button in Render Boss."
                    + "\n\nTo disable remote shutdowns in the future, uncheck 'System' in the Render Boss Options Panel.";
            }
            process.StartInfo.CreateNoWindow = true;
            // With UseShellExecute false, CreateNoWindow runs shutdown without a console window.
            process.StartInfo.UseShellExecute = false;
            process.Start();
        }

        internal void showStopShutdownButton()
        {
            this.Invoke((MethodInvoker)delegate
            {
                stopShutdownButton.Visible = true;
            });
        }

        internal string setTestText(string newText, int num = 1)
        {
            TextBox[] boxes = new TextBox[]{
                testText1, testText2, testText3,
                testText4, testText5, testText6,
                testText7, testText8, testText9, testText10,
            };

            // num is 1-based, from 1 to 10. Any other value throws IndexOutOfRangeException here,
            // outside the try. The method always returns null.
            TextBox box = boxes[num - 1];
            try
            {
                this.Invoke((MethodInvoker)delegate
                {
                    box.Text = newText;
                });
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Lists only the files directly inside the folder typed in testText1 and prereads them
        /// using a thread count parsed from testText3.
        /// </summary>
        private void testButton1_Click(object btnSender, EventArgs btnArgs)
        {
            int threads = 4;
            int.TryParse(testText3.Text, out threads);

            try
            {
                String directoryName = testText1.Text;
                DirectoryInfo d = new DirectoryInfo(directoryName);
                var files = d.GetFiles().ToList();

                QuaviBex.IO.PrereadFilesMultiThreaded(files, threads);
            }
            catch (Exception e)
            {
                log.add(e, "Test 2");
            }
        }

        private void testButton2_Click(object sender, EventArgs e)
        {
            try
            {
                String directoryName = testText1.Text;
                DirectoryInfo d = new DirectoryInfo(directoryName);
                var files = d.GetFiles().ToList();

                var totalTime = QuaviBex.IO.PrereadFiles(files);

                MsgBox(totalTime, "Render Boss");
            }
            catch (Exception err)
            {
                log.add(err, "Test 2");
            }
        }

        private void testButton3_Click(object sender, EventArgs e)
        {
            try
            {
                string machine = testText3.Text;
                var machineObj = boss.machineList.getMachineByName(machine);
                // Builds a packet with a single target, the machine named in testText3. Its body
                // comes from testText10, its source is this machine, and its key is the active
                // license's key, or null when there is no active license.
                RemoteMachine[] targets = { new RemoteMachine(machineObj.Name, machineObj.UUID) };
                var packet = new CommandPacket
                {
                    body = testText10.Text,
                    targets = targets,
                    source = Tools.ThisMachineRemote(),
                    key = boss.getActiveLicense()?.key
                };
                CommServerClient.send(packet);
            }
            catch (Exception err)
            {
                log.add(err, "Button Test 3");
            }
        }

        private void testButton4_Click(object sender, EventArgs e)
        {
            try
            {
                string machine = testText3.Text;
                var machineObj = boss.machineList.getMachineByName(machine);
                RemoteMachine[] targets = { new RemoteMachine(machineObj.Name, machineObj.UUID) };
                // Same as test 3, but sends testText4 as an Action command without a key.
                var packet = new CommandPacket
                {
                    body = testText4.Text,
                    targets = targets,
                    source = Tools.ThisMachineRemote(),
                    type = CommandType.Action
                };
                CommServerClient.send(packet);
            }
            catch (Exception err)
            {
                log.add(err, "Button Test 4");
            }
        }

        private void testButton5_Click(object sender, EventArgs e)
        {
            try
            {
                RenderMachine thisMachine = boss.machineList.getMachineByName(testText3.Text);
                // Exceptions from the lookup or the send are discarded without logging.
                boss.sendMachineInfo(thisMachine, false);
            }
            catch (Exception)  { }
        }

        private void testButton6_Click(object sender, EventArgs e)
        {
            // Starts the TCP server on its own thread, so the click returns at once however long
            // Start runs.
            new Thread(() => TcpServer.Start()).Start();
        }

        private void testButton7_Click(object sender, EventArgs e)
        {
            try
            {
                TcpServer.Stop();
            }
            catch(Exception err)
            {
                // Stop failures go only to the console, not to the log.
                Console.WriteLine("Test Button 7: " + err.Message);
            }
        }

        private void testButton8_Click(object sender, EventArgs e)
        {
        }

        private void testButton9_Click(object sender, EventArgs e)
        {
            boss.PrintAllConnectionsInfo();
        }
    }
}
