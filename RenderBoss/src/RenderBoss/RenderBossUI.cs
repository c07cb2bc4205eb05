/*
 * Declares the main window's shared constants, its state fields and designer controls, and its
 * startup sequence. The constants alias WinForms message-box, dialog-result and tray-balloon
 * values, plus six cleanup mode numbers, so other code can name them through this class. The
 * constructor builds the controls, stores the RenderBoss instance, creates the logger and starts a
 * delayed add-on script check. Load sizes the window and picks the first chart. Shown removes the
 * log and test tabs, sets up the tray, clears busy, optionally hides to the tray, asks boss to
 * initialize the UI and finally sets allLoaded. Setters called from other threads go through
 * Invoke.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using JWT;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;
using System.IO.Compression;
using DeviceId;
using System.Web;
using System.ComponentModel;

namespace RenderBoss {
    public partial class RenderBossUI : Form {
        /// <summary>
        /// Each constant equals the MessageBoxIcon member it names; as const values they are copied
        /// into any code that uses them.
        /// </summary>
        public const MessageBoxIcon ICON_Error = MessageBoxIcon.Error;
        public const MessageBoxIcon ICON_Question = MessageBoxIcon.Question;
        public const MessageBoxIcon ICON_Warning = MessageBoxIcon.Warning;
        public const MessageBoxIcon ICON_Information = MessageBoxIcon.Information;

        /// <summary>
        /// The same aliasing for the button sets a message box can show.
        /// </summary>
        public const MessageBoxButtons BUTTONS_OK = MessageBoxButtons.OK;
        public const MessageBoxButtons BUTTONS_OKCancel = MessageBoxButtons.OKCancel;
        public const MessageBoxButtons BUTTONS_AbortRetryIgnore = MessageBoxButtons.AbortRetryIgnore;
        public const MessageBoxButtons BUTTONS_YesNoCancel = MessageBoxButtons.YesNoCancel;
        public const MessageBoxButtons BUTTONS_YesNo = MessageBoxButtons.YesNo;
        public const MessageBoxButtons BUTTONS_RetryCancel = MessageBoxButtons.RetryCancel;

        /// <summary>
        /// Aliases for the results a message box can return, so callers compare against these
        /// names.
        /// </summary>
        public const DialogResult RESULT_OK = DialogResult.OK;
        public const DialogResult RESULT_Cancel = DialogResult.Cancel;
        public const DialogResult RESULT_Abort = DialogResult.Abort;
        public const DialogResult RESULT_Retry = DialogResult.Retry;
        public const DialogResult RESULT_Ignore = DialogResult.Ignore;
        public const DialogResult RESULT_Yes = DialogResult.Yes;
        public const DialogResult RESULT_No = DialogResult.No;

        /// <summary>
        /// Icons for tray balloon notifications.
        /// </summary>
        public const ToolTipIcon TRAYICON_None = ToolTipIcon.None;
        public const ToolTipIcon TRAYICON_Info = ToolTipIcon.Info;
        public const ToolTipIcon TRAYICON_Warning = ToolTipIcon.Warning;
        public const ToolTipIcon TRAYICON_Error = ToolTipIcon.Error;

        /// <summary>
        /// Cleanup modes are plain integers from 0 to 5; comparisons and stored settings should go
        /// through these names.
        /// </summary>
        public const int CLEANUP_Auto = 0;
        public const int CLEANUP_AlwaysDelete = 1;
        public const int CLEANUP_KeepOnErrors = 2;
        public const int CLEANUP_ArchiveProjects = 3;
        public const int CLEANUP_TempImagesOnly = 4;
        public const int CLEANUP_NeverDelete = 5;

        /// <summary>
        /// Set to true only as the last step of the Shown handler, after boss.initializeUI returns.
        /// It stays false throughout construction and loading.
        /// </summary>
        internal bool allLoaded { get; set; } = false;

        /// <summary>
        /// These window references are static, so every instance of this form shares them; null
        /// means the window is not open. sendSettingsForm is set by the send-settings button and
        /// reset by clearSendSettings, and multiMachineAssistantForm is closed and reset by close.
        /// </summary>
        private static RenderFileInfoWindow          renderInfoWindow       = null;
        private static SendSettingsForm              sendSettingsForm       = null;
        private static SupportRequestUI              supportForm            = null;
        private static OptionsWindow                 optionsForm            = null;
        private static LicenseWindow                 licenseForm            = null;
        private static MultiMachineAssistant         multiMachineAssistantForm = null;

        private        bool activeBeforeModifyingWatchFolder = false;
        /// <summary>
        /// Assigned once in the constructor; every command this window issues goes through it.
        /// </summary>
        private        readonly RenderBoss          boss                   = null;

        /// <summary>
        /// MachineId ; on/off
        /// </summary>
        private readonly Dictionary<string, bool> MachineChecks = new Dictionary<string, bool>();

        //Options
        private bool warnAboutClosingWindow = true;
        private bool warnAboutForceStop = true;

        /// <summary>
        /// Holds the control being flashed while a flash thread runs and is null otherwise; flash
        /// refuses to start while it is set.
        /// </summary>
        private object flashing = null;

        private FolderDictionaryForm folderDictionaryWindow     = null;

        private List<string> recentWorkFolders = new List<string>();

        private bool gpuNoticeGiven = false;

        /// <summary>
        /// Write-only. A set from a worker thread is moved to the progress bar's thread with
        /// Invoke. ProgressBar.Value throws ArgumentOutOfRangeException for values outside
        /// Minimum..Maximum, and through Invoke that exception reaches the caller.
        /// </summary>
        internal int        ProgressBarValue {
            set {
                if (renderProgressBar.InvokeRequired)
                    renderProgressBar.Invoke(new MethodInvoker(delegate {
                        renderProgressBar.Value = value;
                    }));
                else
                    renderProgressBar.Value = value;
            }
        }

        private bool busyUpdatingMachineListView = false;

        /// <summary>
        /// As a field initializer, this runs before the constructor body and before
        /// InitializeComponent.
        /// </summary>
        private readonly Thread uiThread = Thread.CurrentThread; // the thread that makes the window

        /// <summary>
        /// Starts true, so toggleAutoStart ignores requests and applySettings waits in 100 ms steps
        /// until the Shown handler clears it.
        /// </summary>
        private bool busy { get; set; } = true;

        private string lastMachineListChecksum = "";

        /// <summary>
        /// Created in the constructor right after InitializeComponent; Log and LogDebug depend on
        /// it.
        /// </summary>
        internal Logger log;

        private string[] reportToOpenWithMenu = new string[] { };

        /// <summary>
        /// The start-on-tray request passed to the constructor. Shown sends the window to the tray
        /// if this or settings.startOnTray is true.
        /// </summary>
        private readonly bool parametricStartOnTray = false;

        private string[] selectedRenders { get; set; } = new string[] { };

        /// <summary>
        /// Sort state for the two lists: both start with ascending off, the job queue sorts by
        /// column 0 and the machine list by column 1.
        /// </summary>
        private bool sortJobQueueAscendent = false;
        private bool sortMachinesAscendent = false;
        private int sortJobQueueColumn = 0;
        private int sortMachineColumn = 1;
        private Thread sortingThread = null;

        /// <summary>
        /// Constructing a FileInfo does not touch the disk, so this fixed path on drive K does not
        /// need that drive at startup.
        /// </summary>
        private readonly FileInfo testFile = new FileInfo("k:\\test.txt");

        public float aeScriptVersionCurrent  = 0.73f;
        public float aeScriptVersionRequired = 0.71f;

        /// <summary>
        /// Optional callback; null when no action is attached to a tray notification click.
        /// </summary>
        public Func<string> trayNotificationOnClick = null;
        /// <summary>
        /// The tray icon and its menu items are created with the form and never replaced, and
        /// initTrayIcon, called from the Shown handler, sets them up. setWorkFolderCheckStatus
        /// keeps trayActive's check in step with the auto-start checkbox.
        /// </summary>
        private readonly NotifyIcon     trayIcon = new NotifyIcon();
        private readonly MenuItem       trayTitle = new MenuItem();
        private readonly MenuItem       trayStatus = new MenuItem();
        private readonly MenuItem       trayExitNoCleanup = new MenuItem();
        private readonly MenuItem       trayExit = new MenuItem();
        private readonly MenuItem       trayShow = new MenuItem();
        private readonly MenuItem       trayActive = new MenuItem();

        private DateTime workFolderFocusedTime = DateTime.Now;

        private bool wasOnWhenWorkFolderFocused;

        private bool workFolderFocused;

        private RenderJob jobInInfoWindow;

        private bool updatingJobQueueListView = false;

        private bool isFirstTableUpdate = true;

        private int lastThreadValue = 0;

        /// <summary>
        /// Maps a thread count to the chart point drawn for it.
        /// </summary>
        private Dictionary<int, System.Windows.Forms.DataVisualization.Charting.DataPoint> dataPointsPerThreadCount = new Dictionary<int, System.Windows.Forms.DataVisualization.Charting.DataPoint>();

        private Dictionary<string, bool> renderIsMM = new Dictionary<string, bool>();

        /// <summary>
        /// Maps each machine list row to a checksum string.
        /// </summary>
        private Dictionary<ListViewItem, string> checksumPerRow_MachineList = new Dictionary<ListViewItem, string>();

        #region PanelManagement

        /// <summary>
        /// Panel switching state: the visible panel plus a lookup in each direction between side
        /// buttons and their panels; both dictionaries start null.
        /// </summary>
        private Control currentPanel = null;

        private Dictionary<Control, Button> buttonsByPanel = null;

        private Dictionary<Button, Control> panelsByButton = null;

        #endregion

        #region LogWindow

        string renderLogTyped = "";

        #endregion

        #region Announcement

        private Func<string> announcementClick = null;

        #endregion

        #region CustomChart

        private int currentChart = 0;

        /// <summary>
        /// Chart here is a type with name, legend, autoSize, position and size fields. It is not
        /// the DataVisualization Chart declared fully qualified for performanceChart. currentChart
        /// starts at 0 and Load calls swapChart(0), both pointing at the performanceByThreadCount
        /// entry. The second entry turns autoSize off and sets x 2, y 2, width 60 and height 96.
        /// </summary>
        private Chart[] Charts = new Chart[]{
            new Chart(){ name="performanceByThreadCount", legend=false, autoSize =true },
            new Chart(){ name="machinePerformance", legend=true, autoSize =false, x=2,y=2,width=60,height=96}
        };

        #endregion

        #region Controls

        /// <summary>
        /// Designer container for components, null until InitializeComponent fills it. Every field
        /// in this region is assigned there and is null before the constructor calls it.
        /// </summary>
        private IContainer components = null;
        private CheckBox workFolderCheck;
        private RichTextBox renderLogText;
        private CheckBox autoScrollToBottomCheck;
        private Label renderOutputLabel;
        private ProgressBar renderProgressBar;
        private Label statusLabel;
        private ListView jobQueueListView;
        private Button stopRenderButton;
        private Button cancelQueueButton;
        private TabControl mainTabs;
        private TabPage jobQueueTab;
        private Button showHideMoreButton;
        private Button button3;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader4;
        private TabPage aeConsoleTab;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader6;
        /// <summary>
        /// The selection helpers read the machine name from the first subitem and the status from
        /// the second, and treat row selection as the machine's check.
        /// </summary>
        private ListView machineListview;
        private ColumnHeader columnHeader7;
        private ColumnHeader columnHeader8;
        private Button button6;
        private Button button5;
        private Button button7;
        /// <summary>
        /// testText1 to testText10 are the boxes setTestText addresses by its 1-based number, and
        /// the dev test buttons take their inputs from them.
        /// </summary>
        private TextBox testText1;
        private Button testButton3;
        private Button testButton2;
        private Button testButton1;
        private TextBox testText2;
        private TextBox testText3;
        private TextBox testText6;
        private TextBox testText5;
        private TextBox testText4;
        private Button testButton6;
        private Button testButton5;
        private Button testButton4;
        private TextBox addToLogText;
        private TextBox testText7;
        /// <summary>
        /// When unticked, select-all and select-online leave this computer's row out.
        /// </summary>
        private CheckBox includeThisPcCheck;
        private Button testButton7;
        private Button testButton8;
        private ColumnHeader columnHeader9;
        private TabPage machinesTab;
        private ColumnHeader columnHeader10;
        private GroupBox threadManagerPanel;
        private Label currentThreadCountText;
        private Button removeThreadButton;
        private Button addThreadButton;
        private Label targetThreadsLabel;
        private Label startingRenderThreadCountText;
        private Button substractStartingThreadCountButton;
        private Button addStartingThreadCountButton;
        private Label label14;
        private Label freeRamText;
        private Label cpuUsageText;
        private Label threadNoticeLabel;
        private ComboBox threadManagementCombo;
        private Button addToLogButton;
        private Button testButton10;
        private Button testButton9;
        private TextBox testText10;
        private TextBox testText9;
        private TextBox testText8;
        private TabPage rbLogTab;
        private ToolStripMenuItem restartRenderMenuItem;
        private ToolStripMenuItem seeReportMenuItem;
        private ContextMenuStrip fileQueueMenu;
        private Button deleteTempFilesButton;
        /// <summary>
        /// Its inverse is passed as the second flag of boss.exit by the tray's no-cleanup exit.
        /// </summary>
        private CheckBox forceStopCheck;
        private ToolStripMenuItem skipMenuItem;
        private ToolStripMenuItem setAsPendingOnMachineMenuItem;
        private ToolStripMenuItem setAsPendingOnAllMachinesMenuItem;
        private ToolStripSeparator skipRemoveMenuSeparator;
        private ToolStripMenuItem removeMenuItem;
        private ToolStripMenuItem openOutputFolderMenuItem;
        private Panel panel1;
        private ToolStripMenuItem openAeProjectMenuItem;
        /// <summary>
        /// Made visible when a remote restart is scheduled.
        /// </summary>
        private Button stopShutdownButton;
        private ColumnHeader columnHeader11;
        private Button button1;
        private ToolStripMenuItem onThisMachineToolStripMenuItem;
        private ToolStripMenuItem onAllMachinesToolStripMenuItem;
        private Label label11;
        private Label gpuRamText;
        private GroupBox groupBox10;
        private Label label13;
        private GroupBox groupBox12;
        private CheckBox stopAllMachinesCheck;
        private ToolStripMenuItem openRenderMenuItem;
        private CheckBox selectedLogChannelEnabled;
        private ComboBox logChannelDropdown;
        private CheckBox bossLog_CheckAutoScrollToBottom;
        private RichTextBox rbLogText;
        private Button bossLog_ButtonSave;
        private Button bossLog_ButtonLoad;
        private Button bossLog_ButtonLoadDefaults;
        private Button bossLog_ButtonAddSeparator;
        private Button bossLog_ButtonLogAllExceptDebug;
        private Button bossLog_ButtonLogAll;
        private Button bossLog_ButtonRefreshLogWindow;
        private CheckBox bossLog_CheckContinuousUpdate;
        private GroupBox groupBox14;
        private Button button2;
        private Button button8;
        private Button button9;
        private Label renderTargetThreadsText;
        private CheckBox allowAutoThreadChangesCheck;
        private Label label12;
        private ToolStripSeparator toolStripOpenFileSeparator;
        private ToolStripSeparator FileQueueMenuBottomSeparator;
        private ToolStripMenuItem moreInfoToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem11;
        private ToolStripMenuItem deleteTemporaryFramesToolStripMenuItem;
        private ToolStripMenuItem allToolStripMenuItem;
        private ToolStripMenuItem unfinishedOnlyToolStripMenuItem;
        private ToolStripMenuItem revealIntoOutputFolderToolStripMenuItem;
        private GroupBox renderStatsPanel;
        private Label label16;
        private Label stats_Frames;
        private Label label18;
        private Label label19;
        private Label stats_secsPerFrameAllMachines;
        private Label stats_secsPerFrameThisMachine;
        private Label label22;
        private Label stats_secsPerFrameRaw;
        private Label stats_EstimatedFinish;
        private Label label23;
        private Label stats_Elapsed;
        private Label label20;
        private ToolStripMenuItem toolStripMenuItem12;
        private ToolStripMenuItem stopToolStripMenuItem;
        private ToolStripMenuItem softStopToolStripMenuItem;
        private ToolStripMenuItem forceStopToolStripMenuItem;
        private MenuStrip mainMenu;
        private ToolStripMenuItem optionsToolStripMenuItem;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripMenuItem aboutHelpToolStripMenuItem;
        private ToolStripMenuItem licenseToolStripMenuItem;
        private ToolStripMenuItem helpPortalToolStripMenuItem;
        private ToolStripMenuItem contactUsToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem13;
        private ToolStripMenuItem moreSofwareToolStripMenuItem;
        private ToolStripMenuItem youTubeChannelToolStripMenuItem;
        private ToolStripMenuItem updateNowToolStripMenuItem;
        private ToolStripMenuItem purchaseANewLicenseToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem16;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem aEExtensionToolStripMenuItem;
        private ToolStripMenuItem installToolStripMenuItem;
        private ToolStripMenuItem removeToolStripMenuItem;
        private ToolStripMenuItem folderDictionaryToolStripMenuItem;
        private ToolStripMenuItem updateInstalledEffectsListToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem17;
        private ToolStripMenuItem sendToTrayToolStripMenuItem;
        private ToolStripMenuItem seeReportsToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem18;
        private Panel sideButtonPanel;
        private Panel bottomPanel;
        private Panel statusPanel;
        private TabPage devTestsTab;
        private Panel fileQueueButtonsPanel;
        private Panel machinesBottomPanel;
        private Button startRenderButton;
        private Panel bossLogSidePanel;
        private Label fileQueueNoticeLabel;
        private Label machinesLoadingNotice;
        private ToolStripMenuItem multipleThreadsMachinesToolStripMenuItem;
        private ToolStripMenuItem showHideMultiThreadPanelToolStripMenuItem;
        private ToolStripMenuItem setMultiMachineRendersToolStripMenuItem;
        private Panel panel_fileQueue;
        private Panel mainPanel;
        private Panel container;
        private Button button_aeConsole;
        private Button button_machines;
        private Button button_fileQueue;
        private Panel panel_machines;
        private Panel panel_aeConsole;
        private Panel panel_bossLog;
        private Panel panel_devTests;
        private Button button_devTests;
        private Button button_bossLog;
        private CheckBox testCheck4;
        private CheckBox testCheck3;
        private CheckBox testCheck2;
        private CheckBox testCheck1;
        private Button button10;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripMenuItem autoStartOnOffCtrlEnterToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem19;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private ToolStripMenuItem troubleshootingToolStripMenuItem;
        private ToolStripMenuItem logsToolStripMenuItem1;
        private ToolStripMenuItem checkForCustomUpdateToolStripMenuItem;
        private ToolStripMenuItem openLogsToolStripMenuItem1;
        private ToolStripMenuItem activateDiagnosticLoggingToolStripMenuItem;
        private ToolStripMenuItem deactivateDiagnosticLoggingToolStripMenuItem;
        private ToolStripMenuItem clearLogsToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem14;
        private ToolStripSeparator toolStripMenuItem15;
        private TextBox releaseTrackText;
        private Button button11;
        private Label announcementLabel;
        private ToolStripMenuItem quickStartGuideToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem20;
        private ContextMenuStrip machineContextMenu;
        private ToolStripMenuItem licenseToolStripMenuItem1;
        private ToolStripMenuItem rEnderToolStripMenuItem;
        private ToolStripMenuItem moreToolStripMenuItem;
        private ToolStripMenuItem refreshStatusToolStripMenuItem;
        private ToolStripMenuItem autoStartOnToolStripMenuItem;
        private ToolStripMenuItem autoStartOffToolStripMenuItem;
        private ToolStripMenuItem stopQueueToolStripMenuItem;
        private ToolStripMenuItem waitForFramesInProgressToolStripMenuItem;
        private ToolStripMenuItem forceStopToolStripMenuItem1;
        private ToolStripSeparator toolStripMenuItem23;
        private ToolStripMenuItem alwaysToolStripMenuItem;
        private ToolStripMenuItem whenNeededOnlyIfNoOtherMachinesAvailableToolStripMenuItem;
        private ToolStripMenuItem neverToolStripMenuItem;
        private ToolStripMenuItem recheckToolStripMenuItem;
        private ToolStripMenuItem clearToolStripMenuItem;
        private ToolStripMenuItem renderBossAppToolStripMenuItem;
        private ToolStripMenuItem restartToolStripMenuItem2;
        private ToolStripMenuItem closeToolStripMenuItem1;
        private ToolStripMenuItem systemToolStripMenuItem1;
        private ToolStripMenuItem restartToolStripMenuItem3;
        private ToolStripMenuItem shutdownToolStripMenuItem1;
        private ToolStripMenuItem logsToolStripMenuItem;
        private ToolStripMenuItem copyToWorkFolderToolStripMenuItem;
        private ToolStripMenuItem clearToolStripMenuItem1;
        private ToolStripMenuItem checkForUpdatesToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem21;
        private ToolStripMenuItem stopCurrentRenderToolStripMenuItem;
        private ToolStripMenuItem forceStopToolStripMenuItem2;
        private ToolStripMenuItem waitForFrameInProgressToolStripMenuItem;
        private Button button4;
        private ToolStripMenuItem sendLatestLogsForSupportToolStripMenuItem;
        private Button button12;
        private ToolStripMenuItem removeMachineToolStripMenuItem;
        private Button refreshMachinesButton;
        private ToolStripSeparator toolStripMenuItem22;
        private ToolStripMenuItem multiMachineSetupAndRenderingVideoToolStripMenuItem;
        private ToolStripMenuItem whatsNewToolStripMenuItem;
        private Button startRenderOnMachinesOnlineButton;
        /// <summary>
        /// Fully qualified to keep it apart from the project's own Chart type used in the Charts
        /// array.
        /// </summary>
        private System.Windows.Forms.DataVisualization.Charting.Chart performanceChart;
        private Label label2;
        private Label stats_Remaining;
        private Panel currentThreadButtonPanel;
        private Panel initialThreadButtonPanel;
        private Label label3;
        private CheckBox useBossAIcheck;
        private Label label4;
        private ColumnHeader networkColumn;
        private Label tempFramesInfoLabel;
        private Button swapChartButton;
        private ToolStripMenuItem renderOnMachineMenuItem;
        private ToolStripMenuItem onMachineAndItsLocalNetworkToolStripMenuItem;
        private ToolStripMenuItem machine1ToolStripMenuItem;
        private ToolStripMenuItem deleteOutputFramesToolStripMenuItem;
        private Label label6;
        private Label currentThreadCountText2;
        private Label threadCrashNoticeLabel;
        private Label progressBarDividerImage;
        private ToolStripMenuItem connectionToolStripMenuItem;
        private ToolStripMenuItem retestToolStripMenuItem;
        private ToolStripMenuItem setConnectionAutomaticallyToolStripMenuItem;
        private ToolStripMenuItem forceConnectionLocalToolStripMenuItem;
        private ToolStripMenuItem setAsPendingLocalMachinesMenuItem;
        private ToolStripMenuItem refreshStatusToolStripMenuItem1;
        private ToolStripMenuItem toolStripMenuItem4;
        private ToolStripMenuItem toolStripMenuItem5;
        private ToolStripMenuItem toolStripMenuMergeFolderDictionary;
        private ToolStripMenuItem toolStripMenuReplaceFolderDictionary;
        private ToolStripMenuItem toolStripSendSettingsToMachine;
        private ToolStripMenuItem toolStripMenuSendWorkFolder;
        private ToolStripMenuItem machineSubMenuResumeJob;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem machineSubMenuSkipJob;
        private Button stopTcpServerButton;
        private Button startTcpServerButton;
        private Button resetConnectionsButton;
        private Label resettingConnectionsLabel;
        private ToolStripMenuItem resumeRenderMenuItem;
        private ToolStripMenuItem toolStripMenuItem2;
        private ToolStripMenuItem toolStripMenuItem3;
        private ToolStripMenuItem toolStripMenuItem6;
        private ToolStripMenuItem toolStripMenuItem7;
        private ToolStripMenuItem toolStripMenuItem8;
        private ToolStripMenuItem toolStripMenuItem9;
        private ToolStripMenuItem machineSubMenuRestartJob;

        #endregion

        /// <summary>
        /// InitializeComponent must run first so the control fields exist before anything touches
        /// them. The logger is created next because it is given this form.
        /// </summary>
        public RenderBossUI(bool startOnTray, RenderBoss boss) {
            InitializeComponent();

            this.parametricStartOnTray = startOnTray;
            this.boss = boss; log = new Logger(this);

            //Recheck script installation after 2 seconds (mostly to check for updates after a fresh install);
            new Thread(new ThreadStart(() => {
                // The helper is a foreground thread, so the process stays alive until its 2 second
                // wait and the check complete.
                Thread.Sleep(2000);
                // The third argument is the inverse of the constructor's startOnTray flag only,
                // not of settings.startOnTray.
                boss.CheckAeScriptInstallation(true, false, !startOnTray);
            })).Start();
        }

        /// <summary>
        /// Sends text to the logger with this form as its source; force defaults to false.
        /// </summary>
        private void Log(string txt, bool force = false)
        {
            log.add(txt, this, force);
        }

        /// <summary>
        /// Writes to the debug channel named after this class, RenderBossUI.
        /// </summary>
        private void LogDebug(string txt) {
            this.log.add(txt, Logger.GetDebugChannel(typeof(RenderBossUI).Name), false);
        }

        private void Form1_Load(object sender, EventArgs e) {

            showCurrentOrInitialThreadButtonPanel(false);

            // Runs before the window first appears. The size is set to 1280 by 800 on every load,
            // replacing the designer size; then the first chart is shown and the layout is
            // recomputed without its subpanels.
            this.Size = new Size(1280, 800);
            swapChart(0);
            reflowWindow(subpanels: false);

        }

        private void RenderBossForm_Shown(object sender, EventArgs e) {

            //Remove log and test tab pages
            mainTabs.TabPages.Remove(rbLogTab);
            // The log and dev test pages are taken out of the tab control so they are not shown as
            // tabs; removing a page does not dispose it or its controls.
            mainTabs.TabPages.Remove(devTestsTab);
            
            // The tray icon is prepared before the optional sendToTray call a few lines below.
            initTrayIcon();
            setStopButtonsEnabled(false);
            // The title reads the app name, its version and the machine name in parentheses.
            this.Text = RenderBoss.Info.Name + " " + RenderBoss.Info.Version + " (" + Environment.MachineName + ")";

            // Clearing busy lets any applySettings call already waiting proceed and lets
            // toggleAutoStart run. It happens before boss.initializeUI, so settings applied from
            // the UI thread during that call run at once instead of waiting.
            setBusy(false);
            if (boss.settings.startOnTray || parametricStartOnTray) sendToTray("");

            //Initialization UI data
            
            boss.initializeUI();

            this.allLoaded = true;
        }

        /// <summary>
        /// "Full Close" of the app.
        /// </summary>
        public void close()
        {
            // Only the multi-machine assistant window is closed here; with none open, the method
            // returns at once. Clearing the static reference lets a later request create a new
            // one.
            if (multiMachineAssistantForm == null) return; //Nothing to close

            multiMachineAssistantForm.Close();
            multiMachineAssistantForm = null;
        }

        #region Update UI

        #region Work Folder Methods

        internal void setWorkFolderCheckStatus(bool on) {
            // Updates the checkbox without showing any status or tray message.
            setWorkFolderCheckStatus(on, null, null, null);
        }

        internal void setWorkFolderCheckStatus(bool on, string msg, string trayMsg = null, string trayTitle = null) {
            // Invoke runs the update on the window thread and blocks the caller until it is done.
            // Only the two exception types caught below are absorbed; any other exception from the
            // delegate reaches the caller.
            try {
                this.Invoke(new MethodInvoker(delegate {
                    // The main checkbox and the tray menu item are set together so both show the
                    // same state, and the checkbox text follows it.
                    workFolderCheck.Checked = on;
                    trayActive.Checked = on;

                    if (on) workFolderCheck.Text = "Auto-Start On";
                    else workFolderCheck.Text = "Auto-Start Off";

                    if (msg != null) setStatusLabel(msg, 235, nameof(setWorkFolderCheckStatus));
                    // The status message and the tray balloon are shown only when their text is
                    // given; the balloon is requested with a 30000 ms timeout and no click action.
                    if (trayMsg != null) trayMessage(trayMsg, trayTitle, ToolTipIcon.Info, 30000, null);
                }));
            } catch (InvalidOperationException) {
                //Window already closed
            } catch (InvalidAsynchronousStateException) {
                //Window already closed
            }
        }

        #endregion

        #region Status label methods

        public string getStatusLabelText()
        {
            // Reads the label directly, without Invoke.
            return statusLabel.Text;
        }

        #endregion

        #region Temp frames info

        public void setTempFramesSizeLabel(string text, [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            try
            {
                // Skips the update while the window has no handle, before it is created or after
                // it is destroyed, since Invoke needs one.
                if (IsHandleCreated)
                    this.Invoke(new MethodInvoker(delegate
                    {
                        this.tempFramesInfoLabel.Text = text;
                    }));
            }
            catch (Exception e)
            {
                // Any failure is logged with the text that was being set instead of reaching the
                // caller.
                Logger.LogError(e, "Setting temp frames size label to '" + text + "'", true, false);
            }
        }

        #endregion

        #endregion
    }
}
