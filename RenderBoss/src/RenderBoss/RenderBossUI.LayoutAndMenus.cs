/*
 * Runs the main render-queue window: it sizes and places its panels when the window changes,
 * switches panels from side buttons and keyboard shortcuts, and turns menu clicks into commands
 * for the local render manager held in boss or for remote machines. Panel switching goes through
 * showPanel and the shared currentPanel, and reflowWindow falls back to the job queue panel when
 * none is shown yet, so layout can run before any panel is chosen. Work that waits or talks over
 * the network runs on short-lived threads and comes back to the UI thread through Invoke. State
 * shared between handlers includes the once-per-session force-stop warning, the announcement click
 * action, the chart index that cycles on each swap, and the typed-key buffer of the render log.
 */
using QuaviBex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows.Forms;

namespace RenderBoss
{
    public partial class RenderBossUI : Form
{
        //********** MAIN WINDOW FUNCTIONALITY ****************
        //Reflow everything inside so it doesn't look stupid when resizing the window
        private void reflowWindow(bool subpanels)
        {
            // Layout below reads currentPanel's size, so a panel has to be shown first; the job
            // queue is the default.
            if (currentPanel == null)
                showPanel(panel_fileQueue);

            // Worked example with m = 20, Width 1000, side panel 100 wide, Height 700 and status
            // panel 60 high: mainW = 1000 - 100 - 40 = 860 and statusPanelH starts at 700 - 60 -
            // 60 = 580.
            int m = 20; //margin

            //resize outer containers:
            int mainW = Width - sideButtonPanel.Width - m * 2;
            int statusPanelH = Height - statusPanel.Height - (m * 3);
            // With the bottom thread panel visible, its height plus two margins also comes off. A
            // 100-high panel gives 580 - 100 - 40 = 440. When hidden, only one more margin is
            // taken, which gives 560.
            if (control_Bottom.Visible) statusPanelH -= threadManagerPanel.Height + (2 * m);
            else statusPanelH -= m;
            mainPanel.Size = new Size(mainW, statusPanelH);

            // The container is one margin narrower than mainPanel and loses its own top offset, so
            // the shown panel fills it from (0,0).
            container.Size = new Size(mainW - m, statusPanelH - container.Location.Y);
            currentPanel.Size = container.Size;
            currentPanel.Location = new Point(0, 0);

            //move the Button Panel to wherever it should be:
            sideButtonPanel.Location = new Point(mainPanel.Location.X + mainPanel.Width, sideButtonPanel.Location.Y);
            // The status panel sits 10 pixels below the main panel, and the bottom panel goes
            // right under it, so both follow the height computed above.
            statusPanel.Location = new Point(mainPanel.Location.X, (mainPanel.Location.Y) + statusPanelH + 10);
            bottomPanel.Location = new Point(bottomPanel.Location.X, statusPanel.Location.Y + statusPanel.Height);

            //Adjust the announcement label:
            int minX = m / 2;
            // Only the width and X of the announcement label change; its Y stays as designed.
            int annY = announcementLabel.Location.Y;

            // The label starts half a margin past the last visible button on its row: the
            // dev-tests button when shown, otherwise the console button. This keeps it from
            // overlapping either one.
            if (button_devTests.Visible) minX += button_devTests.Location.X + button_devTests.Width;
            else minX += button_aeConsole.Location.X + button_aeConsole.Width;

            // If the buttons reach past the container width, this width can come out zero or
            // negative.
            announcementLabel.Width = container.Width - minX;

            announcementLabel.Location = new Point(minX, annY);

            // Finish
            if (subpanels) reflowPanels();
        }

