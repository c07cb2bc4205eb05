using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using RenderBoss.Tables;

namespace RenderBoss {
	public partial class RenderBossUI : Form {

		internal void setThreadPolicyCombo(int newSet) {
			try {
				Invoke(new MethodInvoker(() => {
					if (newSet >= threadManagementCombo.Items.Count) newSet = threadManagementCombo.Items.Count - 1;
					threadManagementCombo.SelectedIndex = newSet;
				}));
			} catch (Exception ) { }
		}

		internal string getStartingThreadsText() {
			return startingRenderThreadCountText.Text;
		}

		internal void setStartingThreadsText(string txt) {
			Invoke(new MethodInvoker(() => {
				try {
					setLabelText(startingRenderThreadCountText, txt);
				} catch (Exception ) { }
			}));
		}

		internal void setCurrentThreadsText(string txt) {
			try {
				Invoke(new MethodInvoker(() => {
					setLabelText(currentThreadCountText, txt);
					setLabelText(currentThreadCountText2, txt);
				}));
			} catch (Exception ) { }
		}

		internal void showThreadCrashNotice(string text) {
			Invoke(new MethodInvoker(() => {
				try {
					threadCrashNoticeLabel.Text = text;
					threadCrashNoticeLabel.Visible = true;
				} catch (Exception ) { }
			}));
		}

		internal void setCurrentRenderTargetText(string txt) {
			if (renderTargetThreadsText.IsHandleCreated) renderTargetThreadsText.Invoke(new MethodInvoker(() => {
				try {
					renderTargetThreadsText.Text = txt;
				} catch (Exception ) { }
			}));
		}

		internal void clearPerformanceChart() {
			Invoke(new MethodInvoker(() => {
				foreach (var series in performanceChart.Series) {
					series.Points.Clear();
				}
			}));
		}

		/// <summary>
		/// The window's Invoke. While exiting, a thread's call is dropped once the window's message loop has ended: Invoke would
		/// throw (handle gone: the exception ends the process) or wait for ever (handle left: the process never ends).
		/// </summary>
		public new object Invoke(Delegate method) {
			if (!RenderBoss.Exiting || !InvokeRequired) return base.Invoke(method);
			try {
				IAsyncResult call = BeginInvoke(method);
				return call.AsyncWaitHandle.WaitOne(1000) ? EndInvoke(call) : null;
			} catch (InvalidOperationException) when (!IsHandleCreated) {
				return null;
			}
		}

		internal void showCurrentOrInitialThreadButtonPanel(bool isRendering) {
			Invoke(new MethodInvoker(() => {
				if (isRendering) setTargetThreadsText("Target Threads");
				else setTargetThreadsText("Starting Threads");
				currentThreadButtonPanel.Location = initialThreadButtonPanel.Location;
				currentThreadButtonPanel.Visible = isRendering;
				initialThreadButtonPanel.Visible = !isRendering;
			}));
		}

		private void addStartingThreadCountButton_Click(object sender, EventArgs e) {
			boss.addStartingThread(startingRenderThreadCountText.Text, 1);
		}

		private void substractStartingThreadCountButton_Click(object sender, EventArgs e) {
			boss.addStartingThread(startingRenderThreadCountText.Text, -1);
		}

		private void startingRenderThreadCountText_DoubleClick(object sender, EventArgs e) {
			startingRenderThreadCountText.Text = "1";
		}

		private void machinesTab_Enter(object sender, EventArgs e) {

		}

		internal void closeSupportWindow() {
			if (supportForm == null) return;
			Invoke(new MethodInvoker(() => {
				supportForm.Dispose();
				supportForm = null;
				BringToFront();
			}));
		}

		internal void setTrayBalloonActionToLink(string link, bool isUrl = false) {
			trayNotificationOnClick = new Func<string>(() => {
				return openLinkFromTrayNotification(link, isUrl);
			});
		}

		internal string openLinkFromTrayNotification(string link, bool isUrl = false) {
			Log("Tray Notification Clicked. Link: " + link, false);
			if (link == null) return null;
			if (link.Trim().Length == 0) return null;
			link = link.Trim();
			if (isUrl) {
				try {
					if (link.ToLower().StartsWith("http") || link.ToLower().EndsWith(".html")) QuaviBex.IO.OpenWithSystem(link);
				} catch (Exception ex) {
					Logger.LogError(ex, "Trying to open link " + link, true);
				}
			} else {
				QuaviBex.WebTools.OpenLink(link);
			}
			return null;
		}

