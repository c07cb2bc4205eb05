using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Resources = AE_Render_Boss.Properties.Resources;

namespace RenderBoss
{
    public partial class RenderBossUI : Form
    {
        /// <summary>
        /// Creates the main window's controls, lays them out (reflowWindow/reflowPanels size them
        /// afterwards) and wires their events. Events are wired after every control exists, so
        /// none fires before the form is built; the panels are switched by the buttons above the
        /// container (ShowButtonPanel) and Ctrl+1..5 (ProcessCmdKey).
        /// </summary>
        private void InitializeComponent()
        {
            Color back = Color.FromArgb(48, 48, 48), boxBack = Color.FromArgb(32, 32, 32), menuBack = Color.FromArgb(64, 64, 64);

            // Places a control in its parent; text boxes, lists and combos get the dark box colours.
            T add<T>(Control parent, T control, string text, int x, int y, int w, int h) where T : Control
            {
                control.Text = text;
                control.Location = new Point(x, y);
                control.Size = new Size(w, h);
                if (control is TextBoxBase || control is ListView || control is ComboBox)
                {
                    control.BackColor = boxBack;
                    control.ForeColor = Color.White;
                }
                parent.Controls.Add(control);
                return control;
            }
            T menu<T>(T item, string text, EventHandler click = null, params ToolStripItem[] children) where T : ToolStripItem
            {
                item.Text = text;
                item.BackColor = menuBack;
                item.ForeColor = Color.White;
                if (click != null) item.Click += click;
                if (children.Length > 0) (item as ToolStripMenuItem).DropDownItems.AddRange(children);
                return item;
            }

            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RenderBossUI));

            // Controls named by handlers only (no field holds them).
            Button checkAllOnline = new Button(), checkAllMachines = new Button(), checkNoneMachines = new Button(), checkInvert = new Button();
            Button jobQueueRefreshButton = new Button(), sendCopySettingsButton = new Button(), setReleaseTrackButton = new Button(), button14 = new Button();

            this.mainMenu = new MenuStrip();
            this.optionsToolStripMenuItem = new ToolStripMenuItem();
            this.settingsToolStripMenuItem = new ToolStripMenuItem();
            this.autoStartOnOffCtrlEnterToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator6 = new ToolStripSeparator();
            this.aEExtensionToolStripMenuItem = new ToolStripMenuItem();
            this.installToolStripMenuItem = new ToolStripMenuItem();
            this.removeToolStripMenuItem = new ToolStripMenuItem();
            this.folderDictionaryToolStripMenuItem = new ToolStripMenuItem();
            this.updateInstalledEffectsListToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem17 = new ToolStripSeparator();
            this.multipleThreadsMachinesToolStripMenuItem = new ToolStripMenuItem();
            this.showHideMultiThreadPanelToolStripMenuItem = new ToolStripMenuItem();
            this.setMultiMachineRendersToolStripMenuItem = new ToolStripMenuItem();
            this.seeReportsToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem18 = new ToolStripSeparator();
            this.troubleshootingToolStripMenuItem = new ToolStripMenuItem();
            this.logsToolStripMenuItem1 = new ToolStripMenuItem();
            this.openLogsToolStripMenuItem1 = new ToolStripMenuItem();
            this.activateDiagnosticLoggingToolStripMenuItem = new ToolStripMenuItem();
            this.deactivateDiagnosticLoggingToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem14 = new ToolStripSeparator();
            this.clearLogsToolStripMenuItem = new ToolStripMenuItem();
            this.sendLatestLogsForSupportToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem15 = new ToolStripSeparator();
            this.checkForCustomUpdateToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem19 = new ToolStripSeparator();
            this.sendToTrayToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem16 = new ToolStripSeparator();
            this.exitToolStripMenuItem = new ToolStripMenuItem();
            this.aboutHelpToolStripMenuItem = new ToolStripMenuItem();
            this.quickStartGuideToolStripMenuItem = new ToolStripMenuItem();
            this.helpPortalToolStripMenuItem = new ToolStripMenuItem();
            this.multiMachineSetupAndRenderingVideoToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem20 = new ToolStripSeparator();
            this.licenseToolStripMenuItem = new ToolStripMenuItem();
            this.purchaseANewLicenseToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator5 = new ToolStripSeparator();
            this.updateNowToolStripMenuItem = new ToolStripMenuItem();
            this.whatsNewToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem22 = new ToolStripSeparator();
            this.contactUsToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem13 = new ToolStripSeparator();
            this.moreSofwareToolStripMenuItem = new ToolStripMenuItem();
            this.youTubeChannelToolStripMenuItem = new ToolStripMenuItem();
            this.aboutToolStripMenuItem = new ToolStripMenuItem();

            this.fileQueueMenu = new ContextMenuStrip(this.components);
            this.moreInfoToolStripMenuItem = new ToolStripMenuItem();
            this.refreshStatusToolStripMenuItem1 = new ToolStripMenuItem();
            this.toolStripMenuItem11 = new ToolStripSeparator();
            this.openRenderMenuItem = new ToolStripMenuItem();
            this.openOutputFolderMenuItem = new ToolStripMenuItem();
            this.openAeProjectMenuItem = new ToolStripMenuItem();
            this.seeReportMenuItem = new ToolStripMenuItem();
            this.toolStripOpenFileSeparator = new ToolStripSeparator();
            this.resumeRenderMenuItem = new ToolStripMenuItem();
            this.restartRenderMenuItem = new ToolStripMenuItem();
            this.skipMenuItem = new ToolStripMenuItem();
            this.stopToolStripMenuItem = new ToolStripMenuItem();
            this.softStopToolStripMenuItem = new ToolStripMenuItem();
            this.forceStopToolStripMenuItem = new ToolStripMenuItem();
            this.skipRemoveMenuSeparator = new ToolStripSeparator();
            this.removeMenuItem = new ToolStripMenuItem();
            this.FileQueueMenuBottomSeparator = new ToolStripSeparator();
            this.deleteTemporaryFramesToolStripMenuItem = new ToolStripMenuItem();
            this.allToolStripMenuItem = new ToolStripMenuItem();
            this.unfinishedOnlyToolStripMenuItem = new ToolStripMenuItem();
            this.revealIntoOutputFolderToolStripMenuItem = new ToolStripMenuItem();
            this.deleteOutputFramesToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem12 = new ToolStripMenuItem();

