/*
 * Marshals status text, console and log output, stats labels, chart points, button colors and
 * machine load readouts from worker threads onto the form's UI thread, and handles tray and
 * window-close behavior. Most UI work goes through Invoke, and many methods swallow
 * InvalidOperationException or InvalidAsynchronousStateException, which Invoke throws when the
 * form's handle is missing or is being torn down. Job table refreshes run on a background thread,
 * guarded by the updatingJobQueueListView flag and by whether sortingThread is still alive.
 * Console appends end in scrollAeLogTo, which auto-scrolls only forward and only when the checkbox
 * is ticked, while -1 forces a jump to the top. Closing the window either hides the form to the
 * tray or exits through boss.exit, asking for confirmation first if this machine is rendering.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Windows.Forms.DataVisualization.Charting;
using RenderBoss.Tables;
using MessageBox = System.Windows.Forms.MessageBox;
using Newtonsoft.Json;
using QuaviBex;

namespace RenderBoss
{
    public partial class RenderBossUI : Form
    {
		/// <summary>
		/// The caller attributes are filled in at each call site, so the debug line records where
		/// the status changed. It logs only on a real change, but always writes both the label and
		/// trayStatus.
		/// </summary>
		public void setStatusLabel(string text, [CallerLineNumber] int callerLine = 0, [CallerMemberName] string caller = "")
		{
			try
			{
				Invoke(new MethodInvoker(delegate {
					if (statusLabel.Text != text)
					{
						LogDebug($"Status Label changed: '{statusLabel.Text}' -> '{text}' | {caller}(...):{callerLine}");
					}
					statusLabel.Text = text;
					trayStatus.Text = text;
				}));
			}
			catch (InvalidOperationException)
			{
			}
			catch (InvalidAsynchronousStateException)
			{
			}

		}

		internal void ClearAEConsole()
		{
			Invoke(new MethodInvoker(delegate {
				renderLogText.Text = "";
				// -1 is the one value scrollAeLogTo accepts regardless of the auto-scroll
				// checkbox, and it moves the caret to 0.
				scrollAeLogTo(-1);
			}));
		}

		internal void setAeLog(string txt)
		{
			Invoke(new MethodInvoker(delegate {

				renderLogText.Text = txt;
				// With empty text n becomes -2, which fails both the n > 0 and the n == -1 tests,
				// so no scroll happens.
				scrollAeLogTo(renderLogText.Text.Length - 2);

			}));
		}
		/// <summary>
		/// The nested call passes canInvoke false so the second pass runs directly instead of
		/// invoking again. Input is trimmed and given exactly one trailing newline: "  done \n\n"
		/// becomes "done\n", and "" becomes "\n".
		/// </summary>
		internal void PrintToAEConsole(string txt, bool canInvoke = true)
		{
			try {
				if (InvokeRequired && canInvoke)
				{
					Invoke(new MethodInvoker(delegate {
						PrintToAEConsole(txt, false);
					}));
					return;
				}

				var lines = txt.Trim();			
				if (!lines.EndsWith("\n")) lines += "\n";
				renderLogText.Text += lines;
				scrollAeLogTo(renderLogText.Text.Length - 2);
				

			}
			catch (InvalidOperationException)
			{

			}
			catch (Exception)
			{

			}
		}
		
		internal void setThreadButtonsEnabled(bool enabled)
		{
			addThreadButton.Invoke(new MethodInvoker(delegate {

				bool log = false;
				// A log line is written only when at least one button actually changes state, so
				// repeated calls with the same value stay silent.
				if (addThreadButton.Enabled != enabled || removeThreadButton.Enabled != enabled)
					log = true; //If we are changing it, intentionally log it, otherwise ignore it.

				addThreadButton.Enabled = enabled;
				removeThreadButton.Enabled = enabled;
				if (log)
				{
					if (enabled) Log("Thread + - buttons enabled", false); else Log("Thread + - buttons disabled", false);
				}
			}));
		}

		/// <summary>
		/// Only BackColor and ForeColor are set here; the buttons' Enabled property is not touched.
		/// </summary>
		internal void setStopButtonsEnabled(bool enabled)
		{
			try
			{
				Invoke(new MethodInvoker(delegate {
					var enabled_color = System.Drawing.Color.DarkRed;
					var disabled_color = System.Drawing.Color.DarkGray;
					var enabled_text_color = System.Drawing.Color.White;
					var disabled_text_color = System.Drawing.Color.Gray;

					if (enabled)
					{

						stopRenderButton.BackColor = enabled_color;
						cancelQueueButton.BackColor = enabled_color;
						stopRenderButton.ForeColor = enabled_text_color;
						cancelQueueButton.ForeColor = enabled_text_color;
					}
					else
					{
						stopRenderButton.BackColor = disabled_color;
						cancelQueueButton.BackColor = disabled_color;
						stopRenderButton.ForeColor = disabled_text_color;
						cancelQueueButton.ForeColor = disabled_text_color;
					}
				}));
			} catch (InvalidOperationException)
			{
				//Parent form is already closed
			}
			catch (Exception ex)
			{
				log.add(ex, $"Invoking setStopButtonsEnabled({enabled})");
			}
		}

		private void jobQueueList_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			sortJobQueueColumn = e.Column;
			// The direction flips on every click, even when a different column is clicked, so
			// ascending on column 0 followed by a click on column 2 sorts column 2 descending.
			sortJobQueueAscendent = !sortJobQueueAscendent;
			boss.updateRenderJobTableWhenPossible();			
		}

		internal void updateRenderJobTable()
		{
			// Two guards: the flag is set before the thread starts and cleared at the end of its
			// body, and a live sortingThread also skips the call, so at most one refresh runs at a
			// time.
			if (updatingJobQueueListView)
			{
				return;
			}

			//if updating already
			if (sortingThread != null)
                if (sortingThread.IsAlive)
                {
					return;
                }
					

			updatingJobQueueListView = true;
			sortingThread = new Thread(() =>
			{
				try
				{
					if (boss != null && jobQueueListView != null && jobQueueListView.IsHandleCreated)
					{


						var t = boss.renderJobQueue.table;
						// The first refresh forces column 0 ascending, overriding any column click
						// made before it.
						if (isFirstTableUpdate)
						{
							sortJobQueueColumn = 0;
							sortJobQueueAscendent = true;

						}
						t = boss.renderJobQueue.getSortedTable(sortJobQueueColumn, sortJobQueueAscendent);
						// The change check is made on the queue's own table, not on the sorted
						// copy, and the list view is refilled only when it reports a change.
						var changed = boss.renderJobQueue.table.contentHasChanged();
						if (changed)
						{
							LogDebug("Table changed");
							t.FillUITable(jobQueueListView, false, isFirstTableUpdate);
						}
						isFirstTableUpdate = false;

					}
				}
				catch (Exception e)
				{
					// Errors raised while the program is exiting are not logged.
					if (!RenderBoss.Exiting)
						Logger.LogError(e, "Updating Job Table in UI");
				}

				updatingJobQueueListView = false;
			});
			try
			{
				sortingThread.Start();
			} catch (Exception e)
			{
				Logger.LogError(e, "Starting Sorting Thread");
			}
		}

		internal void showProgressBarDivider(bool show = true)
		{
			Invoke(new MethodInvoker(delegate {
				progressBarDividerImage.Visible = show;
			}));
		}

		internal void clearStatsPanel()
		{
			// Empty strings are used instead of null because fillStatsPanel skips null fields.
			// secsPerFrameAllMachines is not assigned here.
			var info = new UIStatsInfo
			{
				secsPerFrameRaw = string.Empty,
				secsPerFrameThisMachine = string.Empty,
				frameCount = string.Empty,
				timeElapsed = string.Empty,
				estimatedFinish = string.Empty,
				remaining = string.Empty,
				invoke = true
			};
			fillStatsPanel(info);
		}

		internal void addPerformanceChartPoint(StatsPanelInfo info, FrameTelemetry telemetry,  bool addToThreadPerformanceChart = true, bool addToMachinePerformanceChart = true)
		{
			//Its possible to get here BEFORE the form is finished starting; so pass; it will get updated on next loop

			if (!IsHandleCreated) return;
			// The chart methods below index series by name, so an empty series collection ends the
			// call early.
			if (performanceChart.Series.Count == 0) return; // no series (Mono's chart can't add them)

			Invoke(new MethodInvoker(delegate {

				var y = info.averageSecsPerThread;


				if (addToMachinePerformanceChart)
				{
					// A Threads point is added only when the thread count changes. For frames 10,
					// 11 and 12 at 4, 4 and 6 threads, points appear only at 10 and 12, each
					// labelled with its count.
					if (info.threadCount != lastThreadValue)
					{
						DataPoint point;
						
							// For a Point chart the Y value is secs-per-thread, so the marker sits
							// on that curve; for other chart types the Y value is the thread count
							// itself.
							if (performanceChart.Series["Threads"].ChartType == SeriesChartType.Point)
								point = new DataPoint(info.frameNumber, y);
							else
								point = new DataPoint(info.frameNumber, info.threadCount);

						point.Label = info.threadCount.ToString();
						performanceChart.Series["Threads"].Points.Add(point);
						lastThreadValue = info.threadCount;
					}

					performanceChart.Series["SecsPerThread"].Points.AddXY(info.frameNumber, y);

					try
					{
						var job = boss.getCurrentJob();
						var bai = job?.bossAI;
						if (bai != null)
						{
							
							// The standard deviation is divided by 1000 before it is plotted.
							performanceChart.Series["StdDev"].Points.AddXY(info.frameNumber, bai.lastStandardDeviation/1000);

							
							if (bai.canChangeThreads)
							{
								// An Events marker at a fixed height of 10 is added on every frame
								// where canChangeThreads is true.
								var point = new DataPoint(info.frameNumber, 10);
								performanceChart.Series["Events"].Points.Add(point);
							}
							
						}
					} catch (Exception ex)
					{
						Logger.LogError(ex, "Getting Standard Deviation", false);
					}
				}


				
				//SECS/THREAD BAR GRAPH
				if (addToThreadPerformanceChart)
				{
					// Each thread count keeps a single bar, and later frames overwrite its Y value
					// instead of averaging. A reading of 12.0 at 4 threads followed by 9.5 at 4
					// threads leaves the bar at x=4 showing 9.5.
					if (dataPointsPerThreadCount.ContainsKey(info.threadCount))
					{
						var point = dataPointsPerThreadCount[info.threadCount];
						point.YValues[0] = y;
					}
					else
					{
						var point = new DataPoint(info.threadCount, y);
						performanceChart.Series["secsPerThreadBars"].Points.Add(point);
						dataPointsPerThreadCount.Add(info.threadCount, point);
					}
				}

			}));

		}

		

		internal void fillStatsPanel(UIStatsInfo info)
		{
			// When the panel is hidden, nothing is updated, and this includes clearStatsPanel.
			if (!renderStatsPanel.Visible) return;

			try
			{
				Invoke(new MethodInvoker(delegate {

					try { 
						// A null field leaves its label unchanged. Errors inside and around the
						// Invoke are ignored.
						if (info.secsPerFrameRaw != null) stats_secsPerFrameRaw.Text = info.secsPerFrameRaw;
						if (info.secsPerFrameThisMachine != null) stats_secsPerFrameThisMachine.Text = info.secsPerFrameThisMachine;
						if (info.secsPerFrameAllMachines != null) stats_secsPerFrameAllMachines.Text = info.secsPerFrameAllMachines;
						if (info.estimatedFinish != null) stats_EstimatedFinish.Text = info.estimatedFinish;
						if (info.frameCount != null) stats_Frames.Text = info.frameCount;
						if (info.timeElapsed != null) stats_Elapsed.Text = info.timeElapsed;
						if (info.remaining != null) stats_Remaining.Text = info.remaining;
					} catch (Exception)
					{ };

				}));
			}
			catch (Exception) 
			{ }
		}

		
		internal void setOutputLabel(String txt)
		{
			try {
				// The method calls itself on the label's thread, so the else branch is where the
				// text is actually set.
				if (renderOutputLabel.InvokeRequired)
				{
					renderOutputLabel.Invoke(new MethodInvoker(delegate {
						setOutputLabel(txt);
					}));

					return;
				} else
					renderOutputLabel.Text = txt;
			

			} catch (InvalidOperationException)
			{

			} catch (InvalidAsynchronousStateException)
			{ }
		}

		private void scrollAeLogTo(int n)
		{
			//invoke is needed but there's a crash problem
			//so we check invoke-required and then call it (again).

			if (renderLogText.InvokeRequired)
			{
				renderLogText.Invoke(new MethodInvoker(delegate {
					scrollAeLogTo(n);
				}));
				return;
			}

			try
			{


				if (Logger.IsChannelOn(Logger.print_scrollInfo)) { Log($"log sb:{autoScrollToBottomCheck.Checked} (n<{renderLogText.Text.Length}) (<>{n}) s:{renderLogText.SelectionStart} t:{renderLogText.Text.Length}"); }
				// The caret moves only when auto-scroll is ticked, n is between 1 and the text
				// length, and the caret is currently before n. With length 100 and n=98, a caret
				// at 50 scrolls but a caret at 99 does not. n == -1 skips all of these tests.
				if ((autoScrollToBottomCheck.Checked && (n <= renderLogText.Text.Length) && (renderLogText.SelectionStart < n) && (n > 0)) || (n == -1))
				{
					if (n == -1) n = 0;
					renderLogText.SelectionStart = n;
					renderLogText.ScrollToCaret();
					if (Logger.IsChannelOn(Logger.print_scrollInfo)) { Log("Changing AE Console Scroll To " + n); };

				}
				else
				{
					if (Logger.IsChannelOn(Logger.print_scrollInfo)) { Log("Not scrolling AE log... " + n); };
				}
			}
			catch (Exception e)
			{
				log.add(e, "scrollingAeLogTo " + n, true, false);
			}

		}

		void Cancel_Click(object sender, EventArgs e)
		{
			if (boss.thisMachineIsRendering())
				setStatusLabel("Stopping...");
			else
				return;


			// The call differs from the queue-stop handler only in its second argument, and both
			// do nothing when this machine is not rendering.
			boss.stopRender(true, false, !forceStopCheck.Checked, stopAllMachinesCheck.Checked);
			
		}
		
		void stopQueueButton_Click(object sender, EventArgs e)
		{
			if (boss.thisMachineIsRendering())
				setStatusLabel("Stopping Queue...");
			else
				return;

			boss.stopRender(true, true, !forceStopCheck.Checked, stopAllMachinesCheck.Checked);

			// When stopping all machines, an action string is also broadcast: the "now" variant
			// when force stop is ticked.
			if (stopAllMachinesCheck.Checked)
			{
				if (forceStopCheck.Checked)
					boss.sendActionToAllMachines("stop queue now");
				else
					boss.sendActionToAllMachines("stop queue");
			}

		}

		internal string GetLogText()
		{
			try
			{
				return rbLogText.Text;
			} catch (Exception e)
			{
				// Instead of throwing, it returns a placeholder that includes the exception
				// message.
				return "(no log " + e.Message +")";
			}
		}

		public void addToRbLog(string toAdd)
		{
			
			// There is no try here, so unlike setStatusLabel, an Invoke failure reaches the
			// caller. Both branches below scroll to the end only when the checkbox is ticked.
			this.Invoke((MethodInvoker)delegate {

				rbLogText.Text += toAdd;
				if (bossLog_CheckAutoScrollToBottom.InvokeRequired)
				{
					bossLog_CheckAutoScrollToBottom.Invoke((MethodInvoker)delegate {
						if (bossLog_CheckAutoScrollToBottom.Checked)
						{
							rbLogText.SelectionStart = this.rbLogText.Text.Length;
							rbLogText.ScrollToCaret();
						}
					});
				} else
				{
					if (bossLog_CheckAutoScrollToBottom.Checked)
					{
						rbLogText.SelectionStart = this.rbLogText.Text.Length;
						rbLogText.ScrollToCaret();
					}
				}
				

			});
			
				
			return;
		}

		System.Windows.Forms.Control control_Bottom => bottomPanel;
		
		public void showBottomPanel(bool show)
		{
			
			// The setting is saved through boss before the panel changes. reflowWindow(true) then
			// relays the window out for the new visibility, and the button text mirrors the new
			// state.
			boss.updateSetting_ShowBottomPanel(show);
			Invoke(new MethodInvoker(delegate {
				control_Bottom.Visible = show;
				reflowWindow(true);

				if (show) showHideMoreButton.Text = "Hide Multi-Thread Panel";  else showHideMoreButton.Text = "Show Multi-Thread Panel";
			}));
		}

		private void showHideBottomPanel_Click(object sender, EventArgs e)
		{
			showBottomPanel(!control_Bottom.Visible);
		}

		internal void sendToTray(string msg = null)

		{
			// The form is hidden. A balloon is shown for 30000 ms only for non-blank text, which
			// also avoids trayMessage's "Invalid" log for an empty hint.
			Visible = false;
			if (msg != null)
				if (msg.Trim().Length > 0) trayMessage(msg, $"{RenderBoss.Info.Name} is running in the taskbar.", ToolTipIcon.Info, 30000);
			
		}

		private void AE_RenderForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (boss == null) return;

			// On a shutdown, exit runs and then the UserClosing test below fails, so nothing else
			// happens. Close reasons other than these two are not handled here.
			if (e.CloseReason == CloseReason.WindowsShutDown)
			{
				exit(); 
			}

			//Take action - close to tray or gone forever
			if (e.CloseReason == CloseReason.UserClosing) //If the user is closing...
			{
				if (boss.settings.closeToTray)
				{
					// The close is cancelled so the form only hides. The hint is shown on the
					// first such close only, because warnAboutClosingWindow is cleared afterward
					// and later calls pass "", which shows no balloon.
					e.Cancel = true;
					var info = "";
					if (warnAboutClosingWindow) info = "To exit the program when you close the window, change 'Close to Tray' in the Options tab.";
					sendToTray(info);
					if (warnAboutClosingWindow) warnAboutClosingWindow = false;
				}
				else
				{
					if (boss.thisMachineIsRendering())
					{
						// The default button is No, and answering No cancels the close.
						if (MsgBox("Are you sure you want to exit? This will stop the current render.", "Render Boss", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
							e.Cancel = true;
						else
							exit();
						
					}
					else {
						exit();
					}
				}
			}
		}

		public void trayMessage(string msg, string title = null, ToolTipIcon icon = ToolTipIcon.Info, int timeout = 30000, string onClickLink = null)
		{
			// A blank message is logged and dropped. A null title falls back to the program name.
			if (string.IsNullOrWhiteSpace(msg))
			{
				log.add($"Invalid Tray Message '{title}' - '{msg}'");
				return;
			}

			if (title == null) title = RenderBoss.Info.Name;
			log.add($"Tray Message: {msg}  -  {title}");
			try
			{
				// The balloon's click action is set before the balloon is shown.
				setTrayBalloonActionToLink(onClickLink, true);
				trayIcon.ShowBalloonTip(timeout, title, msg, icon);
			}
			catch (Exception ex)
			{
				log.add(ex, $"Tray Message: {msg} | Title: {title}");
			}
		}

		private void exit()
		{
			// The third argument follows the force-stop checkbox inverted, the same way the stop
			// buttons pass it to stopRender.
			boss.exit(RenderMachine.STATUS_OFFLINE, !forceStopCheck.Checked, false, true);
		}

		internal void removeTrayIcon()
		{
			try {
				// Errors during disposal are ignored.
				trayIcon.Dispose();
			}
			catch (Exception)
			{ }
		}

		internal void showMainWindow()
		{
			try
			{
				Invoke(new MethodInvoker(delegate {


					// Visibility is restored before WindowState so the form comes back from the
					// tray or from a minimized state. TopMost is switched on and then off to raise
					// the window above others without leaving it pinned on top.
					Visible = true;

					WindowState = FormWindowState.Normal;

					TopMost = true;
					this.BringToFront();
					this.Focus();
					TopMost = false;
				}));
			} catch (Exception e)
			{
				log.add(e, "Showing Main Window");
			}

		}

		internal void updatePerformanceData()
		{
			// The method returns early until the form is created, and it re-invokes itself when
			// called off the UI thread.
			if (!this.Created) return;
			try {
				if (this.InvokeRequired)
				{
					this.Invoke(new MethodInvoker(delegate {

						updatePerformanceData();

					}));
					return;
				}

				float cpuUsage = PerformanceData.GetCpuUsage();
				float freeMemory = PerformanceData.GetFreeRam();				
				float gpuFree = PerformanceData.GetGpuFreeRam();

				// A reading of zero is shown as blank. CPU usage is truncated, so 37.9 shows as
				// "37%".
				if (freeMemory == 0)
					freeRamText.Text = "";
				else
					freeRamText.Text = QuaviBex.Tools.MegabytesToHumanReadable((long)freeMemory);

				
				if (cpuUsage == 0)
					cpuUsageText.Text = "";
				else
					cpuUsageText.Text = ((int)cpuUsage).ToString() + "%";

				// A negative GPU value shows "n/a", and the notice appears once per form because
				// gpuNoticeGiven is then set. A value of 1 is shown as blank.
				if (gpuFree < 0)
				{
					gpuRamText.Text = "n/a";
					if (!gpuNoticeGiven)
					{
						showThreadNotice("GPU monitoring is only available with NVDIA GPUs for the time being. Automatic thread handling will still work based on CPU and RAM.");
						gpuNoticeGiven = true;
					}
				} else if (gpuFree == 1)
				{
					gpuRamText.Text = "";
				}
				else
				{
					gpuRamText.Text = QuaviBex.Tools.MegabytesToHumanReadable((long)gpuFree);
				}

				// All three backgrounds are reset on every call, so at most one field is
				// highlighted. Only "cpu", "gpu" and "ram" while rendering color a field; any
				// other bottleneck string highlights none.
				cpuUsageText.BackColor = Color.Transparent;
				gpuRamText.BackColor = Color.Transparent;
				freeRamText.BackColor = Color.Transparent;


				//Color the out of control field
				var bottleNeck = boss.threadAdvisor.getBottleneck();

				if (boss.thisMachineIsRendering())
                {
					Color oocColor = Color.DarkSalmon;
					switch (bottleNeck)
					{
						case "cpu":
							cpuUsageText.BackColor = oocColor;
							break;
						case "gpu":
							gpuRamText.BackColor = oocColor;
							break;
						case "ram":
							freeRamText.BackColor = oocColor;
							break;
					}
				}

			}
			catch (InvalidAsynchronousStateException)
			{

			}
		}

		private void watchFolderActiveCheck_MouseEnter(object sender, EventArgs e)
		{
			//fancy trick - focus on this if the disabled check mark is hovered over
			if (activeBeforeModifyingWatchFolder)
				workFolderCheck.Focus();
		}

        public void sendLicenseRecheckAction()
		{
			boss.sendLicenseRecheckCommand();
		}
	}
}