		private void trayIconBalloonClick(object sender, EventArgs e) {
			trayNotificationOnClick?.Invoke();
		}

		internal void updateMachineListView() {
			if (boss?.machineList != null) updateMachineListView(boss.machineList.getListViewItems(sortMachineColumn, sortMachinesAscendent));
		}

		public static string CalculateChecksumOfRow(ListViewItem item) {
			var checksum = string.Empty;
			foreach (ListViewItem.ListViewSubItem subItem in item.SubItems) checksum += subItem.Text;
			return checksum;
		}

		string getChecksumOfRow(ListViewItem item, System.Collections.Generic.Dictionary<ListViewItem, string> dictionary = null) {
			if (dictionary == null) dictionary = checksumPerRow_MachineList;
			string checksum;
			if (dictionary.TryGetValue(item, out checksum)) return checksum;
			checksum = CalculateChecksumOfRow(item);
			dictionary.Add(item, checksum);
			return checksum;
		}

		void removeChecksumOfRowFromDictionary (ListViewItem item, System.Collections.Generic.Dictionary<ListViewItem, string> dictionary = null) {
			if (dictionary == null) dictionary = checksumPerRow_MachineList;
			try {
				if (dictionary.ContainsKey(item)) dictionary.Remove(item);
			} catch (Exception) { }
		}

		internal void updateMachineListView(MachineListViewResults content) {
			if (boss == null) return;
			if (lastMachineListChecksum != string.Empty && lastMachineListChecksum.Equals(content.checksum)) return;
			if (this.IsDisposed || !IsHandleCreated) return; // as Invoke throws (caught below) before the handle exists; Mono would run it inline on this thread
			if (machineListview.IsDisposed) return;
			if (!InvokeRequired && System.Threading.Thread.CurrentThread != uiThread) return; // Mono runs Invoke inline on this thread while the handle is being made (its thread not yet known)
			try {
				Invoke(new MethodInvoker(() => {
					machineListview.BeginUpdate();
					var stopwatch = System.Diagnostics.Stopwatch.StartNew();
					LogDebug($"Content size: {content.items.Count} rows");

					// save selection
					SaveMachineSelection();

					busyUpdatingMachineListView = true;
					lastMachineListChecksum = content.checksum;

					for (var i = 0; i < content.items.Count; ++i) {
						UpdatedListViewItem item = content.items[i];

						if (i < machineListview.Items.Count) {
							ListViewItem oldItem = machineListview.Items[i];
							var oldChecksum = getChecksumOfRow(oldItem, checksumPerRow_MachineList);
							if (oldChecksum.Equals(item.checksum)) continue;
							removeChecksumOfRowFromDictionary(oldItem, checksumPerRow_MachineList);
							LogDebug($"Machine ListView Changed: -- {item.SubItems[0].Text}");
							if (machineListview.Items[i].SubItems.Count != item.SubItems.Count) {
								machineListview.Items.Remove(oldItem);
								machineListview.Items.Insert(i, item);
								LogDebug($"Swapped Row Item");
							} else {
								oldItem.BackColor = item.BackColor;
								for (var x = 0; x < item.SubItems.Count; x++) oldItem.SubItems[x].Text = item.SubItems[x].Text;
								LogDebug($"Swapped Row Content");
							}
						} else {
							machineListview.Items.Add(item);
							LogDebug($"Added Row");
						}
					}

					while (machineListview.Items.Count > content.items.Count) {
						machineListview.Items.RemoveAt(content.items.Count);
						LogDebug($"Removed Row");
					}

					busyUpdatingMachineListView = false;
					highlightThisMachine();
					LoadMachineSelection();

					LogDebug($"Updated Machine List in {stopwatch.ElapsedMilliseconds} millis");
					machineListview.EndUpdate();
				}));
			} catch (Exception) { }
		}

		private Font highlightedMachineFont;

		internal void highlightThisMachine() {
			for (int i = 0; i < machineListview.Items.Count; i++) {
				var itemName = machineListview.Items[i].SubItems[0].Text;
				var originalFont = machineListview.Font;
				if (itemName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) {
					if (highlightedMachineFont == null) highlightedMachineFont = new Font(originalFont.FontFamily, originalFont.Size + 0.3f, FontStyle.Bold);
					machineListview.Items[i].SubItems[0].Font = highlightedMachineFont;
				} else {
					machineListview.Items[i].Font = originalFont;
				}
			}
		}