            this.machineContextMenu = new ContextMenuStrip(this.components);
            this.rEnderToolStripMenuItem = new ToolStripMenuItem();
            this.autoStartOnToolStripMenuItem = new ToolStripMenuItem();
            this.autoStartOffToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem23 = new ToolStripSeparator();
            this.stopQueueToolStripMenuItem = new ToolStripMenuItem();
            this.waitForFramesInProgressToolStripMenuItem = new ToolStripMenuItem();
            this.forceStopToolStripMenuItem1 = new ToolStripMenuItem();
            this.stopCurrentRenderToolStripMenuItem = new ToolStripMenuItem();
            this.waitForFrameInProgressToolStripMenuItem = new ToolStripMenuItem();
            this.forceStopToolStripMenuItem2 = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.machineSubMenuResumeJob = new ToolStripMenuItem();
            this.machineSubMenuRestartJob = new ToolStripMenuItem();
            this.machineSubMenuSkipJob = new ToolStripMenuItem();
            this.refreshStatusToolStripMenuItem = new ToolStripMenuItem();
            this.connectionToolStripMenuItem = new ToolStripMenuItem();
            this.retestToolStripMenuItem = new ToolStripMenuItem();
            this.setConnectionAutomaticallyToolStripMenuItem = new ToolStripMenuItem();
            this.forceConnectionLocalToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSendSettingsToMachine = new ToolStripMenuItem();
            this.toolStripMenuSendWorkFolder = new ToolStripMenuItem();
            this.toolStripMenuItem5 = new ToolStripMenuItem();
            this.toolStripMenuMergeFolderDictionary = new ToolStripMenuItem();
            this.toolStripMenuReplaceFolderDictionary = new ToolStripMenuItem();
            this.moreToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem4 = new ToolStripMenuItem();
            this.alwaysToolStripMenuItem = new ToolStripMenuItem();
            this.whenNeededOnlyIfNoOtherMachinesAvailableToolStripMenuItem = new ToolStripMenuItem();
            this.neverToolStripMenuItem = new ToolStripMenuItem();
            this.licenseToolStripMenuItem1 = new ToolStripMenuItem();
            this.recheckToolStripMenuItem = new ToolStripMenuItem();
            this.clearToolStripMenuItem = new ToolStripMenuItem();
            this.logsToolStripMenuItem = new ToolStripMenuItem();
            this.copyToWorkFolderToolStripMenuItem = new ToolStripMenuItem();
            this.clearToolStripMenuItem1 = new ToolStripMenuItem();
            this.checkForUpdatesToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem21 = new ToolStripSeparator();
            this.renderBossAppToolStripMenuItem = new ToolStripMenuItem();
            this.restartToolStripMenuItem2 = new ToolStripMenuItem();
            this.closeToolStripMenuItem1 = new ToolStripMenuItem();
            this.systemToolStripMenuItem1 = new ToolStripMenuItem();
            this.restartToolStripMenuItem3 = new ToolStripMenuItem();
            this.shutdownToolStripMenuItem1 = new ToolStripMenuItem();
            this.removeMachineToolStripMenuItem = new ToolStripMenuItem();

            this.mainPanel = new Panel();
            this.container = new Panel();
            this.button_fileQueue = new Button();
            this.button_machines = new Button();
            this.button_aeConsole = new Button();
            this.button_bossLog = new Button();
            this.button_devTests = new Button();
            this.announcementLabel = new Label();
            this.panel_fileQueue = new Panel();
            this.jobQueueListView = new ListView();
            this.fileQueueNoticeLabel = new Label();
            this.fileQueueButtonsPanel = new Panel();
            this.button4 = new Button();
            this.button12 = new Button();
            this.deleteTempFilesButton = new Button();
            this.tempFramesInfoLabel = new Label();
            this.panel_machines = new Panel();
            this.machineListview = new ListView();
            this.columnHeader7 = new ColumnHeader();
            this.columnHeader8 = new ColumnHeader();
            this.columnHeader9 = new ColumnHeader();
            this.columnHeader10 = new ColumnHeader();
            this.columnHeader11 = new ColumnHeader();
            this.networkColumn = new ColumnHeader();
            this.machinesLoadingNotice = new Label();
            this.machinesBottomPanel = new Panel();
            this.includeThisPcCheck = new CheckBox();
            this.refreshMachinesButton = new Button();
            this.startRenderOnMachinesOnlineButton = new Button();
            this.panel_aeConsole = new Panel();
            this.renderLogText = new RichTextBox();
            this.autoScrollToBottomCheck = new CheckBox();
            this.panel_bossLog = new Panel();
            this.rbLogText = new RichTextBox();
            this.bossLogSidePanel = new Panel();
            this.logChannelDropdown = new ComboBox();
            this.selectedLogChannelEnabled = new CheckBox();
            this.bossLog_ButtonSave = new Button();
            this.bossLog_ButtonLoad = new Button();
            this.bossLog_ButtonLoadDefaults = new Button();
            this.bossLog_ButtonLogAll = new Button();
            this.bossLog_ButtonLogAllExceptDebug = new Button();
            this.button2 = new Button();
            this.button8 = new Button();
            this.bossLog_ButtonAddSeparator = new Button();
            this.bossLog_ButtonRefreshLogWindow = new Button();
            this.button9 = new Button();
            this.bossLog_CheckContinuousUpdate = new CheckBox();
            this.bossLog_CheckAutoScrollToBottom = new CheckBox();
            this.panel_devTests = new Panel();
            this.testButton1 = new Button();
            this.testButton2 = new Button();
            this.testButton3 = new Button();
            this.testButton4 = new Button();
            this.testButton5 = new Button();
            this.testButton6 = new Button();
            this.testButton7 = new Button();
            this.testButton8 = new Button();
            this.testButton9 = new Button();
            this.testButton10 = new Button();
            this.testText1 = new TextBox();
            this.testText2 = new TextBox();
            this.testText3 = new TextBox();
            this.testText4 = new TextBox();
            this.testText5 = new TextBox();
            this.testText6 = new TextBox();
            this.testText7 = new TextBox();
            this.testText8 = new TextBox();
            this.testText9 = new TextBox();
            this.testText10 = new TextBox();
            this.testCheck1 = new CheckBox();
            this.testCheck3 = new CheckBox();
            this.testCheck4 = new CheckBox();
            this.addToLogText = new TextBox();
            this.addToLogButton = new Button();
            this.releaseTrackText = new TextBox();
            this.startTcpServerButton = new Button();
            this.stopTcpServerButton = new Button();
            this.resetConnectionsButton = new Button();
            this.resettingConnectionsLabel = new Label();
            this.button10 = new Button();

            this.sideButtonPanel = new Panel();
            this.workFolderCheck = new CheckBox();
            this.startRenderButton = new Button();
            this.stopRenderButton = new Button();
            this.cancelQueueButton = new Button();
            this.forceStopCheck = new CheckBox();
            this.stopAllMachinesCheck = new CheckBox();

            this.statusPanel = new Panel();
            this.statusLabel = new Label();
            this.stopShutdownButton = new Button();
            this.showHideMoreButton = new Button();
            this.renderOutputLabel = new Label();
            this.progressBarDividerImage = new Label();
            this.renderProgressBar = new ProgressBar();

            this.bottomPanel = new Panel();
            this.threadManagerPanel = new GroupBox();
            this.targetThreadsLabel = new Label();
            this.initialThreadButtonPanel = new Panel();
            this.substractStartingThreadCountButton = new Button();
            this.startingRenderThreadCountText = new Label();
            this.addStartingThreadCountButton = new Button();
            this.currentThreadButtonPanel = new Panel();
            this.removeThreadButton = new Button();
            this.renderTargetThreadsText = new Label();
            this.addThreadButton = new Button();
            this.label6 = new Label();
            this.currentThreadCountText = new Label();
            this.label12 = new Label();
            this.threadManagementCombo = new ComboBox();
            this.allowAutoThreadChangesCheck = new CheckBox();
            this.useBossAIcheck = new CheckBox();
            this.label11 = new Label();
            this.cpuUsageText = new Label();
            this.label13 = new Label();
            this.freeRamText = new Label();
            this.label14 = new Label();
            this.gpuRamText = new Label();
            this.threadNoticeLabel = new Label();
            this.threadCrashNoticeLabel = new Label();
            this.renderStatsPanel = new GroupBox();
            this.label16 = new Label();
            this.stats_Frames = new Label();
            this.label3 = new Label();
            this.currentThreadCountText2 = new Label();
            this.label18 = new Label();
            this.stats_Elapsed = new Label();
            this.label2 = new Label();
            this.stats_Remaining = new Label();
            this.label19 = new Label();
            this.stats_EstimatedFinish = new Label();
            this.label20 = new Label();
            this.stats_secsPerFrameRaw = new Label();
            this.label22 = new Label();
            this.stats_secsPerFrameThisMachine = new Label();
            this.label23 = new Label();
            this.stats_secsPerFrameAllMachines = new Label();
            this.performanceChart = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.swapChartButton = new Button();