        /// <summary>
        /// Sizes the controls inside every content panel, not just the visible one, so switching
        /// panels shows them already laid out. reflowWindow calls it after sizing the container,
        /// and it depends on those sizes.
        /// </summary>
        private void reflowPanels()
        {
            int gap = 7;
            // The status panel stretches to the right edge of the form, less a 7-pixel gap.
            statusPanel.Size = new Size(this.Width - gap - statusPanel.Location.X, statusPanel.Height);

            /*status bar panel*/
            renderProgressBar.Size = new Size(container.Width, renderProgressBar.Height);
            statusLabel.Size = new Size(container.Width, statusLabel.Height);
            renderOutputLabel.Size = new Size(statusLabel.Width, renderOutputLabel.Height);
            // The stop button is right-aligned inside the status label's span. The show/hide
            // button sits three gaps past the label's right end.
            stopShutdownButton.Location = new Point(statusLabel.Location.X + statusLabel.Width - (stopShutdownButton.Width), statusLabel.Location.Y);
            showHideMoreButton.Location = new Point(statusLabel.Location.X + statusLabel.Width + gap * 3, showHideMoreButton.Location.Y);

            // Places the divider image at 90% of the progress bar, centred on that point and 2
            // pixels to the left. For example, a 500-wide bar and a 10-wide image give 450 - 5 - 2
            // = 443.
            int labelW = renderProgressBar.Width * 90 / 100 - progressBarDividerImage.Width / 2 - 2;
            progressBarDividerImage.Location = new Point(labelW, progressBarDividerImage.Location.Y);

            /*jobqueue panel size*/

            int m = 0;
            int gap2 = 7;

            // The list takes all of the panel's height except the button strip and one gap, and
            // the strip is placed right below it.
            int fileQueueListView_H = panel_fileQueue.Height - fileQueueButtonsPanel.Height - gap2;

            jobQueueListView.Size = new Size(panel_fileQueue.Width - m, fileQueueListView_H);

            fileQueueButtonsPanel.Location = new Point(fileQueueButtonsPanel.Location.X, fileQueueListView_H + gap2);

            // Center the 'Nothing' notice on the Job queue list
            int x = (jobQueueListView.Width - fileQueueNoticeLabel.Width) / 2;
            // Centres the label in the list's bounds and then offsets by the list's position. With
            // a 400x200 list at (0,0) and a 100x20 label, the label lands at (150, 90).
            int y = (jobQueueListView.Height - fileQueueNoticeLabel.Height) / 2;
            x += jobQueueListView.Location.X;
            y += jobQueueListView.Location.Y;
            fileQueueNoticeLabel.Location = new Point(x, y);

            /*machine list view size*/
            int machineListview_H = panel_machines.Height - machinesBottomPanel.Height;
            // The machine list fills the panel's full width and all of its height except the
            // bottom button panel, which is placed at the list's lower edge.
            int machineListview_W = panel_machines.Width;
            machineListview.Size = new Size(machineListview_W, machineListview_H);

            machinesBottomPanel.Location = new Point(machinesBottomPanel.Location.X, machineListview_H);

            /*AE console size*/
            int y2 = panel_aeConsole.Height - autoScrollToBottomCheck.Height - gap2 / 2;
            // The log text takes the panel height less the checkbox and half a gap (integer 7/2 =
            // 3). The checkbox is then placed directly under it.
            renderLogText.Size = new Size(panel_aeConsole.Width, y2);
            renderLogText.Location = new Point(0, 0);
            autoScrollToBottomCheck.Location = new Point(renderLogText.Location.X, renderLogText.Height);

            //bossLogPanel to reflow:
            /*RBLog size*/
            int bossLogH = panel_bossLog.Height;
            // The log text leaves room on the right for the side panel plus two gaps, and the side
            // panel is placed one gap past the text.
            int bossLogW = panel_bossLog.Width - bossLogSidePanel.Width - (2 * gap2);

            rbLogText.Size = new Size(bossLogW, bossLogH);
            bossLogSidePanel.Location = new Point(bossLogW + gap2, bossLogSidePanel.Location.Y);
        }

        /// <summary>
        /// Empty designer-wired handlers; they are kept so the designer's event bindings still
        /// resolve.
        /// </summary>
        private void StatusPanel_Paint(object sender, PaintEventArgs e) { }
        private void MainTabs_TabIndexChanged(object sender, EventArgs e) { }

        /// <summary>
        /// Switching tabs can change which controls are shown, so inner layout is recomputed; the
        /// outer window sizes are left alone.
        /// </summary>
        private void MainTabs_SelectedIndexChanged(object sender, EventArgs e)
        {
            //Render main tab
            reflowPanels();
        }

        private void RenderStartButton_Click(object sender, EventArgs e)
        {
            // Passes true to this form's own toggleAutoStart. The menu and shortcut paths below
            // call boss.toggleAutoStart with a reason string instead.
            toggleAutoStart(true);
        }

        /// <summary>
        /// Empty handler bound by the designer.
        /// </summary>
        private void AutoScrollToBottomCheck_KeyPress(object sender, KeyPressEventArgs e)
        {

        }

        private void ShowHideMultiThreadPanelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Flips the bottom thread panel. Ctrl+T in ProcessCmdKey does the same.
            showBottomPanel(!control_Bottom.Visible);
        }