		internal void setBusy(bool busy = true) {
			this.busy = busy;
		}

		internal void setTargetThreadsText(string text) {
			try {
				targetThreadsLabel.Invoke(new MethodInvoker(() => {
					targetThreadsLabel.Text = text;
				}));
			} catch (Exception ) { }
		}

		private void includeThisPcCheck_CheckedChanged(object sender, EventArgs e) {
			if (busy) return;
			boss.updateSetting_IncludeThisPC(includeThisPcCheck.Checked);
		}

		private void machineList_ItemChecked(object sender, ItemCheckedEventArgs e) {
			invokeSaveMachineSelection();
		}

		private void machineList_SelectedIndexChanged(object sender, EventArgs e) {

		}

		private void freeRamText_Click(object sender, EventArgs e) {

		}

		private void gpuRamText_Click(object sender, EventArgs e) {
			gpuNoticeGiven = false;
			updatePerformanceData();
		}

		private void testText1_TextChanged(object sender, EventArgs e) {

		}

		private void RenderBossUI_MouseMove(object sender, MouseEventArgs e) {
			boss.resetUserInteraction();
		}

		private void RenderBossUI_Activated(object sender, EventArgs e) {
			boss.resetUserInteraction();
		}

		private void RenderBossUI_Move(object sender, EventArgs e) {
			boss.resetUserInteraction();
		}

		private void machineListview_KeyPress(object sender, KeyPressEventArgs e) {
			invokeSaveMachineSelection();
		}

		private void machineListview_ColumnClick(object sender, ColumnClickEventArgs e) {
			sortMachinesAscendent = !sortMachinesAscendent;
			sortMachineColumn = e.Column;
			updateMachineListView();
		}

		private int infoWindowRequestId;

		private void populateInfoWindow(string renderName, bool alwaysShow, bool requestInfoFromAllMachines = false) {
			if (!alwaysShow) {
				if (renderInfoWindow == null) return;
				if (!renderInfoWindow.Visible) return;
			}
			string loadingHtml = RenderHtmlInfo.GetLoadingHtml();
			bool bringToFront = false;
			if (renderInfoWindow == null) renderInfoWindow = new RenderFileInfoWindow(loadingHtml);
			else if (renderInfoWindow.IsDisposed) renderInfoWindow = new RenderFileInfoWindow(loadingHtml);
			renderInfoWindow.setText(loadingHtml);
			renderInfoWindow.Size = new Size(this.Width * 80 / 100, this.Height * 90 / 100);
			renderInfoWindow.Icon = this.Icon;
			renderInfoWindow.Visible = true;
			if (bringToFront) renderInfoWindow.BringToFront();
			int requestId = System.Threading.Interlocked.Increment(ref infoWindowRequestId);
			new System.Threading.Thread(() => {
				var job = boss.renderJobQueue.searchJobByName(renderName);
				string infoHtml = boss.getInfoHtml(job);
				if (string.IsNullOrWhiteSpace(infoHtml) && !alwaysShow) infoHtml = RenderHtmlInfo.GetHtml($@"<h3>Error</h3>");
				if (requestId != System.Threading.Volatile.Read(ref infoWindowRequestId)) return;
				jobInInfoWindow = job;
				renderInfoWindow.setText(infoHtml);
				if (requestInfoFromAllMachines) job.requestInfoFromAllMachines("Populating Job Info Window", 10);
			}).Start();
		}

		internal void updateJobInfoWindow() {
			if (renderInfoWindow == null) return;
			if (!renderInfoWindow.Visible) return;
			if (jobInInfoWindow == null) return;
			string infoHtml = boss.getInfoHtml(jobInInfoWindow);
			renderInfoWindow.setText(infoHtml);
		}

		private void FileQueueList_SelectedIndexChanged(object sender, EventArgs e) {
			if (jobQueueListView.SelectedItems.Count > 0) {
				string renderName = jobQueueListView.SelectedItems[0].SubItems[0].Text;
				populateInfoWindow(renderName, false, true);
			}
		}

		private void showSelectedRenderInfoWindow() {
			if (jobQueueListView.SelectedItems.Count > 0) {
				string renderName = jobQueueListView.SelectedItems[0].SubItems[0].Text;
				populateInfoWindow(renderName, true, true);
				new System.Threading.Thread(() => {
					System.Threading.Thread.Sleep(300);
					Invoke(new MethodInvoker(async () => {
						populateInfoWindow(renderName, false, false);
					}));
				}).Start();
			}
		}