            this.mainTabs = new TabControl();
            this.jobQueueTab = new TabPage();
            this.machinesTab = new TabPage();
            this.aeConsoleTab = new TabPage();
            this.rbLogTab = new TabPage();
            this.devTestsTab = new TabPage();

            this.SuspendLayout();

            // 
            // mainMenu
            // 
            this.mainMenu.BackColor = menuBack;
            this.mainMenu.ForeColor = Color.White;
            this.mainMenu.Items.AddRange(new ToolStripItem[] {
                menu(this.optionsToolStripMenuItem, "Options", this.OptionsToolStripMenuItem_Click,
                    menu(this.settingsToolStripMenuItem, "Settings...", this.SettingsToolStripMenuItem_Click),
                    menu(this.autoStartOnOffCtrlEnterToolStripMenuItem, "Auto-Start On/Off", this.AutoStartOnOffCtrlEnterToolStripMenuItem_Click),
                    menu(this.toolStripSeparator6, ""),
                    menu(this.aEExtensionToolStripMenuItem, "AE Extension", null,
                        menu(this.installToolStripMenuItem, "Install", this.InstallAeScriptToolStripMenuItem_Click),
                        menu(this.removeToolStripMenuItem, "Remove", this.RemoveToolStripMenuItem_Click)),
                    menu(this.folderDictionaryToolStripMenuItem, "Folder Dictionary...", this.FolderDictionaryToolStripMenuItem_Click),
                    menu(this.updateInstalledEffectsListToolStripMenuItem, "Update Installed Effects List", this.UpdateInstalledEffectsListToolStripMenuItem_Click),
                    menu(this.toolStripMenuItem17, ""),
                    menu(this.multipleThreadsMachinesToolStripMenuItem, "Multiple Threads / Machines", null,
                        menu(this.showHideMultiThreadPanelToolStripMenuItem, "Show/Hide Multi-Thread Panel", this.ShowHideMultiThreadPanelToolStripMenuItem_Click),
                        menu(this.setMultiMachineRendersToolStripMenuItem, "Set Multi-Machine Renders...", this.SetMultiMachineRendersToolStripMenuItem_Click)),
                    menu(this.seeReportsToolStripMenuItem, "See Reports", this.SeeReportsToolStripMenuItem_Click),
                    menu(this.toolStripMenuItem18, ""),
                    menu(this.troubleshootingToolStripMenuItem, "Troubleshooting", null,
                        menu(this.logsToolStripMenuItem1, "Logs", null,
                            menu(this.openLogsToolStripMenuItem1, "Open Logs", this.OpenLogsToolStripMenuItem_Click),
                            menu(this.activateDiagnosticLoggingToolStripMenuItem, "Activate Diagnostic Logging", this.LogAllToolStripMenuItem_Click),
                            menu(this.deactivateDiagnosticLoggingToolStripMenuItem, "Deactivate Diagnostic Logging", this.LogDefaultToolStripMenuItem_Click),
                            menu(this.toolStripMenuItem14, ""),
                            menu(this.clearLogsToolStripMenuItem, "Clear Logs", this.ClearToolStripMenuItem_Click)),
                        menu(this.sendLatestLogsForSupportToolStripMenuItem, "Send Latest Logs for Support", this.SendLatestLogsForSupportToolStripMenuItem_Click),
                        menu(this.toolStripMenuItem15, ""),
                        menu(this.checkForCustomUpdateToolStripMenuItem, "Check for Custom Update", this.CheckForCustomUpdateToolStripMenuItem_Click)),
                    menu(this.toolStripMenuItem19, ""),
                    menu(this.sendToTrayToolStripMenuItem, "Send to Tray", this.SendToTrayToolStripMenuItem_Click),
                    menu(this.toolStripMenuItem16, "", this.ToolStripMenuItem16_Click),
                    menu(this.exitToolStripMenuItem, "Exit", this.ExitToolStripMenuItem_Click)),
                menu(this.aboutHelpToolStripMenuItem, "About / Help", null,
                    menu(this.quickStartGuideToolStripMenuItem, "Quick Start Guide", this.QuickStartGuideToolStripMenuItem_Click),
                    menu(this.helpPortalToolStripMenuItem, "Help Portal", this.HelpPortalToolStripMenuItem_Click),
                    menu(this.multiMachineSetupAndRenderingVideoToolStripMenuItem, "Multi-Machine Setup and Rendering (Video)", this.MultiMachineSetupAndRenderingVideoToolStripMenuItem_Click),
                    menu(this.toolStripMenuItem20, ""),
                    menu(this.licenseToolStripMenuItem, "License...", this.LicenseToolStripMenuItem_Click),
                    menu(this.purchaseANewLicenseToolStripMenuItem, "Purchase a New License", this.PurchaseANewLicenseToolStripMenuItem_Click),
                    menu(this.toolStripSeparator5, ""),
                    menu(this.updateNowToolStripMenuItem, "Check for Updates", this.UpdateNowToolStripMenuItem_Click),
                    menu(this.whatsNewToolStripMenuItem, "What's New", this.WhatsNewToolStripMenuItem_Click),
                    menu(this.toolStripMenuItem22, ""),
                    menu(this.contactUsToolStripMenuItem, "Contact Us", this.ContactUsToolStripMenuItem_Click),
                    menu(this.toolStripMenuItem13, ""),
                    menu(this.moreSofwareToolStripMenuItem, "More Software", this.MoreSofwareToolStripMenuItem_Click),
                    menu(this.youTubeChannelToolStripMenuItem, "YouTube Channel", this.YouTubeChannelToolStripMenuItem_Click),
                    menu(this.aboutToolStripMenuItem, "About", this.AboutToolStripMenuItem_Click))});
            // Keys are handled in ProcessCmdKey; the menu only shows them.
            this.settingsToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+,";
            this.autoStartOnOffCtrlEnterToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+Enter";
            this.showHideMultiThreadPanelToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+T";
            this.seeReportsToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+R";
            this.helpPortalToolStripMenuItem.ShortcutKeyDisplayString = "F1";
            this.quickStartGuideToolStripMenuItem.ShortcutKeyDisplayString = "F2";
            this.licenseToolStripMenuItem.ShortcutKeyDisplayString = "F3";
            this.purchaseANewLicenseToolStripMenuItem.ShortcutKeyDisplayString = "F4";