        private void SetMultiMachineRendersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A new assistant window is made only while no open instance is held in
            // multiMachineAssistantForm.
            if (multiMachineAssistantForm == null || multiMachineAssistantForm.IsDisposed)
            {
                multiMachineAssistantForm = new MultiMachineAssistant(this);
                multiMachineAssistantForm.Icon = this.Icon;
                multiMachineAssistantForm.Visible = true;
            }
        }

        /// <summary>
        /// Lets other classes bring the machine list to the front through the usual showPanel path.
        /// </summary>
        internal void showMachinesTab()
        {
            showPanel(panel_machines);
        }

        #region button panel

        /// <summary>
        /// Shared Click handler for the side buttons: the sender must be a Button in
        /// panelsByButton, or the lookup throws KeyNotFoundException.
        /// </summary>
        private void ShowButtonPanel(object sender, EventArgs e)
        {
            // The button-to-panel map is built on first use, not at construction.
            if (panelsByButton == null) createPanelButtonDictionarys();

            Control panel = panelsByButton[(Button)sender];
            showPanel(panel);
        }

        #endregion

        #region Keyboard shortcuts

        /// <summary>
        /// Runs before the focused control sees the key, so these shortcuts work from any panel.
        /// The panel map is rebuilt on every key press.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+1 to Ctrl+5 map in order to queue, machines, console, boss log and dev tests.
            Dictionary<Keys, Control> panelShortcuts = new Dictionary<Keys, Control>
            {
                { Keys.Control | Keys.D1, panel_fileQueue },
                { Keys.Control | Keys.D2, panel_machines },
                { Keys.Control | Keys.D3, panel_aeConsole },
                { Keys.Control | Keys.D4, panel_bossLog },
                { Keys.Control | Keys.D5, panel_devTests },
            };

            // First, jump to the correct panel
            try
            {
                // The lookup throws for any key not in the map. The catch turns that into falling
                // through to the switch, and a matched panel key returns true to mark the key as
                // handled.
                showPanel(panelShortcuts[keyData]);
                return true;
            }
            catch (Exception){ }

            //Now, other shortcuts
            switch (keyData)
            {
                // Unlike the panel keys, every case below breaks and still reaches
                // base.ProcessCmdKey, so the key is not marked handled here.
                case Keys.F1://HELP
                    WebTools.OpenLink(RenderBoss.link_Help);
                    break;
                case Keys.F2://Guide
                    WebTools.OpenLink("QuickStartGuide");
                    break;
                case Keys.F3:
                    showLicenseWindow();
                    break;
                case Keys.F4:
                    WebTools.OpenLink(RenderBoss.link_Buy);
                    break;
                case Keys.Control | Keys.Oemcomma:
                    showOptionsWindow();
                    break;

                case Keys.R | Keys.Control://Report
                    boss.openReports();
                    break;

                case Keys.T | Keys.Control://Toggle bottom panel (threads)
                    showBottomPanel(!control_Bottom.Visible);
                    break;

                // This exact combination of flags is what toggles auto-start with a reason string.
                case Keys.Control | Keys.LButton | Keys.MButton | Keys.Back:    //Start/Stop from LiveRender
                    boss.toggleAutoStart("User via UI");
                    break;
                case Keys.Control | Keys.Shift | Keys.F://Open Work Folder
                    // IO.OpenWithSystem on a folder path opens it in the shell. Failures, including a
                    // null or missing folder, are ignored.
                    try { IO.OpenWithSystem(boss.settings.workfolder); } catch (Exception) { }
                    break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion

        #region devTests panel

        /// <summary>
        /// Empty handler bound by the designer.
        /// </summary>
        private void SideButtonPanel_Paint(object sender, PaintEventArgs e)
        {

        }

        private void TestCheck1_CheckedChanged(object sender, EventArgs e)
        {
            // Writes a static Settings flag directly; the other test checks write instance fields
            // on boss.settings.
            Settings.ClearCacheBeforeEachRender = testCheck1.Checked;
        }

        #endregion

        private void Button10_Click(object sender, EventArgs e)
        {
            showDevOptions();
        }

        private void AutoStartOnOffCtrlEnterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            boss.toggleAutoStart("User via UI");
        }

        private void TestCheck4_CheckedChanged(object sender, EventArgs e)
        {
            // Each dev test checkbox below writes one settings flag straight from its Checked
            // state, with no confirmation.
            boss.settings.usePixelsToCalculateETA = testCheck4.Checked;
        }

        private void CheckForCustomUpdateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Passes true to checkForUpdateNow for this menu item.
            checkForUpdateNow(true);
        }

        private void SetReleaseTrackButton_Click(object sender, EventArgs e)
        {
            // The old value is kept only so the log line can show both tracks. The text box value
            // is taken as typed, even when empty.
            string prevTrack = boss.settings.releaseTrack;
            boss.settings.releaseTrack = releaseTrackText.Text;
            Logger.Add("Release Track changed from " + prevTrack + " to " + boss.settings.releaseTrack);
        }

        private void RbLogTab_ParentChanged(object sender, EventArgs e)
        {
            /* The log text channels are populated the first time the log tab is shown, 
             * since Visual Studio Designer doesn't include them in the list
             * and by some reason auto populating inside "constructor" every time designer opens
             */

            updateLogChannelsDropdown(true);
        }

        private void TestCheck3_CheckedChanged(object sender, EventArgs e)
        {
            // The flag takes the checkbox state directly.
            boss.settings.useMedianForEta = testCheck3.Checked;
        }

        //Announcements
        private void AnnouncementLabel_Click(object sender, EventArgs e)
        {
            // The label may have no action set; then clicking does nothing.
            if (announcementClick != null)
                announcementClick.Invoke();
        }
        /// <summary>
        /// Link overload: wraps the link in a callback that opens it and returns null to satisfy
        /// the Func&lt;string&gt; signature.
        /// </summary>
        internal void setAnnouncement(string message, string link)
        {
            setAnnouncement(message, () =>
            {
                WebTools.OpenLink(link);
                return null;
            });
        }
        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-enters itself through a blocking
        /// Invoke, so the label is only touched on the UI thread.
        /// </summary>
        internal void setAnnouncement(string message , Func<string> onClick = null)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => { setAnnouncement(message, onClick); }));
                return;
            }

            // The action is replaced on every call; passing no action leaves a label whose click
            // does nothing. Once shown, the label stays visible, since nothing here hides it.
            announcementClick = onClick;

            announcementLabel.Text = message;
            announcementLabel.Visible = true;
        }

        private void QuickStartGuideToolStripMenuItem_Click(object sender, EventArgs e)
        {
            WebTools.OpenLink("QuickStartGuide");
        }

        #region stranded event methods (from funciton removals in project clean up)

        #region moreMenu
        private void MoreToolStripMenuItem_MouseHover(object sender, EventArgs e)
        {

        }
        #region massRenderStart...

        private void AutoStartOnToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The handlers below each send one fixed command string through sendRemoteCommand. The
            // strings have to match what the receiving side understands.
            sendRemoteCommand("turn on");
        }

        private void AutoStartOffToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sendRemoteCommand("turn off");
        }

        private void WaitForFramesInProgressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sendRemoteCommand("stop queue");
        }

        private void ForceStopToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // Ask for confirmation (once per session)
            if (warnAboutForceStop)
            {
                // The flag is cleared before the dialog, so even a Cancel counts as the one
                // warning. This handler and ForceStopToolStripMenuItem2_Click share the flag, so
                // one warning covers both menu items.
                warnAboutForceStop = false;

                if (MsgBox("Force-Stopping a render can corrupt the frames this machine is currently working on." +
                    "\n\nRender Boss detects and erases the corrupt frames, but it might still cause render errors on the other rendering machines.",
                    "Render Boss", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    return;
            }

            // Sent only when the warning was already used up or the user chose OK.
            sendRemoteCommand("stop queue now");
        }

        #endregion
        #region Project Video

        private void AlwaysToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sendRemoteCommand("set videos always");
        }

        private void WhenNeededOnlyIfNoOtherMachinesAvailableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sendRemoteCommand("set videos when needed");
        }

        private void NeverToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sendRemoteCommand("set videos never");
        }

        #endregion
        #region License...

        private void RecheckToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Hands off to sendLicenseRecheckAction; the clear action below adds a confirmation
            // first.
            sendLicenseRecheckAction();
        }

        private void ClearToolStripMenuItem_Click_1(object sender, EventArgs e)
        {
            resetLicenseCommand();
        }

        /// <summary>
        /// Builds the warning from whether this machine is selected and holds a valid license. It
        /// then sends "reset license" only to the selected machines, and only on OK.
        /// </summary>
        private void resetLicenseCommand()
        {
            string warning = "This will clear the License in the selected computers";

            // Only one of these two clauses can apply. For example, with a valid local license and
            // this machine not selected, the text says "(like this one does)".
            if (isThisMachineSelected() && boss.hasValidLicense()) warning += " (including this one)";
            warning += ".\n\nIf another machine in the network has a license";
            if (!isThisMachineSelected() && boss.hasValidLicense()) warning += " (like this one does)";
            warning += ", they will automatically use it while the machine is active.";


            // The null-conditional guards a null boss; the saved license is fetched again on the
            // next line.
            if (boss?.getSavedLicense() != null)
                if (boss.getSavedLicense().allowCopies)
                    warning += "\n\nSince you have 'Allow other machines to keep a copy' enabled in the license options, other machines will also copy this Key and use it even when this computer disconnects.";

            // Button2 (Cancel) is the default, so pressing Enter does not clear licenses.
            if (MsgBox(warning, "Render Boss", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK)
            {
                sendActionToSelectedMachines("reset license");
            }
        }

        #endregion
        #region app update

        private void RefreshStatusToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The menu items below map one to one onto remote commands or helpers.
            sendRefreshMachineListCommand();
        }

        private void CheckForUpdatesForceNowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sendRemoteCommand("update app now");
        }

        #endregion
        #region send logs

        private void CopyLogsToWorkFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sendRemoteCommand("copy log");
        }

        private void ClearLogsToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            sendRemoteCommand("reset log");
        }

        #endregion
        #region restart/quit

        private void RestartToolStripMenuItem2_Click(object sender, EventArgs e)
        {
            // The two handlers here restart or close the Render Boss app through their matching
            // helpers.
            sendCommandRestartApp();
        }

        /// <summary>
        /// Empty parent-menu handler.
        /// </summary>
        private void RenderBossAppToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        private void CloseToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            sendCommandExitApp();
        }

        #endregion

        #endregion
        #endregion
        #region Multi Machine...
        /// <summary>
        /// Empty handler bound by the designer.
        /// </summary>
        private void panel_machines_VisibleChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Fires when showPanel moves the panel in or out of the container. Only the arrival
        /// selects the list, so keyboard input goes to it.
        /// </summary>
        private void panel_machines_ParentChanged(object sender, EventArgs e)
        {
            if (container.Controls.Contains(panel_machines))
                machineListview.Select();
        }

        /// <summary>
        /// Empty handlers bound by the designer.
        /// </summary>
        private void machineListview_VisibleChanged(object sender, EventArgs e)
        {

        }

        private void fileQueueListView_ParentChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Same pattern as the machines panel: focus goes to the job list only when the panel has
        /// just been added to the container.
        /// </summary>
        private void panel_fileQueue_ParentChanged(object sender, EventArgs e)
        {
            //Job Queue
            if (container.Controls.Contains(panel_fileQueue))
            {
                jobQueueListView.Select();
            }
        }

        /// <summary>
        /// Empty handlers bound by the designer.
        /// </summary>
        private void panel_devTests_Paint(object sender, PaintEventArgs e)
        {

        }

        private void useBossAIcheck_CheckedChanged(object sender, EventArgs e)
        {

        }

        #endregion

        /// <summary>
        /// Shows one chart area and hides the rest, then advances the index, so repeated calls with
        /// -1 cycle through Charts. Invoke blocks the caller until the UI thread has done it.
        /// </summary>
        internal void swapChart(int chartInd = -1)
        {
            if (performanceChart.ChartAreas.Count == 0) return; // no chart areas (Mono's chart can't add them)
            this.Invoke(new MethodInvoker(() =>
            {
                // An index out of range, including the default -1, keeps the current index. A
                // valid index is shown, and the cycle continues from it.
                if (chartInd >= 0 && chartInd < Charts.Length) currentChart = chartInd;

                for (int i = 0; i < Charts.Length; i++)
                {
                    // The legend is on only for the visible area, and only if that chart asks for
                    // one.
                    performanceChart.ChartAreas[Charts[i].name].Visible = (i == currentChart);
                    performanceChart.Legends[Charts[i].name].Enabled = (i == currentChart && Charts[i].legend);


                    // Chart positions are percentages of the control. A value of 0 or less leaves
                    // that coordinate as it was, so one chart can fix only some of its edges.
                    performanceChart.ChartAreas[Charts[i].name].Position.Auto = Charts[i].autoSize;
                    if (!Charts[i].autoSize)
                    {
                        if (Charts[i].x > 0) performanceChart.ChartAreas[Charts[i].name].Position.X = Charts[i].x;
                        if (Charts[i].y > 0) performanceChart.ChartAreas[Charts[i].name].Position.Y = Charts[i].y;

                        if (Charts[i].width > 0) performanceChart.ChartAreas[Charts[i].name].Position.Width = Charts[i].width;
                        if (Charts[i].height > 0) performanceChart.ChartAreas[Charts[i].name].Position.Height = Charts[i].height;
                    }


                }

                // The increment happens after display, so the index names the next chart to show.
                // With 3 charts and currentChart 2: chart 2 is shown, then 3 wraps to 0.
                currentChart++;
                if (currentChart >= Charts.Length) currentChart = 0;
            }));
        }

        #region right-click file queue options

        private void deleteOutputFramesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Looks up every job for the selected file paths at once, then has each one check its
            // frames with deletion turned on.
            RenderJob[] jobs = boss.renderJobQueue.searchJobByFilepath(selectedRenders);

            foreach (RenderJob job in jobs)
            {
                job.checkAllFrames(deleteAllFrames: true);
            }
        }
        #endregion

        #region Connections tab
         
        /// <summary>
        /// Empty handler bound by the designer.
        /// </summary>
        private void currentThreadCountText_Click(object sender, EventArgs e)
        {

        }
        private void retestToolStripMenuItem_Click(object sender, EventArgs e)
        {
            reconnectSelectedMachines();
        }
      
        private void setConnectionAutomaticallyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // false hands connection choice back to automatic, and true below forces local
            // connections.
            forceSelectedMachinesToLocalConnections(false);
        }

        private void forceConnectionLocalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            forceSelectedMachinesToLocalConnections(true);
        }
        private void skipOnLocalMachinesMenuItem_Click(object sender, EventArgs e)
        {
            // The three job actions send a status to machines on the local network with a "Set by"
            // note naming this machine. Restart is Pending with the extra true flag, while Resume
            // is Pending without it.
            boss.sendRenderStatusToLocalMachines(selectedRenders, "Skipped", "Set by " + QuaviBex.Tools.ThisMachineName(false));
        }
        private void resumeJobOnLocalMachinesMenuItem_Click(object sender, EventArgs e) =>
            boss.sendRenderStatusToLocalMachines(selectedRenders, "Pending", "Set by " + QuaviBex.Tools.ThisMachineName(false));
        private void restartJobOnLocalMachinesMenuItem_Click(object sender, EventArgs e) =>
            boss.sendRenderStatusToLocalMachines(selectedRenders, "Pending", "Set by " + QuaviBex.Tools.ThisMachineName(false), true);
        #endregion

        /// <summary>
        /// Empty handler bound by the designer.
        /// </summary>
        private void moreToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void refreshStatusToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // Looks up one job per selected path, skips paths with no job, and asks each found job
            // to refresh from all machines.
            foreach (string file in selectedRenders)
            {
                RenderJob job = boss.renderJobQueue.searchJobByFilepath(file);
                if (job != null)
                    job.requestInfoFromAllMachines("User clicked 'Refresh' button in Job Queue");
            }
        }
        private void toolStripMenuMergeFolderDictionary_Click(object sender, EventArgs e)
        {
            // Needs at least one selected row; otherwise it warns and sends nothing.
            if (machineListview.SelectedItems.Count == 0)
            {
                MsgBox("You need to check at least one machine.", "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // false merges into each target's dictionary; the replace handler below passes true
            // after a confirmation.
            boss.sendFolderDictionaryToMachines(getSelectedMachines(), false);
        }

        private void toolStripMenuReplaceFolderDictionary_Click(object sender, EventArgs e)
        {
            if (machineListview.SelectedItems.Count == 0)
            {
                MsgBox("You need to check at least one machine.", "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (MsgBox("The Folder Dictionary in the selected machine(s) will be completely replaced by the one currently in this machine (excluding the entries for that machine)." +
                "\n\nDo you want to continue?", "Render Boss", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                boss.sendFolderDictionaryToMachines(getSelectedMachines(), true);
        }

        private void toolStripMenuSendWorkFolder_Click(object sender, EventArgs e)
        {
            // A null work folder is only logged, and nothing is sent.
            if (boss.settings.workfolder == null)
            {
                Log("Work Folder was null when trying to copy it");
                return;
            }
            // A path starting with two backslashes is a network share path, and the short-circuit
            // OR skips the confirmation for it. Any other path, such as a drive letter, asks
            // first, since other machines may not reach it.
            if (boss.settings.workfolder.StartsWith("\\\\") || MsgBox("This will change the Work Folder path in the selected machine(s) to match this machine. " +
                "\n\nMake sure the selected machine(s) can access the Work Folder by using the same path (for example, make sure your current Work Folder path is written as \\\\server\\Projects\\Work Folder\\ instead of D:\\Projects\\Work Folder\\)" +
                "\n\nDo you want to continue?", "Render Boss", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                boss.sendSettingsToMachines(null, false, true, false, false, false, false, false, false);

                // The selection is captured on the UI thread before the worker starts, so the
                // thread never reads the list view.
                RenderMachine[] machines = getSelectedMachines();

                //Send updated status:
                new Thread(() =>
                {
                    // After a 3-second pause, the worker asks the same machines for fresh info so
                    // the list shows the new setting.
                    Thread.Sleep(3000);
                    boss.sendActionToMachines("request machine info", machines.ToList());
                }).Start();
            }
        }



        #region Machine context menu

        private void setJobToResumeOnMachines_Click(object sender, EventArgs e)
        {
            // Each of these three handlers reads the job name from the clicked item's Name, set in
            // machineContextMenu_Opening, finds the job and sends a status to the selected
            // machines by name. If no job matches, the lookup result is passed on as is.
            ToolStripItem item = (ToolStripItem)sender;
            string jobName = item.Name;
            RenderJob job = boss.renderJobQueue.searchJobByName(jobName);

            string[] machines = getSelectedMachineNames();

            boss.changeJobsStatusInMultipleMachines(job, machines, false, "Pending", null);
        }
        private void setJobToRestartOnMachines_Click(object sender, EventArgs e)
        {
            ToolStripItem item = (ToolStripItem)sender;
            string jobName = item.Name;
            RenderJob job = boss.renderJobQueue.searchJobByName(jobName);

            string[] machines = getSelectedMachineNames();

            // The extra true is what separates Restart from Resume; both send Pending.
            boss.changeJobsStatusInMultipleMachines(job, machines, false, "Pending", null, true);
        }
        private void setJobToSkipOnMachines_Click(object sender, EventArgs e)
        {
            ToolStripItem item = (ToolStripItem)sender;
            string jobName = item.Name;
            RenderJob job = boss.renderJobQueue.searchJobByName(jobName);

            string[] machines = getSelectedMachineNames();

            boss.changeJobsStatusInMultipleMachines(job, machines, false, "Skipped", null);
        }

        /// <summary>
        /// Rebuilds all three job submenus each time the menu opens, so they list the queue as it
        /// is now. Clearing first stops entries from piling up across openings.
        /// </summary>
        private void machineContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            machineSubMenuResumeJob.DropDownItems.Clear();
            machineSubMenuRestartJob.DropDownItems.Clear();
            machineSubMenuSkipJob.DropDownItems.Clear();

            foreach (var job in boss.renderJobQueue.renderJobs)
            {
                string name = job.getName();
                string prettyName = job.getPrettyName();

                // The item shows the pretty name, but its Name holds the plain job name, which is
                // the key used by searchJobByName. Colours are copied from the parent item so the
                // dropdown matches it.
                ToolStripItem added = machineSubMenuResumeJob.DropDown.Items.Add(prettyName, null, setJobToResumeOnMachines_Click);
                added.BackColor = machineSubMenuResumeJob.BackColor;
                added.ForeColor = machineSubMenuResumeJob.ForeColor;
                added.Name = name;

                added = machineSubMenuRestartJob.DropDown.Items.Add(prettyName, null, setJobToRestartOnMachines_Click);
                added.BackColor = machineSubMenuRestartJob.BackColor;
                added.ForeColor = machineSubMenuRestartJob.ForeColor;
                added.Name = name;

                added = machineSubMenuSkipJob.DropDown.Items.Add(prettyName, null, setJobToSkipOnMachines_Click);
                added.BackColor = machineSubMenuSkipJob.BackColor;
                added.ForeColor = machineSubMenuSkipJob.ForeColor;
                added.Name = name;
            }
        }

        #endregion

        /// <summary>
        /// The buttons here start and stop the TCP server on boss.
        /// </summary>
        private void startTcpServerButton_Click(object sender, EventArgs e)
        {
            boss.startTCPServer();
        }

        private void stopTcpServerButton_Click(object sender, EventArgs e)
        {
            boss.stopTCPServer();
        }

        /// <summary>
        /// The label is shown at once. The reset itself, a 10-second wait, connection dumps before
        /// and after, and a fresh info broadcast all run on a worker so the UI stays responsive.
        /// </summary>
        private void resetConnectionsButton_Click(object sender, EventArgs e)
        {
            resettingConnectionsLabel.Visible = true;

            new Thread(() =>
            {
                boss.PrintAllConnectionsInfo();


                boss.ResetConnections(true, true, true);
                Thread.Sleep(10000);
                boss.PrintAllConnectionsInfo();

                boss.thisMachine.broadcastInfo(true);
                try
                {
                    // The label is hidden on the UI thread. Any failure, for example after the
                    // form has closed, is ignored.
                    resettingConnectionsLabel.Invoke(new MethodInvoker(() =>
                    {
                        resettingConnectionsLabel.Visible = false;
                    }));

                }
                catch (Exception) { }
            }).Start();
        }

        #region stats/charts tests

        /// <summary>
        /// Passing -1 simply moves on to the next chart in the cycle.
        /// </summary>
        private void swapChartButton_Click(object sender, EventArgs e)
        {
            swapChart(-1);
        }

        #endregion

        /// <summary>
        /// Empty handler bound by the designer.
        /// </summary>
        private void testText8_TextChanged(object sender, EventArgs e)
        {

        }

        #region Expanded machine panel control buttons

        private void startRenderOnMachinesOnlineButton_Click(object sender, EventArgs e)
        {
            // checkAllMachinesOnline runs first. "turn on" then goes to whatever machines are
            // selected after that call.
            checkAllMachinesOnline();
            sendActionToSelectedMachines("turn on");
        }

        private void RestartToolStripMenuItem3_Click(object sender, EventArgs e)
        {
            // The items here restart or shut down the selected computers themselves, not only the
            // app.
            sendCommandRestartSystem();
        }

        private void ShutdownToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            sendCommandShutdownSystem();
        }

        #endregion

        /// <summary>
        /// Empty handlers bound by the designer.
        /// </summary>
        private void MachinesLoadingNotice_Click(object sender, EventArgs e)
        {

        }

        private void MachineListview_MouseClick(object sender, MouseEventArgs e)
        {

        }

        private void MachineListview_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Converts the click point from list coordinates to screen coordinates, and opens the
            // menu one pixel to the right of the cursor.
            machineContextMenu.Show(machineListview.PointToScreen(new Point(e.X + 1, e.Y)));
        }

        /// <summary>
        /// This handler and its force variant send "stop render" commands. The queue items above
        /// send "stop queue" commands instead.
        /// </summary>
        private void WaitForFrameInProgressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sendRemoteCommand("stop render");
        }

        private void ForceStopToolStripMenuItem2_Click(object sender, EventArgs e)
        {
            // Ask for confirmation (once per session)
            if (warnAboutForceStop)
            {
                // Same shared once-per-session flag as ForceStopToolStripMenuItem1_Click.
                warnAboutForceStop = false;

                if (MsgBox("Force-Stopping a render can corrupt the frames this machine is currently working on." +
                    "\n\nRender Boss detects and erases the corrupt frames, but it might still cause render errors on the other rendering machines.",
                    "Render Boss", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    return;
            }

            sendRemoteCommand("stop render now");
        }

        private void Button4_Click(object sender, EventArgs e)
        {
            // The two clear buttons go straight to boss with no confirmation here.
            boss.user_clearSuccessfulRenders();
        }

        private void SendLatestLogsForSupportToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The tray message appears before the upload starts. Each progress or result message
            // from sendLogs is shown the same way, and the callback returns null as its Func
            // signature needs.
            trayMessage("Preparing and uploading logs in the background...");
            boss.sendLogs((msg) =>
            {
                trayMessage(msg);
                return null;
            });
        }

        private void Button12_Click(object sender, EventArgs e)
        {
            boss.user_clearAllRenders();
        }

        private void RemoveMachineToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // With nothing selected, it returns without changing anything.
            var machines = getSelectedMachineNames();

            if (machines.Length == 0) return;

            // Saves the selection, empties the list so removed machines leave no rows behind,
            // removes them, and then restores the saved selection. The job table is then rebuilt
            // on a worker thread.
            invokeSaveMachineSelection();
            machineListview.Items.Clear();
            boss.removeMachines(machines);
            LoadMachineSelection();

            new Thread(() => boss.renderJobQueue.refreshWholeTableForUI(true)).Start();
        }

        private void RefreshMachinesButton_Click(object sender, EventArgs e)
        {
            // Rebroadcasts this machine's info with the true flag, as resetConnectionsButton_Click
            // does after its reset.
            boss.thisMachine.broadcastInfo(true);
        }

        private void MultiMachineSetupAndRenderingVideoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The two help items open named pages through WebTools.
            WebTools.OpenLink("MultiMachineTutorial");
        }

        private void WhatsNewToolStripMenuItem_Click(object sender, EventArgs e)
        {
            WebTools.OpenLink("UpdateHistory");
        }

        /// <summary>
        /// Empty handlers bound by the designer.
        /// </summary>
        private void TestText9_TextChanged(object sender, EventArgs e)
        {

        }

        private void TestText9_Enter(object sender, EventArgs e)
        {

        }

        private void TestText8_Enter(object sender, EventArgs e)
        {

        }

        private void RenderLogText_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Every key is added to a buffer, and dev options open when the buffer equals a fixed
            // string.
            renderLogTyped += e.KeyChar;

            if (renderLogTyped == "lalaladev")
            {
                showDevOptions(true);
            }

            // Each key press starts a thread that empties the buffer 2 seconds later. Since the
            // first key's timer also fires, the whole sequence has to be typed within about 2
            // seconds of its first key.
            new Thread(() => 
            {
                Thread.Sleep(2000);
                renderLogTyped = "";
            }).Start();

        }

        private void RemoveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Calls CheckAeScriptInstallation with (false, true) for the remove item.
            boss.CheckAeScriptInstallation(false, true);
        }

        private void FolderDictionaryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The folder dictionary window is created once and reused on later clicks.
            if (folderDictionaryWindow == null) folderDictionaryWindow = new FolderDictionaryForm(boss, this);

            folderDictionaryWindow.Show();
        }

        private void SendToTrayToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sendToTray();
        }

        /// <summary>
        /// Same action as Ctrl+R in ProcessCmdKey.
        /// </summary>
        private void SeeReportsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            boss.openReports();
        }

        private void UpdateInstalledEffectsListToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Passes true for both flags of updateAEEffects.
            boss.updateAEEffects(true, true);
        }

        private void AboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The release track follows the version: on the same line when it is 4 characters or
            // fewer, or on its own line when longer. For example, "beta" stays inline and
            // "nightly" goes below.
            AppInfo info = RenderBoss.Info;
            string version = info.Version;
            if (!string.IsNullOrEmpty(info.ReleaseTrack))
            {
                if (info.ReleaseTrack.Length > 4) version += "\n(" + info.ReleaseTrack + ")";
                else version += " (" + info.ReleaseTrack + ")";
            }
            MsgBox(string.Format("{0}\nVersion {1}\n\n©{2} Northwind Studio\nDeveloped by Alex Example", info.Name, version, DateTime.Now.Year));
        }

        #region Form migration / copy-paste errors cleanup methods

        // Make sure it doesn't crash because components is null
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit dispose and only when the designer
            // created it.
            if (disposing){
                if (components != null){
                    components.Dispose();
                }
            }

            // Any exception from the base dispose is logged with the form name instead of being
            // thrown.
            try{
                base.Dispose(disposing);
            }catch(Exception e){
                log.add("Error disposing " + this.Name);
            }
        }


        #endregion
    }

}