		private void FileQueueList_MouseDoubleClick(object sender, MouseEventArgs e) {
			showSelectedRenderInfoWindow();
		}

		private void OpenRenderMenuItem_Click(object sender, EventArgs e) {
			try {
				var toolStripItem = (ToolStripMenuItem)sender;
				var text = toolStripItem.Text.Split(new[] { '-' });
				if (text.Length > 1) {
					var list = text.ToList();
					list.RemoveAt(0);
					var filepath = string.Join("-", list.ToArray()).Trim();
					if (System.IO.File.Exists(filepath)) QuaviBex.IO.OpenWithSystem(filepath);
				}
			} catch (Exception) { }
		}

		private void LogChannelDropdown_SelectionChangeCommitted(object sender, EventArgs e) {
			try {
				selectedLogChannelEnabled.Checked = Logger.Channels[logChannelDropdown.SelectedItem.ToString()];
			} catch (Exception) { }
		}

		private void SelectedLogChannelEnabled_CheckedChanged(object sender, EventArgs e) {
			try {
				Logger.Channels[logChannelDropdown.SelectedItem.ToString()] = selectedLogChannelEnabled.Checked;
			} catch (Exception) { }
		}

		private void Button2_Click(object sender, EventArgs e) {
			Logger.LoadChannels();
			updateLogChannelsDropdown();
		}

		private void Button8_Click_1(object sender, EventArgs e) {
			Logger.SaveChannels();
		}

		private void Button9_Click_1(object sender, EventArgs e) {
			Logger.ResetChannels();
			updateLogChannelsDropdown();
		}

		private void Button10_Click_2(object sender, EventArgs e) {
			Logger.Add("-----------------------------------");
		}

		private void Button12_Click_1(object sender, EventArgs e) {
			Logger.SetAll(true, true);
		}

		private void Button13_Click_1(object sender, EventArgs e) {
			Logger.SetAll(false, false);
			Logger.SetAll(true, false);
		}

		private void Button14_Click_2(object sender, EventArgs e) {
			UpdateRBLogFromFile();
		}

		internal void UpdateRBLogFromFile() {
			try {
				string logFileContent = Logger.ReadFromFile();
				addToRbLog(logFileContent);
				Logger.PreviousLen = Logger.CurrentLen;
			} catch (Exception ex) {
				Console.WriteLine("Couldn't read from Log File: " + ex.Message);
			}
		}

		private void BossLog_CheckContinuousUpdate_CheckedChanged(object sender, EventArgs e) {
			boss.updateBossLogInUI = ((CheckBox)sender).Checked;
		}

		private void Button2_Click_1(object sender, EventArgs e) {
			Logger.SetAll(false, false);
		}

		private void RbLogTab_Enter(object sender, EventArgs e) {
			updateLogChannelsDropdown();
		}

		private void updateLogChannelsDropdown(bool retry = true) {
			logChannelDropdown.Items.Clear();
			try {
				foreach (var channel in Logger.Channels) logChannelDropdown.Items.Add(channel.Key.ToString());
			} catch (Exception ) {
				if (retry) updateLogChannelsDropdown(false);
			}
		}

		private void Button8_Click_2(object sender, EventArgs e) {
			foreach (var channel in Logger.Channels) addToRbLog($"{channel.Key}:   {channel.Value}\n");
		}

		private void Button9_Click_2(object sender, EventArgs e) {
			rbLogText.Text = "";
		}

		private void MoreInfoToolStripMenuItem_Click(object sender, EventArgs e) {
			showSelectedRenderInfoWindow();
		}

		private void DeleteTemporaryFramesToolStripMenuItem_Click(object sender, EventArgs e) {

		}

		private void AllToolStripMenuItem_Click(object sender, EventArgs e) {

			new System.Threading.Thread(() => {
				boss.deleteAllMMFrames_byUser(selectedRenders);
			}).Start();
		}

		private void UnfinishedOnlyToolStripMenuItem_Click(object sender, EventArgs e) {
			
				boss.deleteUnfinishedMMFrames_viaUI(selectedRenders);
			
		}

		private void RevealIntoOutputFolderToolStripMenuItem_Click(object sender, EventArgs e) {
			boss.exposeMMFrames(selectedRenders);
		}

		private void autoScrollToBottomCheck_CheckedChanged(object sender, EventArgs e) {
			if (busy) return;
			if (autoScrollToBottomCheck.Checked) {
				renderLogText.SelectionStart = renderLogText.Text.Length;
				renderLogText.ScrollToCaret();
			}
			boss.updateSetting_ScrollToBottom(autoScrollToBottomCheck.Checked);
		}