            // 
            // fileQueueMenu (shown by fileQueueList_MouseUp; resume/restart/skip submenus are built in buildRenderOnAndSkipOnMenus)
            // 
            this.fileQueueMenu.BackColor = menuBack;
            this.fileQueueMenu.ForeColor = Color.White;
            this.fileQueueMenu.Items.AddRange(new ToolStripItem[] {
                menu(this.moreInfoToolStripMenuItem, "More Info...", this.MoreInfoToolStripMenuItem_Click),
                menu(this.refreshStatusToolStripMenuItem1, "Refresh Status", this.refreshStatusToolStripMenuItem1_Click),
                menu(this.toolStripMenuItem11, ""),
                menu(this.openRenderMenuItem, "Open Render", this.OpenRenderMenuItem_Click),
                menu(this.openOutputFolderMenuItem, "Go to Output Folder", this.openOutputsMenuItem_Click),
                menu(this.openAeProjectMenuItem, "Open Project Folder", this.openAeProjectMenuItem_Click),
                menu(this.seeReportMenuItem, "See Report", this.seeReportMenuItem_Click),
                menu(this.toolStripOpenFileSeparator, ""),
                menu(this.resumeRenderMenuItem, "Continue Render", this.resumeRenderMenuItem_Click),
                menu(this.restartRenderMenuItem, "Render from Start", this.restartRenderMenuItem_Click),
                menu(this.skipMenuItem, "Skip Render", this.skipOnMachineMenuItem_Click),
                menu(this.stopToolStripMenuItem, "Stop", null,
                    menu(this.softStopToolStripMenuItem, "Wait for Frames in Progress", this.SoftStopToolStripMenuItem_Click),
                    menu(this.forceStopToolStripMenuItem, "Force Stop", this.ForceStopToolStripMenuItem_Click)),
                menu(this.skipRemoveMenuSeparator, ""),
                menu(this.removeMenuItem, "Remove from Queue", this.removeMenuItem_Click),
                menu(this.FileQueueMenuBottomSeparator, ""),
                menu(this.deleteTemporaryFramesToolStripMenuItem, "Delete Temporary Frames", this.DeleteTemporaryFramesToolStripMenuItem_Click,
                    menu(this.allToolStripMenuItem, "All", this.AllToolStripMenuItem_Click),
                    menu(this.unfinishedOnlyToolStripMenuItem, "Unfinished Only", this.UnfinishedOnlyToolStripMenuItem_Click),
                    menu(this.revealIntoOutputFolderToolStripMenuItem, "Reveal into Output Folder", this.RevealIntoOutputFolderToolStripMenuItem_Click)),
                menu(this.deleteOutputFramesToolStripMenuItem, "Delete Output Frames", this.deleteOutputFramesToolStripMenuItem_Click),
                menu(this.toolStripMenuItem12, "Relink AE Project...", this.ToolStripMenuItem12_Click)});
            this.fileQueueMenu.Opening += new System.ComponentModel.CancelEventHandler(this.fileQueueMenu_Opening);

            // 
            // machineContextMenu (shown by machineList_MouseUp / MachineListview_MouseDoubleClick; job submenus filled in machineContextMenu_Opening)
            // 
            this.machineContextMenu.BackColor = menuBack;
            this.machineContextMenu.ForeColor = Color.White;
            this.machineContextMenu.Items.AddRange(new ToolStripItem[] {
                menu(this.rEnderToolStripMenuItem, "Render", null,
                    menu(this.autoStartOnToolStripMenuItem, "Auto-Start On", this.AutoStartOnToolStripMenuItem_Click),
                    menu(this.autoStartOffToolStripMenuItem, "Auto-Start Off", this.AutoStartOffToolStripMenuItem_Click),
                    menu(this.toolStripMenuItem23, ""),
                    menu(this.stopQueueToolStripMenuItem, "Stop Queue", null,
                        menu(this.waitForFramesInProgressToolStripMenuItem, "Wait for Frames in Progress", this.WaitForFramesInProgressToolStripMenuItem_Click),
                        menu(this.forceStopToolStripMenuItem1, "Force Stop", this.ForceStopToolStripMenuItem1_Click)),
                    menu(this.stopCurrentRenderToolStripMenuItem, "Stop Current Render", null,
                        menu(this.waitForFrameInProgressToolStripMenuItem, "Wait for Frame in Progress", this.WaitForFrameInProgressToolStripMenuItem_Click),
                        menu(this.forceStopToolStripMenuItem2, "Force Stop", this.ForceStopToolStripMenuItem2_Click)),
                    menu(this.toolStripSeparator1, ""),
                    menu(this.machineSubMenuResumeJob, "Continue Job"),
                    menu(this.machineSubMenuRestartJob, "Render Job from Start"),
                    menu(this.machineSubMenuSkipJob, "Skip Job")),
                menu(this.refreshStatusToolStripMenuItem, "Refresh Status", this.RefreshStatusToolStripMenuItem_Click),
                menu(this.connectionToolStripMenuItem, "Connection", null,
                    menu(this.retestToolStripMenuItem, "Retest Connection", this.retestToolStripMenuItem_Click),
                    menu(this.setConnectionAutomaticallyToolStripMenuItem, "Set Connection Automatically", this.setConnectionAutomaticallyToolStripMenuItem_Click),
                    menu(this.forceConnectionLocalToolStripMenuItem, "Force Connection Local", this.forceConnectionLocalToolStripMenuItem_Click)),
                menu(this.toolStripSendSettingsToMachine, "Send Settings", null,
                    menu(this.toolStripMenuSendWorkFolder, "Work Folder", this.toolStripMenuSendWorkFolder_Click),
                    menu(this.toolStripMenuItem5, "Folder Dictionary", null,
                        menu(this.toolStripMenuMergeFolderDictionary, "Merge", this.toolStripMenuMergeFolderDictionary_Click),
                        menu(this.toolStripMenuReplaceFolderDictionary, "Replace", this.toolStripMenuReplaceFolderDictionary_Click))),
                menu(this.moreToolStripMenuItem, "More", this.moreToolStripMenuItem_Click,
                    menu(this.toolStripMenuItem4, "Render Videos", null,
                        menu(this.alwaysToolStripMenuItem, "Always", this.AlwaysToolStripMenuItem_Click),
                        menu(this.whenNeededOnlyIfNoOtherMachinesAvailableToolStripMenuItem, "When Needed (only if no other machines available)", this.WhenNeededOnlyIfNoOtherMachinesAvailableToolStripMenuItem_Click),
                        menu(this.neverToolStripMenuItem, "Never", this.NeverToolStripMenuItem_Click)),
                    menu(this.licenseToolStripMenuItem1, "License", null,
                        menu(this.recheckToolStripMenuItem, "Recheck", this.RecheckToolStripMenuItem_Click),
                        menu(this.clearToolStripMenuItem, "Clear", this.ClearToolStripMenuItem_Click_1)),
                    menu(this.logsToolStripMenuItem, "Logs", null,
                        menu(this.copyToWorkFolderToolStripMenuItem, "Copy to Work Folder", this.CopyLogsToWorkFolderToolStripMenuItem_Click),
                        menu(this.clearToolStripMenuItem1, "Clear", this.ClearLogsToolStripMenuItem1_Click)),
                    menu(this.checkForUpdatesToolStripMenuItem, "Update App Now", this.CheckForUpdatesForceNowToolStripMenuItem_Click),
                    menu(this.toolStripMenuItem21, ""),
                    menu(this.renderBossAppToolStripMenuItem, "Render Boss App", this.RenderBossAppToolStripMenuItem_Click,
                        menu(this.restartToolStripMenuItem2, "Restart", this.RestartToolStripMenuItem2_Click),
                        menu(this.closeToolStripMenuItem1, "Close", this.CloseToolStripMenuItem1_Click)),
                    menu(this.systemToolStripMenuItem1, "System", null,
                        menu(this.restartToolStripMenuItem3, "Restart", this.RestartToolStripMenuItem3_Click),
                        menu(this.shutdownToolStripMenuItem1, "Shut Down", this.ShutdownToolStripMenuItem1_Click))),
                menu(this.removeMachineToolStripMenuItem, "Remove from List", this.RemoveMachineToolStripMenuItem_Click)});
            this.moreToolStripMenuItem.MouseHover += new EventHandler(this.MoreToolStripMenuItem_MouseHover);
            this.machineContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.machineContextMenu_Opening);

            // 
            // mainPanel: panel buttons in a row, the announcement after them, the container below
            // 
            this.mainPanel.Location = new Point(20, 30);
            this.mainPanel.Size = new Size(1080, 470);
            add(this.mainPanel, this.button_fileQueue, "Job Queue", 0, 0, 100, 25);
            add(this.mainPanel, this.button_machines, "Machines", 104, 0, 100, 25);
            add(this.mainPanel, this.button_aeConsole, "AE Console", 208, 0, 100, 25);
            add(this.mainPanel, this.button_bossLog, "Boss Log", 312, 0, 100, 25).Visible = false;
            add(this.mainPanel, this.button_devTests, "Dev Tests", 416, 0, 100, 25).Visible = false;
            foreach (Button b in new[] { this.button_fileQueue, this.button_machines, this.button_aeConsole, this.button_bossLog, this.button_devTests })
            {
                b.FlatStyle = FlatStyle.Flat;
                b.Click += new EventHandler(this.ShowButtonPanel);
            }
            add(this.mainPanel, this.announcementLabel, "", 320, 5, 700, 18).Visible = false;
            this.announcementLabel.ForeColor = Color.Gold;
            this.announcementLabel.Cursor = Cursors.Hand;
            add(this.mainPanel, this.container, "", 0, 28, 1060, 440);

            // 
            // panel_fileQueue
            // 
            this.panel_fileQueue.Size = new Size(1060, 440);
            add(this.panel_fileQueue, this.jobQueueListView, "", 0, 0, 1060, 400);
            this.jobQueueListView.View = View.Details;
            this.jobQueueListView.FullRowSelect = true;
            this.jobQueueListView.HideSelection = false;
            add(this.panel_fileQueue, this.fileQueueNoticeLabel, "No renders in the queue", 430, 190, 200, 20).Visible = false;
            this.fileQueueNoticeLabel.TextAlign = ContentAlignment.MiddleCenter;
            add(this.panel_fileQueue, this.fileQueueButtonsPanel, "", 0, 407, 1060, 30);
            add(this.fileQueueButtonsPanel, jobQueueRefreshButton, "Refresh", 0, 2, 100, 26);
            add(this.fileQueueButtonsPanel, this.button4, "Clear Finished", 104, 2, 110, 26);
            add(this.fileQueueButtonsPanel, this.button12, "Clear All", 218, 2, 100, 26);
            add(this.fileQueueButtonsPanel, this.deleteTempFilesButton, "Delete Temp Frames", 322, 2, 140, 26);
            add(this.fileQueueButtonsPanel, this.tempFramesInfoLabel, "", 470, 8, 400, 18);

            // 
            // panel_machines
            // 
            this.panel_machines.Size = new Size(1060, 440);
            add(this.panel_machines, this.machineListview, "", 0, 0, 1060, 405);
            this.machineListview.View = View.Details;
            this.machineListview.FullRowSelect = true;
            this.machineListview.HideSelection = false;
            this.columnHeader7.Text = "Machine";
            this.columnHeader7.Width = 200;
            this.columnHeader8.Text = "Status";
            this.columnHeader8.Width = 300;
            this.columnHeader9.Text = "Rendering";
            this.columnHeader9.Width = 100;
            this.columnHeader10.Text = "Threads";
            this.columnHeader10.Width = 80;
            this.columnHeader11.Text = "CPU";
            this.columnHeader11.Width = 120;
            this.networkColumn.Text = "Network";
            this.networkColumn.Width = 150;
            this.machineListview.Columns.AddRange(new ColumnHeader[] { this.columnHeader7, this.columnHeader8, this.columnHeader9, this.columnHeader10, this.columnHeader11, new ColumnHeader { Text = "Free RAM", Width = 100 }, this.networkColumn, new ColumnHeader { Text = "Version", Width = 100 } });
            add(this.panel_machines, this.machinesLoadingNotice, "Loading machines...", 430, 190, 200, 20).Visible = false;
            add(this.panel_machines, this.machinesBottomPanel, "", 0, 405, 1060, 35);
            add(this.machinesBottomPanel, checkAllOnline, "All Online", 0, 5, 80, 26);
            add(this.machinesBottomPanel, checkAllMachines, "All", 84, 5, 60, 26);
            add(this.machinesBottomPanel, checkNoneMachines, "None", 148, 5, 60, 26);
            add(this.machinesBottomPanel, checkInvert, "Invert", 212, 5, 60, 26);
            add(this.machinesBottomPanel, this.includeThisPcCheck, "Include this PC", 280, 9, 120, 20);
            add(this.machinesBottomPanel, this.refreshMachinesButton, "Refresh", 410, 5, 80, 26);
            add(this.machinesBottomPanel, sendCopySettingsButton, "Send Settings...", 494, 5, 110, 26);
            add(this.machinesBottomPanel, this.startRenderOnMachinesOnlineButton, "Start All Online", 608, 2, 150, 32);
            this.startRenderOnMachinesOnlineButton.Image = Resources.Start_All_Machines_Button;
            this.startRenderOnMachinesOnlineButton.TextImageRelation = TextImageRelation.ImageBeforeText;

            // 
            // panel_aeConsole
            // 
            this.panel_aeConsole.Size = new Size(1060, 440);
            add(this.panel_aeConsole, this.renderLogText, "", 0, 0, 1060, 414);
            this.renderLogText.ReadOnly = true;
            add(this.panel_aeConsole, this.autoScrollToBottomCheck, "Auto-scroll to bottom", 0, 416, 200, 20);

            // 
            // panel_bossLog
            // 
            this.panel_bossLog.Size = new Size(1060, 440);
            add(this.panel_bossLog, this.rbLogText, "", 0, 0, 860, 440);
            add(this.panel_bossLog, this.bossLogSidePanel, "", 867, 0, 186, 440);
            add(this.bossLogSidePanel, this.logChannelDropdown, "", 0, 0, 180, 21).DropDownStyle = ComboBoxStyle.DropDownList;
            add(this.bossLogSidePanel, this.selectedLogChannelEnabled, "Channel Enabled", 0, 25, 180, 20);
            add(this.bossLogSidePanel, this.bossLog_ButtonSave, "Save Channels", 0, 50, 180, 25);
            add(this.bossLogSidePanel, this.bossLog_ButtonLoad, "Load Channels", 0, 78, 180, 25);
            add(this.bossLogSidePanel, this.bossLog_ButtonLoadDefaults, "Load Default Channels", 0, 106, 180, 25);
            add(this.bossLogSidePanel, this.bossLog_ButtonLogAll, "Log All", 0, 134, 180, 25);
            add(this.bossLogSidePanel, this.bossLog_ButtonLogAllExceptDebug, "Log All Except Debug", 0, 162, 180, 25);
            add(this.bossLogSidePanel, this.button2, "Log None", 0, 190, 180, 25);
            add(this.bossLogSidePanel, this.button8, "Print Channels", 0, 218, 180, 25);
            add(this.bossLogSidePanel, this.bossLog_ButtonAddSeparator, "Add Separator", 0, 246, 180, 25);
            add(this.bossLogSidePanel, this.bossLog_ButtonRefreshLogWindow, "Refresh from Log File", 0, 274, 180, 25);
            add(this.bossLogSidePanel, this.button9, "Clear Window", 0, 302, 180, 25);
            add(this.bossLogSidePanel, this.bossLog_CheckContinuousUpdate, "Continuous Update", 0, 332, 180, 20);
            add(this.bossLogSidePanel, this.bossLog_CheckAutoScrollToBottom, "Auto-scroll to bottom", 0, 354, 180, 20).Checked = true;

            // 
            // panel_devTests
            // 
            this.panel_devTests.Size = new Size(1060, 440);
            this.panel_devTests.AutoScroll = true;
            Button[] testButtons = { this.testButton1, this.testButton2, this.testButton3, this.testButton4, this.testButton5, this.testButton6, this.testButton7, this.testButton8, this.testButton9, this.testButton10 };
            TextBox[] testTexts = { this.testText1, this.testText2, this.testText3, this.testText4, this.testText5, this.testText6, this.testText7, this.testText8, this.testText9, this.testText10 };
            for (int i = 0; i < testButtons.Length; i++)
            {
                add(this.panel_devTests, testButtons[i], "Test " + (i + 1), 0, i * 30, 80, 26);
                add(this.panel_devTests, testTexts[i], "", 86, i * 30 + 3, 400, 20);
            }
            add(this.panel_devTests, this.testCheck1, "Clear cache before each render", 500, 0, 250, 20);
            add(this.panel_devTests, this.testCheck3, "Use median for ETA", 500, 22, 250, 20);
            add(this.panel_devTests, this.testCheck4, "Use pixels to calculate ETA", 500, 44, 250, 20);
            add(this.panel_devTests, this.addToLogText, "", 500, 73, 250, 20);
            add(this.panel_devTests, this.addToLogButton, "Add to Log", 756, 70, 130, 26);
            add(this.panel_devTests, this.releaseTrackText, "", 500, 103, 250, 20);
            add(this.panel_devTests, setReleaseTrackButton, "Set Release Track", 756, 100, 130, 26);
            add(this.panel_devTests, this.startTcpServerButton, "Start TCP Server", 500, 130, 130, 26);
            add(this.panel_devTests, this.stopTcpServerButton, "Stop TCP Server", 636, 130, 130, 26);
            add(this.panel_devTests, this.resetConnectionsButton, "Reset Connections", 500, 160, 130, 26);
            add(this.panel_devTests, this.resettingConnectionsLabel, "Resetting connections...", 636, 166, 200, 18).Visible = false;
            add(this.panel_devTests, this.button10, "Show Dev Options", 500, 190, 130, 26);
            add(this.panel_devTests, button14, "Data Collection Info", 636, 190, 130, 26);

            this.container.Controls.AddRange(new Control[] { this.panel_fileQueue, this.panel_machines, this.panel_aeConsole, this.panel_bossLog, this.panel_devTests });

            // 
            // sideButtonPanel (right of mainPanel; reflowWindow moves it)
            // 
            this.sideButtonPanel.Location = new Point(1110, 58);
            this.sideButtonPanel.Size = new Size(140, 230);
            add(this.sideButtonPanel, this.workFolderCheck, "Auto-Start Off", 0, 0, 140, 36);
            this.workFolderCheck.Appearance = Appearance.Button;
            this.workFolderCheck.TextAlign = ContentAlignment.MiddleCenter;
            add(this.sideButtonPanel, this.startRenderButton, "Start", 0, 42, 140, 40);
            this.startRenderButton.Image = Resources.Start_Button;
            this.startRenderButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            add(this.sideButtonPanel, this.stopRenderButton, "Stop Render", 0, 90, 140, 30);
            add(this.sideButtonPanel, this.cancelQueueButton, "Stop Queue", 0, 124, 140, 30);
            add(this.sideButtonPanel, this.forceStopCheck, "Force Stop", 0, 160, 140, 20);
            add(this.sideButtonPanel, this.stopAllMachinesCheck, "All Machines", 0, 182, 140, 20);

            // 
            // statusPanel (below mainPanel; reflowWindow/reflowPanels size it)
            // 
            this.statusPanel.Location = new Point(20, 510);
            this.statusPanel.Size = new Size(1230, 64);
            add(this.statusPanel, this.stopShutdownButton, "STOP SHUTDOWN", 940, 0, 120, 20).Visible = false;
            this.stopShutdownButton.BackColor = Color.DarkRed;
            add(this.statusPanel, this.statusLabel, "", 0, 2, 1060, 18);
            add(this.statusPanel, this.showHideMoreButton, "Show Multi-Thread Panel", 1081, 0, 150, 24);
            add(this.statusPanel, this.renderOutputLabel, "", 0, 22, 1060, 18);
            add(this.statusPanel, this.progressBarDividerImage, "", 950, 42, 3, 20).Visible = false;
            this.progressBarDividerImage.Image = Resources.Progress_Bar_Divider;
            add(this.statusPanel, this.renderProgressBar, "", 0, 42, 1060, 20);

            // 
            // bottomPanel: thread manager, render stats, performance chart
            // 
            this.bottomPanel.Location = new Point(20, 574);
            this.bottomPanel.Size = new Size(1230, 172);
            this.bottomPanel.Visible = false;
            add(this.bottomPanel, this.threadManagerPanel, "Threads", 0, 0, 430, 170);
            this.threadManagerPanel.ForeColor = Color.White;
            add(this.threadManagerPanel, this.targetThreadsLabel, "Starting Threads", 10, 18, 120, 16);
            add(this.threadManagerPanel, this.initialThreadButtonPanel, "", 10, 36, 120, 30);
            add(this.initialThreadButtonPanel, this.substractStartingThreadCountButton, "-", 0, 0, 30, 28);
            add(this.initialThreadButtonPanel, this.startingRenderThreadCountText, "1", 32, 0, 56, 28).TextAlign = ContentAlignment.MiddleCenter;
            add(this.initialThreadButtonPanel, this.addStartingThreadCountButton, "+", 90, 0, 30, 28);
            add(this.threadManagerPanel, this.currentThreadButtonPanel, "", 10, 36, 120, 30);
            add(this.currentThreadButtonPanel, this.removeThreadButton, "-", 0, 0, 30, 28);
            add(this.currentThreadButtonPanel, this.renderTargetThreadsText, "", 32, 0, 56, 28).TextAlign = ContentAlignment.MiddleCenter;
            add(this.currentThreadButtonPanel, this.addThreadButton, "+", 90, 0, 30, 28);
            add(this.threadManagerPanel, this.label6, "Current Threads", 150, 18, 110, 16);
            add(this.threadManagerPanel, this.currentThreadCountText, "", 150, 36, 110, 28).TextAlign = ContentAlignment.MiddleLeft;
            add(this.threadManagerPanel, this.label12, "Thread Management", 10, 72, 130, 16);
            add(this.threadManagerPanel, this.threadManagementCombo, "", 10, 90, 130, 21).DropDownStyle = ComboBoxStyle.DropDownList;
            // index = thread management policy (RenderThreadAdvisor.STYLE_MANUAL .. STYLE_DICTATOR)
            this.threadManagementCombo.Items.AddRange(new object[] { "Manual", "Chill", "Balanced", "Demanding", "Dictator" });
            add(this.threadManagerPanel, this.allowAutoThreadChangesCheck, "Automatic thread changes", 150, 72, 170, 20);
            add(this.threadManagerPanel, this.useBossAIcheck, "Use Boss AI", 150, 92, 170, 20);
            add(this.threadManagerPanel, this.label11, "CPU", 330, 18, 90, 16);
            add(this.threadManagerPanel, this.cpuUsageText, "", 330, 34, 90, 16);
            add(this.threadManagerPanel, this.label13, "Free RAM", 330, 54, 90, 16);
            add(this.threadManagerPanel, this.freeRamText, "", 330, 70, 90, 16);
            add(this.threadManagerPanel, this.label14, "GPU Free RAM", 330, 90, 90, 16);
            add(this.threadManagerPanel, this.gpuRamText, "", 330, 106, 90, 16);
            add(this.threadManagerPanel, this.threadNoticeLabel, "", 10, 124, 410, 20);
            add(this.threadManagerPanel, this.threadCrashNoticeLabel, "", 10, 146, 410, 18).Visible = false;
            this.threadCrashNoticeLabel.ForeColor = Color.LightCoral;

            add(this.bottomPanel, this.renderStatsPanel, "Render Stats", 436, 0, 290, 170);
            this.renderStatsPanel.ForeColor = Color.White;
            Label[,] stats = {
                { this.label16, this.stats_Frames }, { this.label3, this.currentThreadCountText2 }, { this.label18, this.stats_Elapsed }, { this.label2, this.stats_Remaining },
                { this.label19, this.stats_EstimatedFinish }, { this.label20, this.stats_secsPerFrameRaw }, { this.label22, this.stats_secsPerFrameThisMachine }, { this.label23, this.stats_secsPerFrameAllMachines } };
            string[] statNames = { "Frames", "Threads", "Elapsed", "Remaining", "Estimated Finish", "Secs/Frame (last)", "Secs/Frame (this machine)", "Secs/Frame (all machines)" };
            for (int i = 0; i < statNames.Length; i++)
            {
                add(this.renderStatsPanel, stats[i, 0], statNames[i], 8, 18 + i * 18, 150, 16);
                add(this.renderStatsPanel, stats[i, 1], "", 160, 18 + i * 18, 125, 16);
            }

            // 
            // performanceChart: Mono's DataVisualization throws on ChartAreas/Series.Add and has no
            // Legends, so the chart parts are optional there (swapChart/addPerformanceChartPoint skip
            // an empty chart).
            // 
            add(this.bottomPanel, this.performanceChart, "", 732, 6, 496, 164);
            try
            {
                foreach (string area in new[] { "performanceByThreadCount", "machinePerformance" })
                {
                    this.performanceChart.ChartAreas.Add(new ChartArea(area));
                    this.performanceChart.Legends.Add(new Legend(area) { Enabled = false });
                }
                this.performanceChart.Series.Add(new Series("Threads") { ChartArea = "machinePerformance", Legend = "machinePerformance", ChartType = SeriesChartType.Point });
                this.performanceChart.Series.Add(new Series("SecsPerThread") { ChartArea = "machinePerformance", Legend = "machinePerformance", ChartType = SeriesChartType.Line });
                this.performanceChart.Series.Add(new Series("StdDev") { ChartArea = "machinePerformance", Legend = "machinePerformance", ChartType = SeriesChartType.Line });
                this.performanceChart.Series.Add(new Series("Events") { ChartArea = "machinePerformance", Legend = "machinePerformance", ChartType = SeriesChartType.Point });
                this.performanceChart.Series.Add(new Series("secsPerThreadBars") { ChartArea = "performanceByThreadCount", Legend = "performanceByThreadCount", ChartType = SeriesChartType.Column });
            }
            catch (Exception) { }
            add(this.bottomPanel, this.swapChartButton, "Swap Chart", 1140, 6, 85, 22);
            this.swapChartButton.BringToFront();

            // 
            // mainTabs: legacy tabs, not shown (the panels above replaced them)
            // 
            this.mainTabs.Visible = false;
            this.mainTabs.Location = new Point(0, 0);
            this.mainTabs.Size = new Size(10, 10);
            this.jobQueueTab.Text = "Job Queue";
            this.machinesTab.Text = "Machines";
            this.aeConsoleTab.Text = "AE Console";
            this.rbLogTab.Text = "Boss Log";
            this.devTestsTab.Text = "Dev Tests";
            this.mainTabs.TabPages.AddRange(new TabPage[] { this.jobQueueTab, this.machinesTab, this.aeConsoleTab, this.rbLogTab, this.devTestsTab });

            // 
            // RenderBossUI
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = back;
            this.ForeColor = Color.White;
            this.ClientSize = new Size(1264, 761);
            this.Controls.Add(this.mainPanel);
            this.Controls.Add(this.sideButtonPanel);
            this.Controls.Add(this.statusPanel);
            this.Controls.Add(this.bottomPanel);
            this.Controls.Add(this.mainTabs);
            this.Controls.Add(this.mainMenu);
            this.MainMenuStrip = this.mainMenu;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "RenderBossUI";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Render Boss";

            // 
            // events
            // 
            this.Load += new EventHandler(this.Form1_Load);
            this.Shown += new EventHandler(this.RenderBossForm_Shown);
            this.FormClosing += new FormClosingEventHandler(this.AE_RenderForm_FormClosing);
            this.Resize += new EventHandler(this.AE_RenderForm_Resize);
            this.Activated += new EventHandler(this.RenderBossUI_Activated);
            this.MouseMove += new MouseEventHandler(this.RenderBossUI_MouseMove);
            this.Move += new EventHandler(this.RenderBossUI_Move);
            this.Leave += new EventHandler(this.RenderBoss_Leave);
            this.MouseLeave += new EventHandler(this.RenderBoss_MouseLeave);

            this.announcementLabel.Click += new EventHandler(this.AnnouncementLabel_Click);
            this.panel_fileQueue.ParentChanged += new EventHandler(this.panel_fileQueue_ParentChanged);
            this.panel_machines.ParentChanged += new EventHandler(this.panel_machines_ParentChanged);
            this.panel_machines.VisibleChanged += new EventHandler(this.panel_machines_VisibleChanged);
            this.panel_devTests.Paint += new PaintEventHandler(this.panel_devTests_Paint);
            this.sideButtonPanel.Paint += new PaintEventHandler(this.SideButtonPanel_Paint);
            this.statusPanel.Paint += new PaintEventHandler(this.StatusPanel_Paint);

            this.jobQueueListView.ColumnClick += new ColumnClickEventHandler(this.jobQueueList_ColumnClick);
            this.jobQueueListView.MouseUp += new MouseEventHandler(this.fileQueueList_MouseUp);
            this.jobQueueListView.SelectedIndexChanged += new EventHandler(this.FileQueueList_SelectedIndexChanged);
            this.jobQueueListView.MouseDoubleClick += new MouseEventHandler(this.FileQueueList_MouseDoubleClick);
            this.jobQueueListView.ParentChanged += new EventHandler(this.fileQueueListView_ParentChanged);
            jobQueueRefreshButton.Click += new EventHandler(this.jobQueueRefreshButton_Click);
            this.button4.Click += new EventHandler(this.Button4_Click);
            this.button12.Click += new EventHandler(this.Button12_Click);
            this.deleteTempFilesButton.Click += new EventHandler(this.deleteTempFilesButton_Click);

            this.machineListview.MouseUp += new MouseEventHandler(this.machineList_MouseUp);
            this.machineListview.Click += new EventHandler(this.machineList_Click);
            this.machineListview.ItemChecked += new ItemCheckedEventHandler(this.machineList_ItemChecked);
            this.machineListview.SelectedIndexChanged += new EventHandler(this.machineList_SelectedIndexChanged);
            this.machineListview.KeyPress += new KeyPressEventHandler(this.machineListview_KeyPress);
            this.machineListview.ColumnClick += new ColumnClickEventHandler(this.machineListview_ColumnClick);
            this.machineListview.MouseClick += new MouseEventHandler(this.MachineListview_MouseClick);
            this.machineListview.MouseDoubleClick += new MouseEventHandler(this.MachineListview_MouseDoubleClick);
            this.machineListview.VisibleChanged += new EventHandler(this.machineListview_VisibleChanged);
            this.machinesLoadingNotice.Click += new EventHandler(this.MachinesLoadingNotice_Click);
            checkAllOnline.Click += new EventHandler(this.checkAllOnline_Click);
            checkAllMachines.Click += new EventHandler(this.checkAllMachines_Click);
            checkNoneMachines.Click += new EventHandler(this.checkNoneMachines_Click);
            checkInvert.Click += new EventHandler(this.checkInvert_Click);
            this.includeThisPcCheck.CheckedChanged += new EventHandler(this.includeThisPcCheck_CheckedChanged);
            this.refreshMachinesButton.Click += new EventHandler(this.RefreshMachinesButton_Click);
            sendCopySettingsButton.Click += new EventHandler(this.sendCopySettingsButton_Click);
            this.startRenderOnMachinesOnlineButton.Click += new EventHandler(this.startRenderOnMachinesOnlineButton_Click);

            this.renderLogText.KeyPress += new KeyPressEventHandler(this.RenderLogText_KeyPress);
            this.autoScrollToBottomCheck.CheckedChanged += new EventHandler(this.autoScrollToBottomCheck_CheckedChanged);
            this.autoScrollToBottomCheck.KeyPress += new KeyPressEventHandler(this.AutoScrollToBottomCheck_KeyPress);

            this.logChannelDropdown.SelectionChangeCommitted += new EventHandler(this.LogChannelDropdown_SelectionChangeCommitted);
            this.selectedLogChannelEnabled.CheckedChanged += new EventHandler(this.SelectedLogChannelEnabled_CheckedChanged);
            this.bossLog_ButtonSave.Click += new EventHandler(this.Button8_Click_1);
            this.bossLog_ButtonLoad.Click += new EventHandler(this.Button2_Click);
            this.bossLog_ButtonLoadDefaults.Click += new EventHandler(this.Button9_Click_1);
            this.bossLog_ButtonLogAll.Click += new EventHandler(this.Button12_Click_1);
            this.bossLog_ButtonLogAllExceptDebug.Click += new EventHandler(this.Button13_Click_1);
            this.button2.Click += new EventHandler(this.Button2_Click_1);
            this.button8.Click += new EventHandler(this.Button8_Click_2);
            this.bossLog_ButtonAddSeparator.Click += new EventHandler(this.Button10_Click_2);
            this.bossLog_ButtonRefreshLogWindow.Click += new EventHandler(this.Button14_Click_2);
            this.button9.Click += new EventHandler(this.Button9_Click_2);
            this.bossLog_CheckContinuousUpdate.CheckedChanged += new EventHandler(this.BossLog_CheckContinuousUpdate_CheckedChanged);

            this.testButton1.Click += new EventHandler(this.testButton1_Click);
            this.testButton2.Click += new EventHandler(this.testButton2_Click);
            this.testButton3.Click += new EventHandler(this.testButton3_Click);
            this.testButton4.Click += new EventHandler(this.testButton4_Click);
            this.testButton5.Click += new EventHandler(this.testButton5_Click);
            this.testButton6.Click += new EventHandler(this.testButton6_Click);
            this.testButton7.Click += new EventHandler(this.testButton7_Click);
            this.testButton8.Click += new EventHandler(this.testButton8_Click);
            this.testButton9.Click += new EventHandler(this.testButton9_Click);
            this.testButton10.Click += new EventHandler(this.testButton10_Click);
            this.testText1.TextChanged += new EventHandler(this.testText1_TextChanged);
            this.testText7.TextChanged += new EventHandler(this.testText7_TextChanged);
            this.testText8.TextChanged += new EventHandler(this.testText8_TextChanged);
            this.testText8.Enter += new EventHandler(this.TestText8_Enter);
            this.testText9.TextChanged += new EventHandler(this.TestText9_TextChanged);
            this.testText9.Enter += new EventHandler(this.TestText9_Enter);
            this.testCheck1.CheckedChanged += new EventHandler(this.TestCheck1_CheckedChanged);
            this.testCheck3.CheckedChanged += new EventHandler(this.TestCheck3_CheckedChanged);
            this.testCheck4.CheckedChanged += new EventHandler(this.TestCheck4_CheckedChanged);
            this.addToLogButton.Click += new EventHandler(this.addToLogbutton_Click);
            setReleaseTrackButton.Click += new EventHandler(this.SetReleaseTrackButton_Click);
            this.startTcpServerButton.Click += new EventHandler(this.startTcpServerButton_Click);
            this.stopTcpServerButton.Click += new EventHandler(this.stopTcpServerButton_Click);
            this.resetConnectionsButton.Click += new EventHandler(this.resetConnectionsButton_Click);
            this.button10.Click += new EventHandler(this.Button10_Click);
            button14.Click += new EventHandler(this.Button14_Click_4);

            this.workFolderCheck.CheckedChanged += new EventHandler(this.watchFolderActiveCheck_CheckedChanged);
            this.workFolderCheck.MouseEnter += new EventHandler(this.watchFolderActiveCheck_MouseEnter);
            this.startRenderButton.Click += new EventHandler(this.RenderStartButton_Click);
            this.stopRenderButton.Click += new EventHandler(this.Cancel_Click);
            this.cancelQueueButton.Click += new EventHandler(this.stopQueueButton_Click);
            this.forceStopCheck.CheckedChanged += new EventHandler(this.forceStopCheck_CheckedChanged);

            this.statusLabel.DoubleClick += new EventHandler(this.statusLabel_DoubleClick);
            this.stopShutdownButton.Click += new EventHandler(this.stopShutdownButton_Click);
            this.showHideMoreButton.Click += new EventHandler(this.showHideBottomPanel_Click);

            this.startingRenderThreadCountText.DoubleClick += new EventHandler(this.startingRenderThreadCountText_DoubleClick);
            this.substractStartingThreadCountButton.Click += new EventHandler(this.substractStartingThreadCountButton_Click);
            this.addStartingThreadCountButton.Click += new EventHandler(this.addStartingThreadCountButton_Click);
            this.removeThreadButton.Click += new EventHandler(this.removeThreadButton_Click);
            this.addThreadButton.Click += new EventHandler(this.addThreadButton_Click);
            this.currentThreadCountText.Click += new EventHandler(this.currentThreadCountText_Click);
            this.threadManagementCombo.SelectedIndexChanged += new EventHandler(this.threadManagementCombo_SelectedIndexChanged);
            this.useBossAIcheck.CheckedChanged += new EventHandler(this.useBossAIcheck_CheckedChanged);
            this.freeRamText.Click += new EventHandler(this.freeRamText_Click);
            this.gpuRamText.Click += new EventHandler(this.gpuRamText_Click);
            this.renderStatsPanel.Enter += new EventHandler(this.RenderStatsPanel_Enter);
            this.swapChartButton.Click += new EventHandler(this.swapChartButton_Click);

            this.mainTabs.SelectedIndexChanged += new EventHandler(this.MainTabs_SelectedIndexChanged);
            this.mainTabs.TabIndexChanged += new EventHandler(this.MainTabs_TabIndexChanged);
            this.machinesTab.Enter += new EventHandler(this.machinesTab_Enter);
            this.rbLogTab.Enter += new EventHandler(this.RbLogTab_Enter);
            this.rbLogTab.ParentChanged += new EventHandler(this.RbLogTab_ParentChanged);

            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