		private void sendCommandExitApp() {
			if (MsgBox("Are you sure you want to close " + RenderBoss.Info.Name + " on those machines?\nAny ongoing renders will be stopped, and the machine will go offline.", "Render Boss", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes) sendActionToSelectedMachines("exit app");
		}

		private void sendCommandRestartApp() {
			if (MsgBox("Are you sure you want to restart " + RenderBoss.Info.Name + " on those machines?\nAny ongoing renders will be stopped.", "Render Boss", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes) sendActionToSelectedMachines("restartApp");
		}

		private void RenderStatsPanel_Enter(object sender, EventArgs e) {

		}

		private void ToolStripMenuItem12_Click(object sender, EventArgs e) {
			RenderJob[] jobs = boss.renderJobQueue.searchJobByFilepath(selectedRenders);
			RelinkAepForm relinkAepForm = new RelinkAepForm(jobs, boss);
		}

		private void ForceStopToolStripMenuItem_Click(object sender, EventArgs e) {
			boss.sendStopAction(selectedRenders, true);
		}

		private void SoftStopToolStripMenuItem_Click(object sender, EventArgs e) {
			boss.sendStopAction(selectedRenders, false);
		}

		public static void showDataInfo(string bookmark="") {
			QuaviBex.WebTools.OpenLink("DataCollection", bookmark);
		}

		private void Button14_Click_4(object sender, EventArgs e) {
			showDataInfo();
		}

		private void OptionsToolStripMenuItem_Click(object sender, EventArgs e) {
		}

		private void checkForUpdateNow(bool customVersion = false) {
			if (boss.thisMachineIsRendering()) {
				MsgBox("Can't check for updates while rendering. Please stop rendering and try again.", "Render Boss");
				return;
			}
			setStatusLabel("Checking for updates...");
			new System.Threading.Thread(() => {
				boss.checkUpdates(true, true, customVersion);
				boss.autoSetMachineStatus();
			}).Start();
		}

		private void UpdateNowToolStripMenuItem_Click(object sender, EventArgs e) {
			checkForUpdateNow();
		}

		private void ContactUsToolStripMenuItem_Click(object sender, EventArgs e) {
			if (supportForm == null) {
				string name = boss.getActiveLicense()?.name;
				string email = boss.getActiveLicense()?.email;
				string licenseKey = boss.getActiveLicense()?.key;
				string dateBasedKey = QuaviBex.DateTimeTools.UnixTime() + "-" + QuaviBex.Tools.GetHash(email + QuaviBex.DateTimeTools.UnixTime()).Substring(0, 4).ToUpper();
				supportForm = new SupportRequestUI(this, name, email, licenseKey, dateBasedKey);
				supportForm.Icon = this.Icon;
			}
			supportForm.BringToFront();
		}

		private void MoreSofwareToolStripMenuItem_Click(object sender, EventArgs e) {
			QuaviBex.WebTools.OpenLink(RenderBoss.link_MoreSoftware);
			try { Logger.GetEventReportThread($"Clicked {((dynamic)sender).Text}", null, RenderBoss.Info.Version); } catch (Exception ) { }
		}

		private void YouTubeChannelToolStripMenuItem_Click(object sender, EventArgs e) {
			QuaviBex.WebTools.OpenLink(RenderBoss.link_YouTube);
			try { Logger.GetEventReportThread($"Clicked {((dynamic)sender).Text}", null, RenderBoss.Info.Version); } catch (Exception ) { }
		}

		private void HelpPortalToolStripMenuItem_Click(object sender, EventArgs e) {
			QuaviBex.WebTools.OpenLink(RenderBoss.link_Help);
		}

		private void ClearToolStripMenuItem_Click(object sender, EventArgs e) {
			if (MsgBox("Are you sure?", "Render Boss", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes) trayMessage(log.clear());
		}

		private void LogAllToolStripMenuItem_Click(object sender, EventArgs e) {
			Logger.SetAll(true, true);
			Logger.SaveChannels();
			MsgBox("Detailed logging activated.");
		}

		private void LogDefaultToolStripMenuItem_Click(object sender, EventArgs e) {
			Logger.ResetChannels();
			Logger.SaveChannels();
			MsgBox("Logging returned to default.");
		}

		private void OpenLogsToolStripMenuItem_Click(object sender, EventArgs e) {
			try {
				var file = Logger.GetLogFile();
				if (System.IO.File.Exists(file)) QuaviBex.IO.OpenWithSystem(file);
				Logger.GetEventReportThread($"Clicked {((dynamic)sender).Text}", boss.getActiveLicense(), RenderBoss.Info.Version);
			} catch (Exception ex) {
				Logger.Add(ex, "Opening Logs");
				MsgBox("Logs could not be opened right now.\n\n" + ex.Message, "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void PurchaseANewLicenseToolStripMenuItem_Click(object sender, EventArgs e) {
			QuaviBex.WebTools.OpenLink(RenderBoss.link_Buy);
		}

		private void ToolStripMenuItem16_Click(object sender, EventArgs e) {

		}

		private void ExitToolStripMenuItem_Click(object sender, EventArgs e) {
			boss.exit();
		}

		private void SettingsToolStripMenuItem_Click(object sender, EventArgs e) {
			showOptionsWindow();
		}

		private void showOptionsWindow() {
			if (optionsForm != null) if (!optionsForm.IsDisposed) {
					optionsForm.BringToFront();
					return;
				}
			optionsForm = new OptionsWindow(boss);
			optionsForm.Icon = Icon;
			optionsForm.Show();
		}

		private void LicenseToolStripMenuItem_Click(object sender, EventArgs e) {
			showLicenseWindow();
		}

		internal void showLicenseWindow() {
			if (this.InvokeRequired) {
				this.Invoke(new MethodInvoker(() => {
					showLicenseWindow();
				}));
			} else {
				if (licenseForm != null) if (!licenseForm.IsDisposed || licenseForm.Visible) {
						licenseForm.BringToFront();
						return;
					}
				licenseForm = new LicenseWindow(boss);
				licenseForm.Icon = Icon;
				boss.recheckSavedLicense(licenseForm.updateFields, true);
				licenseForm.Show();
			}

		}

		private void InstallAeScriptToolStripMenuItem_Click(object sender, EventArgs e) {
			boss.CheckAeScriptInstallation(true, true, true);
		}

		private void DetailsTab_Resize(object sender, EventArgs e) {
		}

		private void AE_RenderForm_Resize(object sender, EventArgs e) {
			reflowWindow(true);
		}

		private void createPanelButtonDictionarys() {
			buttonsByPanel = new Dictionary<Control, Button>() {
				{ panel_fileQueue, button_fileQueue },
				{ panel_machines, button_machines },
				{panel_aeConsole, button_aeConsole },
				{ panel_bossLog, button_bossLog },
				{ panel_devTests, button_devTests }
			};
			panelsByButton = new Dictionary<Button, Control>();
			foreach (var pair in buttonsByPanel) panelsByButton.Add(pair.Value, pair.Key);
		}

		private Font panelButtonFont;
		private Font panelButtonFontActive;

		internal void showPanel(Control panel) {
			if (buttonsByPanel == null) createPanelButtonDictionarys();
			if (panel == panel_devTests || panel == panel_bossLog) if (!button_devTests.Visible || !button_bossLog.Visible) return;
			currentPanel = panel;
			if (container.ContainsFocus) buttonsByPanel[panel].Focus(); // Mono keeps the focus on a removed control, and keys stop reaching ProcessCmdKey
			container.Controls.Clear();
			container.Controls.Add(panel);
			panel.Location = new System.Drawing.Point(0, 0);
			var defaultColor = Color.FromArgb(150, 150, 150);
			var bgColor = Color.FromArgb(32, 32, 32);
			var activeColor = Color.FromArgb(90, 140, 185);
			var activeFontColor = Color.White;

			if (panelButtonFont == null) panelButtonFont = new Font(FontFamily.GenericSansSerif, 8f);
			if (panelButtonFontActive == null) panelButtonFontActive = new Font(panelButtonFont, FontStyle.Underline);
			Font font = panelButtonFont;
			Font fontActive = panelButtonFontActive;

			try {
				foreach (var prop in buttonsByPanel) { prop.Value.BackColor = bgColor; prop.Value.ForeColor = defaultColor; prop.Value.Font = font; }
				buttonsByPanel[panel].BackColor = activeColor; buttonsByPanel[panel].ForeColor = activeFontColor; buttonsByPanel[panel].Font = fontActive;
			} catch (Exception e) {
				MsgBox(e.Message);
			}
			reflowWindow(true);
		}

	}
}
