/*
 * Edits the application's settings through a tabbed dialog tied to one RenderBoss instance. The
 * constructor reads the run-on-startup flag from the registry, then copies boss.settings into the
 * controls through updateUIFromSettings. OK runs setSettingsToUI, which pushes every control back
 * through boss's update methods or straight into boss.settings, then saves and disposes the form.
 * Cancel only disposes, but a few handlers act as soon as their control changes: write method,
 * forced audio, AE folder browse and render-only node. The Advanced tab is removed on load and
 * comes back only when the post-render arguments box is left holding the active license's email.
 */
using QuaviBex;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RenderBoss
{
    /// <summary>
    /// Two methods carry every value. updateUIFromSettings fills the controls from a Settings
    /// object, and setSettingsToUI walks the controls back into boss.settings, partly through small
    /// updateSettings_ helpers that each cover a related set of controls. Between those two passes
    /// the controls are the working copy, so typed edits exist only in them. Several CheckedChanged
    /// handlers also fire while updateUIFromSettings runs, whenever a box's state actually changes.
    /// Two of them test Focused so that a load does not raise their prompts. Every handler reaches
    /// the application through the single boss field. Because close disposes the form, an instance
    /// serves one opening of the dialog.
    /// </summary>
    public class OptionsWindow : Form
    {
        /// <summary>
        /// Owner of every setting this window reads and writes; all handlers go through it.
        /// </summary>
        private RenderBoss boss = null;

        private GroupBox groupBox15;
        /// <summary>
        /// Its Enabled state follows shareCrashReportsCheck, and what gets stored is the selected
        /// index, not the visible text.
        /// </summary>
        private ComboBox crashReportCombo;
        private Button dataPolicyButton;
        private CheckBox shareTelemetryCheck;
        private GroupBox groupBox8;
        /// <summary>
        /// Sent together with the AE path on OK, and also whenever the browse button picks a
        /// folder, using its state at that moment.
        /// </summary>
        private CheckBox tryManualAEFolderFirst;
        private Button aeInstallationBrowseButton;
        /// <summary>
        /// Holds either a folder path or the literal "(auto)" placeholder, and that placeholder
        /// text is passed to boss unchanged.
        /// </summary>
        private TextBox aeInstallationText;
        private GroupBox groupBox9;
        /// <summary>
        /// Its SelectedIndex is the number handed to boss.setCleanupPolicy, so the item order fixes
        /// what each stored policy value means.
        /// </summary>
        private ComboBox cleanupCombo;
        private GroupBox groupBox4;
        private CheckBox minimizeToTrayCheck;
        private CheckBox closeToTrayCheck;
        private CheckBox runOnStartupCheck;
        private CheckBox startOnTrayCheck;
        private CheckBox autoUpdateCheck;
        private Button defaultButton;
        private GroupBox groupBox5;
        private CheckBox acceptUpdates;
        private CheckBox acceptSettingsCheck;
        private CheckBox acceptSystemCommandsCheck;
        private CheckBox acceptActionsCheck;
        private CheckBox acceptNotificationsCheck;
        private CheckBox generateReportsCheck;
        private Button reportsFolderBrowseButton;
        /// <summary>
        /// Disabled unless customReportsCheck is checked, yet its text is sent to boss on OK either
        /// way.
        /// </summary>
        private TextBox reportFolderText;
        private CheckBox customReportsCheck;
        private GroupBox groupBox11;
        private ContextMenuStrip contextMenuStrip1;
        private CheckBox shareCrashReportsCheck;
        private Button okButton;
        private Button cancelButton;
        private GroupBox groupBox1;
        /// <summary>
        /// The designer lists Stable and Beta; a stored track name that is neither is appended on
        /// load and stays in the list while the form lives.
        /// </summary>
        private ComboBox releaseTrackCombo;
        private CheckBox playSoundsCheck;
        private Label label1;
        private GroupBox groupBox2;
        private Button browseExecuteAfterRender;
        private TextBox executeAfterRenderText;
        private Label label5;
        /// <summary>
        /// Holds the argument string for the post-render program and also serves as the entry box
        /// for the Advanced unlock.
        /// </summary>
        private TextBox exeAfterRenderArgs;
        private Button button2;
        /// <summary>
        /// Hidden by the designer, so even with its tab present it shows nothing until
        /// ExeAfterRenderArgs_Leave sets Visible.
        /// </summary>
        private GroupBox writeMethodPanel;
        /// <summary>
        /// Each entry's index is stored as preferredMachineWriteMethod, e.g. picking "2. Tmp File"
        /// stores 2.
        /// </summary>
        private ComboBox writeMethodCombo;
        private CheckBox checkMissingFramesCheck;
        private CheckBox swapThreadOnMissingThreads;
        private Label label6;
        private Label label9;
        private ComboBox forceOutputAudioDropdown;
        private TabControl tabControl;
        private TabPage tab_general;
        private TabPage tab_renders;
        private GroupBox groupBox6;
        private Button pushbulletTest_button;
        private Label label2;
        private TextBox pushbulletToken_text;
        private GroupBox groupBox3;
        private TabPage tab_advanced;
        private Button pushbulletHelp_button;
        private GroupBox groupBox14;
        private Button resetWorkFolderButton;
        /// <summary>
        /// Editable combo whose item list is the recent-folder history and whose Text is the chosen
        /// work folder, which need not appear in the list.
        /// </summary>
        private ComboBox workFolderCombo;
        private Button browseButton;
        private Button clearRecentWorkFoldersButton;
        /// <summary>
        /// Starts unchecked in the designer, so Local Server is the initial choice until settings
        /// load.
        /// </summary>
        private RadioButton workFolderIsSyncedFolderRadio;
        private RadioButton workFolderIsLocalServerRadio;
        private CheckBox renderAsRenderOnlyNodeCheck;
        /// <summary>
        /// Its index is stored as pushbulletOption, so reordering the items would change the
        /// meaning of values already saved.
        /// </summary>
        private ComboBox pushbulletDropdown;
        private CheckBox removeSuccessfulJobsCheck;
        private GroupBox groupBox7;
        private Label label3;
        private CheckBox useIOCommCheck;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The controls exist only after InitializeComponent, so the registry read and the UI fill
        /// must come after it.
        /// </summary>
        public OptionsWindow(RenderBoss boss)
        {
            if (boss == null)
                return;

            // Stored before the controls exist, so every handler and update method can use it.
            this.boss = boss;

            InitializeComponent();
			
            // Takes the flag from the registry rather than the stored value, so the checkbox shows
            // whether the app really starts with Windows.
            boss.settings.runOnStartup = boss.settings.isAppOnStartup_Registry();

            // Baseline choice for the crash combo; updateUIFromSettings overwrites it with index 0
            // or 1 straight after.
            crashReportCombo.SelectedIndex = 0;

            // The result is not checked here; on a false return the form still opens.
            updateUIFromSettings(boss.settings);
        }

        /// <summary>
        /// Do not react to any UI change events while busy.
        /// </summary>
        private bool busy = false;
        private void setBusy(bool isBusy)
        {
        }
        /// <summary>
        /// Rebuilds the recent-folder list in the order given and then sets the text. The text may
        /// name a folder that is not in the list, and an empty array leaves the list empty.
        /// </summary>
        internal void setWorkFolderComboData(string text, string[] recents)
        {
            setBusy(true);
            // Clearing first means a second call does not duplicate entries, while duplicates
            // inside recents are kept as given.
            workFolderCombo.Items.Clear();
            foreach (string s in recents)
                workFolderCombo.Items.Add(s);
            workFolderCombo.Text = text;
            setBusy(false);
        }

        /// <summary>
        /// Tags each log entry with this form's type name so entries can be traced to the dialog.
        /// </summary>
        private void Log(string text)
        {
            Logger.Add(text, this.GetType().ToString());
        }

        /// <summary>
        /// Apply current settings to the UI
        /// </summary>
        /// <param name="settings"></param>
        internal bool updateUIFromSettings(Settings settings)
        {
            // Returns false when there is nothing to apply, and also when any control assignment
            // throws, so callers can tell whether the UI now matches the settings.
            if (settings == null)
                return false;

            try
            {
                setBusy(true);
                // The list order becomes the dropdown order, and setSettingsToUI reads the items
                // back in that same order on save.
                setWorkFolderComboData(settings.workfolder, settings.recentWorkFolders.ToArray());
                // The combo is a DropDownList, so setting Text only selects an existing item;
                // adding an unknown track first lets a stored value such as a third track name
                // still show.
                if (!releaseTrackCombo.Items.Contains(settings.releaseTrack))
                    releaseTrackCombo.Items.Add(settings.releaseTrack);
                releaseTrackCombo.Text                      = settings.releaseTrack;
                // A null path shows as an empty box, which setSettingsToUI later writes back as an
                // empty string rather than null.
                executeAfterRenderText.Text = settings.executeAfterRender;
                exeAfterRenderArgs.Text = settings.executeAfterRenderArgs;
                // These lines read boss.settings rather than the argument; both callers in this
                // file pass boss.settings, so they refer to the same object.
                workFolderIsSyncedFolderRadio.Checked = boss.settings.workFolderIsSyncedFolder;
                workFolderIsLocalServerRadio.Checked = !boss.settings.workFolderIsSyncedFolder;
                useIOCommCheck.Checked = boss.settings.useIOCommOnly;
                renderAsRenderOnlyNodeCheck.Checked = boss.settings.renderAsRenderOnlyNode;
                checkMissingFramesCheck.Checked = boss.settings.checkForMissingFrames;
                removeSuccessfulJobsCheck.Checked = boss.settings.removeSuccessfulJobs;

                generateReportsCheck.Checked                = settings.generateReports;
				// A change of state here raises CustomReportsCheck_CheckedChanged, which already
				// syncs the box and button Enabled flags.
				customReportsCheck.Checked                  = settings.useCustomReportsFolder;
				// Shows the folder reports will really use, not the custom path alone; editing
				// stays disabled unless a custom folder is chosen.
				reportFolderText.Text                       = settings.getActiveReportFolder();
                // Set again explicitly because CheckedChanged does not fire when the value is
                // unchanged, e.g. when false is loaded onto an already unchecked box.
                reportFolderText.Enabled = settings.useCustomReportsFolder;
                reportsFolderBrowseButton.Enabled           = reportFolderText.Enabled;
                swapThreadOnMissingThreads.Checked = settings.swapThreadOnMissingFrames;
                shareTelemetryCheck.Checked                 = settings.shareTelemetry;
                shareCrashReportsCheck.Checked              = settings.shareCrashReports;
                // Index 1 is "Send anonymously" and index 0 is "Notify me when it's fixed";
                // updateSettings_autoReports uses the same mapping in reverse.
                if (settings.anonymousCrashReports)
                    crashReportCombo.SelectedIndex = 1;
                else
                    crashReportCombo.SelectedIndex = 0;
                minimizeToTrayCheck.Checked                 = settings.minimizeToTray;
                // The constructor has already replaced runOnStartup with the registry value, so
                // this box shows the registry state, not the saved file's.
                runOnStartupCheck.Checked                   = settings.runOnStartup;
                startOnTrayCheck.Checked                    = settings.startOnTray;
                closeToTrayCheck.Checked                    = settings.closeToTray;
                playSoundsCheck.Checked                     = settings.playSounds;
                // The policy is a plain index into the six entries, e.g. 2 selects "Keep if render
                // has errors". A value outside 0–5 throws, the catch returns false, and every
                // control below keeps its old value.
                cleanupCombo.SelectedIndex                  = settings.cleanupPolicy;
                // Null assigned to Text reads back as empty, so the blank check below also covers
                // a null path.
                aeInstallationText.Text                     = settings.aeInstallationPath;
                // A blank path is shown as the "(auto)" placeholder; the Enter and Leave handlers
                // swap it in and out while the box is edited.
                if (aeInstallationText.Text.Trim().Length==0)
                    aeInstallationText.Text = "(auto)";
                tryManualAEFolderFirst.Checked              = settings.forceAeVersionPath;
                acceptActionsCheck.Checked                  = settings.acceptRemoteActions;
                acceptNotificationsCheck.Checked            = settings.acceptRemoteNotifications;
                acceptSettingsCheck.Checked                 = settings.acceptSettings;
                acceptSystemCommandsCheck.Checked           = settings.acceptSystemCommands;
                autoUpdateCheck.Checked                     = settings.autoUpdate;
                acceptUpdates.Checked                       = settings.acceptUpdates;
                pushbulletToken_text.Text                   = settings.pushbulletToken;
                // 0 is Off, 1 notifies once all jobs finish, and 2 notifies after each job.
                pushbulletDropdown.SelectedIndex            = settings.pushbulletOption;
                setBusy(false);

                Log("Settings applied");
                return true;
            }
            catch (Exception err)
            {
                // Assignments made before the throw stay in place, so the form is left partly
                // filled.
                Logger.Add(err, "Settings not applied");
                return false;
            }
        }
        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Discards edits held only in controls; it does not undo values that handlers already
            // wrote into boss.settings.
            close();
        }

        /// <summary>
        /// Show more info about the telemetry and crash data
        /// </summary>
        private static void showDataInfo(string bookmark = "")
        {
            // The optional bookmark, such as "#telemetry", is appended to the page address to jump
            // to a section.
            IO.OpenWithSystem(WebTools.WebAddress("https://helpdesk.example/604452-What-data-do-you-collect" + bookmark));
        }
        private void DataPolicyButton_Click(object sender, EventArgs e)
        {
            showDataInfo();
        }
        /// <summary>
        /// Nine flags go through boss in one call, while the release track and the sound flag are
        /// written straight into settings.
        /// </summary>
        private void updateSettings_MainOptions()
        {
            // The nine flags are positional, so their order must match the parameters of
            // updateSetting_MainOptions.
            boss.updateSetting_MainOptions(minimizeToTrayCheck.Checked, 
                                           closeToTrayCheck.Checked, 
                                           startOnTrayCheck.Checked, 
                                           acceptActionsCheck.Checked, 
                                           acceptNotificationsCheck.Checked, 
                                           acceptSettingsCheck.Checked, 
                                           acceptSystemCommandsCheck.Checked,
                                           acceptUpdates.Checked,
                                           autoUpdateCheck.Checked);
            // Text of a drop-down list, so it is always one of its items, including a track
            // appended on load.
            boss.settings.releaseTrack = releaseTrackCombo.Text;
            boss.settings.playSounds = playSoundsCheck.Checked;
        }
        private void updateSettings_Reports()
        {
            // Skips the push while busy is set, so reports settings are not sent while the UI is
            // being filled.
            if (busy)
                return;
            // The folder text is passed even when custom folders are off; in that case it is the
            // folder getActiveReportFolder returned on load.
            boss.updateSetting_ReportSettings(generateReportsCheck.Checked,
                                              customReportsCheck.Checked,
                                              reportFolderText.Text);
        }
        private void updateSettings_aeInstallation()
        {
            // A cleared box is stored as "(auto)", so this path never hands an empty string to
            // boss.
            if (aeInstallationText.Text.Trim().Length==0)
                aeInstallationText.Text = "(auto)";
            // Same call the AE browse handler makes, so typed and browsed paths end up stored the
            // same way.
            boss.updateSetting_AeInstallationSettings(aeInstallationText.Text,
                                                      tryManualAEFolderFirst.Checked);
        }

        /// <summary>
        /// These three values go straight into settings with no boss call.
        /// </summary>
        private void updateSettings_autoReports()
        {
            boss.settings.shareTelemetry     = shareTelemetryCheck.Checked;
            boss.settings.shareCrashReports  = shareCrashReportsCheck.Checked;
            // Anonymous only when the second entry is chosen; any other index, including -1,
            // stores false.
            boss.settings.anonymousCrashReports = (crashReportCombo.SelectedIndex == 1);
        }
        private void updateSettings_pushbullet()
        {
            boss.settings.pushbulletToken = pushbulletToken_text.Text;
            // Stores -1 if nothing is selected, which happens when loading failed before the
            // dropdown was set.
            boss.settings.pushbulletOption = pushbulletDropdown.SelectedIndex;
        }
        private void TelemetryDataCheck_CheckedChanged(object sender, EventArgs e)
        {
            // Wired only to shareTelemetryCheck in InitializeComponent, so the cast holds.
            CheckBox cb = (CheckBox)sender;

            // Programmatic changes, such as those from updateUIFromSettings, arrive without focus
            // and are ignored; only a user click can bring up the prompt.
            if (!cb.Focused)
                return;

            // OK opens the telemetry section and re-checks the box; Cancel lets the opt-out stand.
            // Re-checking raises this handler again, but the box is then checked, so no second
            // prompt appears.
            if (!cb.Checked)
                if (RenderBossUI.MsgBox("Telemetry Data is always anonymous, and it helps us dramatically to improve the performance of your renders.\n\nBefore you disable it, would you like to know more about how your data is gathered and used?", 
                                        "Render Boss", 
                                        MessageBoxButtons.OKCancel, 
                                        MessageBoxIcon.Information, 
                                        MessageBoxDefaultButton.Button1) == DialogResult.OK)
                {
                    showDataInfo("#telemetry");
                    cb.Checked = true;
                }
        }
        /// <summary>
        /// Handles shareCrashReportsCheck, the only control wired to it.
        /// </summary>
        private void CheckBox1_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cb = (CheckBox)sender;

            // This runs before the focus check, so loading settings also greys out the combo
            // whenever crash reports are off.
            crashReportCombo.Enabled = cb.Checked;

            if (!cb.Focused)
                return;

            // Works the same way as the telemetry prompt, but for the crash-report section.
            if (!cb.Checked)
                if (RenderBossUI.MsgBox("Crash Reports only include technical information, and it helps us tremendously to find and patch new bugs and issues.\n\nBefore you disable it, would you like to know more about how your data is gathered and used?", 
                                        "Render Boss", 
                                        MessageBoxButtons.OKCancel, 
                                        MessageBoxIcon.Information, 
                                        MessageBoxDefaultButton.Button1) == DialogResult.OK)
                {
                    showDataInfo("#crashreports");
                    cb.Checked = true;
                }
        }
        /// <summary>
        /// Copies the controls into boss.settings. The recent-folder list is rebuilt in combo order
        /// before the selected folder is set, and it stays empty if "Clear List" was used.
        /// </summary>
        private void setSettingsToUI()
        {
            // Refresh Recent Work Folders
            boss.settings.recentWorkFolders.Clear();
            // Each item is re-added through boss after the list was emptied, so the saved history
            // comes only from what the combo holds now.
            for (int i = 0; i < workFolderCombo.Items.Count; i++)
                boss.addToRecentWorkFolders(workFolderCombo.Items[i].ToString());

            // Updated selected work folder
            boss.setWorkFolder(workFolderCombo.Text);
            
            // Writes the run-on-startup choice through boss, the counterpart of the registry read
            // in the constructor.
            boss.updateSetting_RunOnStartup(runOnStartupCheck.Checked);
            // Each of these helpers is called only from here.
            updateSettings_MainOptions();
            updateSettings_Reports();
            updateSettings_aeInstallation();
            updateSettings_autoReports();
            updateSettings_pushbullet();
            // The second argument is passed as true; the policy index matches the combo order
            // described in updateUIFromSettings.
            boss.setCleanupPolicy(cleanupCombo.SelectedIndex, true);
            // Written directly. The checkbox lives on the Advanced tab and still holds its loaded
            // value when that tab was never shown.
            boss.settings.swapThreadOnMissingFrames = swapThreadOnMissingThreads.Checked;
            // Only the synced radio is read; the two radios share a container, so local server is
            // its opposite.
            boss.settings.workFolderIsSyncedFolder = workFolderIsSyncedFolderRadio.Checked;
            boss.settings.useIOCommOnly = useIOCommCheck.Checked;
            // Path and arguments are saved as typed, with no check that the file exists.
            boss.settings.executeAfterRender = executeAfterRenderText.Text;
            boss.settings.executeAfterRenderArgs = exeAfterRenderArgs.Text;
            boss.settings.checkForMissingFrames = checkMissingFramesCheck.Checked;
            // The render-node file was already placed or removed by the checkbox handler; this
            // only records the flag.
            boss.settings.renderAsRenderOnlyNode = renderAsRenderOnlyNodeCheck.Checked;
            boss.settings.removeSuccessfulJobs = removeSuccessfulJobsCheck.Checked;
        }
        private void OkButton_Click(object sender, EventArgs e)
        {
            // Runs before save, since save writes whatever boss.settings holds at that moment.
            setSettingsToUI();
            // Settings reach disk only here; Restore Defaults and handler writes stay in memory
            // until OK is pressed.
            boss.settings.save();
            // close disposes the form, so no control may be read after this line.
            close();
        }

        /// <summary>
        /// Shared by OK and Cancel; a disposed form cannot be shown again, so a new OptionsWindow
        /// is needed for each opening.
        /// </summary>
        private void close()
        {
            // Disposing closes the window as well; the main UI, if one exists, is then brought
            // forward.
            Dispose();
            RenderBoss.UI?.BringToFront();
        }

        private void ClearRecentWorkFoldersButton_Click(object sender, EventArgs e)
        {
            // Keeps the typed folder while dropping the list; boss.settings changes only when OK
            // rebuilds the recent list from the now empty combo.
            string v = workFolderCombo.Text;
            workFolderCombo.Items.Clear();
            workFolderCombo.Text = v;
        }
        private void ResetWorkFolderButton_Click(object sender, EventArgs e)
        {
            // Puts both the folder and the folder type back to their defaults; nothing is stored
            // until OK.
            workFolderIsLocalServerRadio.Checked = true;
            // DefaultWorkFolder is a directory object, and its full path is what the combo shows.
            workFolderCombo.Text = Settings.DefaultWorkFolder.FullName;
        }
        /// <summary>
        /// Restores the placeholder when the box is left empty or holding only spaces, matching the
        /// rule used on load.
        /// </summary>
        private void AeInstallationText_Leave(object sender, EventArgs e)
        {
            if (aeInstallationText.Text.Trim().Length == 0)
                aeInstallationText.Text = "(auto)";
        }
        private void AeInstallationText_Enter(object sender, EventArgs e)
        {
            // Clears the placeholder on entry so the user starts typing into an empty box.
            if (aeInstallationText.Text.Trim()=="(auto)")
                aeInstallationText.Text = "";
        }
        private void AeInstallationBrowseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fd = new FolderBrowserDialog())
            {
                // Starts from the current text if it is a real directory, which "(auto)" is not.
                // Otherwise it tries Program Files plus "Adobe\", and then Program Files itself.
                string initDir = aeInstallationText.Text;
                if (!Directory.Exists(initDir))
                    initDir = IO.GetProgramFilesFolder() + @"Adobe\";
                if (!Directory.Exists(initDir))
                    initDir = IO.GetProgramFilesFolder();
                fd.SelectedPath = initDir;
                DialogResult result = fd.ShowDialog();
                // Cancel or a blank selection leaves both the box and boss untouched.
                if (result == DialogResult.OK && !string.IsNullOrWhiteSpace(fd.SelectedPath))
                {
                    aeInstallationText.Text = fd.SelectedPath;
                    // Applied to boss at once, unlike typed edits, which wait for OK.
                    boss.updateSetting_AeInstallationSettings(aeInstallationText.Text, tryManualAEFolderFirst.Checked);
                }
            }
        }
		private void ReportsFolderBrowseButton_Click(object sender, EventArgs e)
		{
            using (FolderBrowserDialog fd = new FolderBrowserDialog())
            {
                // Starts from the box text, which on load is the folder reports really use.
                fd.SelectedPath = reportFolderText.Text;
                DialogResult result = fd.ShowDialog();
                if (result == DialogResult.OK && !string.IsNullOrWhiteSpace(fd.SelectedPath))
                {
                    string path = fd.SelectedPath;
                    try
                    {
                        // A path that fails normalisation is logged, and the box keeps its
                        // previous text.
                        reportFolderText.Text = IO.NormalizeDir(path, '|');
                    }
                    catch (Exception err)
                    {
                        Logger.Add(err, "Setting Custom Folder (" + path + ")");
                    }
                }
            }
        }
		private void CustomReportsCheck_CheckedChanged(object sender, EventArgs e)
		{
			// The text box and its browse button are always enabled together.
			reportFolderText.Enabled            = customReportsCheck.Checked;
			reportsFolderBrowseButton.Enabled   = reportFolderText.Enabled;
		}
        private void DefaultButton_Click(object sender, EventArgs e)
        {
            // Restoring defaults would otherwise replace the project's work folder, so the current
            // text is saved first and put back after the refresh.
            string before = workFolderCombo.Text;
            // Resets boss.settings in memory; the controls then show the defaults, and the file
            // changes only if OK is pressed.
            boss.settings.setDefaults();
            // Reloading raises the same handlers as the first load, including the render-node file
            // update when that box changes state.
            updateUIFromSettings(boss.settings);
            // Keep our project Work Folder based on selection
            workFolderCombo.Text = before;
        }
        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fd = new FolderBrowserDialog())
            {
                // Opens at the current combo text; the chosen folder replaces only the text, not
                // the recent list.
                fd.SelectedPath = workFolderCombo.Text;
                DialogResult result = fd.ShowDialog();
                if (result == DialogResult.OK && !string.IsNullOrWhiteSpace(fd.SelectedPath))
                {
                    string path = fd.SelectedPath;
                    try
                    {
                        // Same normalisation and error handling as the reports folder browse.
                        workFolderCombo.Text = IO.NormalizeDir(path, '|');
                    }
                    catch (Exception err)
                    {
                        Logger.Add(err, "Browsing to Work Folder (" + path + ")");
                    }
                }
            }
        }

		
        private void Button2_Click(object sender, EventArgs e)
        {
            // Runs the program once with the current unsaved fields so the user can try them; a
            // blank path does nothing, and any launch error is logged instead of shown.
            string EXEpath = executeAfterRenderText.Text;
            string args = exeAfterRenderArgs.Text;
            if (!string.IsNullOrWhiteSpace(EXEpath))
            {
                try
                {
                    // Disposing the Process object releases only its handle; the started program
                    // keeps running.
                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = EXEpath;
                        // Blank arguments are skipped, so whitespace-only text never reaches the
                        // program.
                        if (!string.IsNullOrWhiteSpace(args))
                            p.StartInfo.Arguments = args;
                        p.Start();
                    }
                }
                catch (Exception err)
                {
                    Logger.LogError(err, "Post-Render Action (TEST BUTTON)");
                }
            }
        }

        private void ExeAfterRenderArgs_Leave(object sender, EventArgs e)
        {
            // When the box is left holding the active license's email (case ignored), the Advanced
            // tab and its panel are revealed and the box is cleared so the email is not saved as
            // arguments.
            License activeLicense = boss?.getActiveLicense();
            if (activeLicense != null && activeLicense.email.Equals(exeAfterRenderArgs.Text, StringComparison.OrdinalIgnoreCase))
            {
                // The check keeps the tab from being added twice when the unlock happens again.
                if (!tabControl.Contains(tab_advanced))
                    tabControl.TabPages.Add(tab_advanced);
                // Adding the tab alone would show an empty page, because the designer leaves this
                // panel hidden.
                writeMethodPanel.Visible = true;
                exeAfterRenderArgs.Text = string.Empty;

                // Selecting the stored method below raises WriteMethodCombo_SelectedIndexChanged,
                // which logs it and writes the same value back.
                Settings settings = boss?.settings;
                if (settings != null)
                    writeMethodCombo.SelectedIndex = settings.preferredMachineWriteMethod;
            }
        }

        private void WriteMethodCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The entry is tagged with RenderMachine's type name rather than this form's, unlike
            // Log.
            Logger.Add("-------  Preferred Writing Method Changed to " + writeMethodCombo.SelectedIndex.ToString(), typeof(RenderMachine).Name);
            // Takes effect at once; OK and Cancel do not touch this value.
            boss.settings.preferredMachineWriteMethod = writeMethodCombo.SelectedIndex;
        }

        private void ForceOutputAudioDropdown_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Entry i maps to a stored value, e.g. index 2 ("On") stores "On". Index 0 ("Don't
            // Force") stores null.
            string[] forcingOptions = { null, "Auto", "On", "Off" };
            // The array is indexed directly, so its order must match the four dropdown entries.
            boss.settings.forceCompAudio = forcingOptions[forceOutputAudioDropdown.SelectedIndex];
        }

        private void OptionsWindow_Load(object sender, EventArgs e)
        {
            // The tab object stays in its field after removal, so the email unlock can add it
            // back.
            tabControl.TabPages.Remove(tab_advanced);
        }

        private void pushbulletHelp_button_Click(object sender, EventArgs e)
        {
            WebTools.OpenLink("Pushbullet");
        }

        private void browseExecuteAfterRender_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                // Only a confirmed, non-blank choice replaces the path; arguments are left
                // unchanged.
                DialogResult result = ofd.ShowDialog();
                if (result == DialogResult.OK && !string.IsNullOrWhiteSpace(ofd.FileName))
                {
                    executeAfterRenderText.Text = ofd.FileName;
                }
            }
        }

        private void tab_renders_Click(object sender, EventArgs e)
        {
        }

        private void renderAsRenderOnlyNodeCheck_CheckedChanged(object sender, EventArgs e)
        {
            // There is no focus guard here, so the file is also placed or removed when
            // updateUIFromSettings changes the box's state while loading.
            AdobeTools.PlaceAERenderNodeFile(renderAsRenderOnlyNodeCheck.Checked);
        }

        private void pushbulletTest_button_Click(object sender, EventArgs e)
        {
            // Uses the token already stored in settings, not the text box, so a newly typed token
            // is tested only after OK.
            WebTools.SendPushbulletPush("Render Boss", "This is a test of a mobile notification from Render Boss", boss.settings.pushbulletToken);
        }

        protected override void Dispose(bool disposing)
        {
            // Frees the components container, which owns the context menu strip, before the base
            // form disposes.
            if (disposing && components != null)
                components.Dispose();
            // Base disposal runs whether or not disposing is true.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out every control and wires its events; layout is suspended while
        /// controls are added. OK is the form's accept button (Enter) and Cancel is its cancel
        /// button (Escape). Many checkboxes start checked here, but updateUIFromSettings replaces
        /// those values. The Advanced tab is added here and then removed again on Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.groupBox15 = new GroupBox();
            this.shareCrashReportsCheck = new CheckBox();
            this.crashReportCombo = new ComboBox();
            this.dataPolicyButton = new Button();
            this.shareTelemetryCheck = new CheckBox();
            this.groupBox8 = new GroupBox();
            this.tryManualAEFolderFirst = new CheckBox();
            this.aeInstallationBrowseButton = new Button();
            this.aeInstallationText = new TextBox();
            this.groupBox9 = new GroupBox();
            this.cleanupCombo = new ComboBox();
            this.groupBox4 = new GroupBox();
            this.playSoundsCheck = new CheckBox();
            this.minimizeToTrayCheck = new CheckBox();
            this.closeToTrayCheck = new CheckBox();
            this.runOnStartupCheck = new CheckBox();
            this.startOnTrayCheck = new CheckBox();
            this.checkMissingFramesCheck = new CheckBox();
            this.autoUpdateCheck = new CheckBox();
            this.defaultButton = new Button();
            this.groupBox5 = new GroupBox();
            this.acceptUpdates = new CheckBox();
            this.acceptSettingsCheck = new CheckBox();
            this.acceptSystemCommandsCheck = new CheckBox();
            this.acceptActionsCheck = new CheckBox();
            this.acceptNotificationsCheck = new CheckBox();
            this.generateReportsCheck = new CheckBox();
            this.reportsFolderBrowseButton = new Button();
            this.reportFolderText = new TextBox();
            this.customReportsCheck = new CheckBox();
            this.groupBox11 = new GroupBox();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.groupBox1 = new GroupBox();
            this.label1 = new Label();
            this.releaseTrackCombo = new ComboBox();
            this.groupBox2 = new GroupBox();
            this.button2 = new Button();
            this.label5 = new Label();
            this.exeAfterRenderArgs = new TextBox();
            this.browseExecuteAfterRender = new Button();
            this.executeAfterRenderText = new TextBox();
            this.writeMethodPanel = new GroupBox();
            this.label9 = new Label();
            this.forceOutputAudioDropdown = new ComboBox();
            this.swapThreadOnMissingThreads = new CheckBox();
            this.label6 = new Label();
            this.writeMethodCombo = new ComboBox();
            this.tabControl = new TabControl();
            this.tab_general = new TabPage();
            this.tab_renders = new TabPage();
            this.groupBox6 = new GroupBox();
            this.pushbulletDropdown = new ComboBox();
            this.pushbulletHelp_button = new Button();
            this.pushbulletTest_button = new Button();
            this.label2 = new Label();
            this.pushbulletToken_text = new TextBox();
            this.groupBox3 = new GroupBox();
            this.removeSuccessfulJobsCheck = new CheckBox();
            this.renderAsRenderOnlyNodeCheck = new CheckBox();
            this.groupBox14 = new GroupBox();
            this.workFolderIsSyncedFolderRadio = new RadioButton();
            this.workFolderIsLocalServerRadio = new RadioButton();
            this.resetWorkFolderButton = new Button();
            this.workFolderCombo = new ComboBox();
            this.browseButton = new Button();
            this.clearRecentWorkFoldersButton = new Button();
            this.tab_advanced = new TabPage();
            this.groupBox7 = new GroupBox();
            this.useIOCommCheck = new CheckBox();
            this.label3 = new Label();
            this.groupBox15.SuspendLayout();
            this.groupBox8.SuspendLayout();
            this.groupBox9.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.groupBox11.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.writeMethodPanel.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.tab_general.SuspendLayout();
            this.tab_renders.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox14.SuspendLayout();
            this.tab_advanced.SuspendLayout();
            this.groupBox7.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox15
            // 
            this.groupBox15.BackColor = Color.Transparent;
            this.groupBox15.Controls.Add(this.shareCrashReportsCheck);
            this.groupBox15.Controls.Add(this.crashReportCombo);
            this.groupBox15.Controls.Add(this.dataPolicyButton);
            this.groupBox15.Controls.Add(this.shareTelemetryCheck);
            this.groupBox15.FlatStyle = FlatStyle.Flat;
            this.groupBox15.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox15.ForeColor = Color.White;
            this.groupBox15.Location = new Point(7, 133);
            this.groupBox15.Margin = new Padding(3, 2, 3, 2);
            this.groupBox15.Name = "groupBox15";
            this.groupBox15.Padding = new Padding(3, 2, 3, 2);
            this.groupBox15.Size = new Size(270, 88);
            this.groupBox15.TabIndex = 70;
            this.groupBox15.TabStop = false;
            this.groupBox15.Text = "Automatic Reports";
            // 
            // shareCrashReportsCheck
            // 
            this.shareCrashReportsCheck.AutoSize = true;
            this.shareCrashReportsCheck.Checked = true;
            this.shareCrashReportsCheck.CheckState = CheckState.Checked;
            this.shareCrashReportsCheck.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.shareCrashReportsCheck.Location = new Point(9, 38);
            this.shareCrashReportsCheck.Margin = new Padding(3, 2, 3, 2);
            this.shareCrashReportsCheck.Name = "shareCrashReportsCheck";
            this.shareCrashReportsCheck.Size = new Size(115, 17);
            this.shareCrashReportsCheck.TabIndex = 75;
            this.shareCrashReportsCheck.Text = "Errors and Crashes";
            this.shareCrashReportsCheck.UseVisualStyleBackColor = true;
            this.shareCrashReportsCheck.CheckedChanged += new EventHandler(this.CheckBox1_CheckedChanged);
            // 
            // crashReportCombo
            // 
            this.crashReportCombo.BackColor = SystemColors.WindowFrame;
            this.crashReportCombo.DisplayMember = "2";
            this.crashReportCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.crashReportCombo.FlatStyle = FlatStyle.Flat;
            this.crashReportCombo.ForeColor = Color.White;
            this.crashReportCombo.FormattingEnabled = true;
            this.crashReportCombo.Items.AddRange(new object[] {
            "Notify me when it's fixed",
            "Send anonymously"});
            this.crashReportCombo.Location = new Point(9, 58);
            this.crashReportCombo.Name = "crashReportCombo";
            this.crashReportCombo.Size = new Size(170, 21);
            this.crashReportCombo.TabIndex = 73;
            // 
            // dataPolicyButton
            // 
            this.dataPolicyButton.BackColor = Color.FromArgb(54, 54, 54);
            this.dataPolicyButton.FlatStyle = FlatStyle.Flat;
            this.dataPolicyButton.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.dataPolicyButton.Location = new Point(151, 17);
            this.dataPolicyButton.Margin = new Padding(3, 2, 3, 2);
            this.dataPolicyButton.Name = "dataPolicyButton";
            this.dataPolicyButton.Size = new Size(97, 24);
            this.dataPolicyButton.TabIndex = 71;
            this.dataPolicyButton.Text = "Our data policy";
            this.dataPolicyButton.UseVisualStyleBackColor = false;
            this.dataPolicyButton.Click += new EventHandler(this.DataPolicyButton_Click);
            // 
            // shareTelemetryCheck
            // 
            this.shareTelemetryCheck.AutoSize = true;
            this.shareTelemetryCheck.Checked = true;
            this.shareTelemetryCheck.CheckState = CheckState.Checked;
            this.shareTelemetryCheck.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.shareTelemetryCheck.Location = new Point(9, 19);
            this.shareTelemetryCheck.Margin = new Padding(3, 2, 3, 2);
            this.shareTelemetryCheck.Name = "shareTelemetryCheck";
            this.shareTelemetryCheck.Size = new Size(72, 17);
            this.shareTelemetryCheck.TabIndex = 72;
            this.shareTelemetryCheck.Text = "Telemetry";
            this.shareTelemetryCheck.UseVisualStyleBackColor = true;
            this.shareTelemetryCheck.CheckedChanged += new EventHandler(this.TelemetryDataCheck_CheckedChanged);
            // 
            // groupBox8
            // 
            this.groupBox8.Controls.Add(this.tryManualAEFolderFirst);
            this.groupBox8.Controls.Add(this.aeInstallationBrowseButton);
            this.groupBox8.Controls.Add(this.aeInstallationText);
            this.groupBox8.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox8.ForeColor = Color.FromArgb(250, 250, 250);
            this.groupBox8.Location = new Point(6, 250);
            this.groupBox8.Margin = new Padding(3, 2, 3, 2);
            this.groupBox8.Name = "groupBox8";
            this.groupBox8.Padding = new Padding(3, 2, 3, 2);
            this.groupBox8.Size = new Size(253, 73);
            this.groupBox8.TabIndex = 28;
            this.groupBox8.TabStop = false;
            this.groupBox8.Text = "After Effects Installation:";
            // 
            // tryManualAEFolderFirst
            // 
            this.tryManualAEFolderFirst.AutoSize = true;
            this.tryManualAEFolderFirst.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.tryManualAEFolderFirst.Location = new Point(10, 44);
            this.tryManualAEFolderFirst.Margin = new Padding(3, 2, 3, 2);
            this.tryManualAEFolderFirst.Name = "tryManualAEFolderFirst";
            this.tryManualAEFolderFirst.Size = new Size(148, 17);
            this.tryManualAEFolderFirst.TabIndex = 64;
            this.tryManualAEFolderFirst.Text = "Always try this version first";
            this.tryManualAEFolderFirst.UseVisualStyleBackColor = true;
            // 
            // aeInstallationBrowseButton
            // 
            this.aeInstallationBrowseButton.BackColor = Color.FromArgb(54, 54, 54);
            this.aeInstallationBrowseButton.FlatStyle = FlatStyle.Flat;
            this.aeInstallationBrowseButton.Font = new Font("Trebuchet MS", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.aeInstallationBrowseButton.Location = new Point(215, 19);
            this.aeInstallationBrowseButton.Margin = new Padding(3, 2, 3, 2);
            this.aeInstallationBrowseButton.Name = "aeInstallationBrowseButton";
            this.aeInstallationBrowseButton.Size = new Size(30, 23);
            this.aeInstallationBrowseButton.TabIndex = 63;
            this.aeInstallationBrowseButton.Text = "...";
            this.aeInstallationBrowseButton.UseVisualStyleBackColor = false;
            this.aeInstallationBrowseButton.Click += new EventHandler(this.AeInstallationBrowseButton_Click);
            // 
            // aeInstallationText
            // 
            this.aeInstallationText.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.aeInstallationText.AutoCompleteSource = AutoCompleteSource.FileSystemDirectories;
            this.aeInstallationText.BackColor = Color.FromArgb(32, 32, 32);
            this.aeInstallationText.ForeColor = Color.FromArgb(250, 250, 250);
            this.aeInstallationText.Location = new Point(10, 20);
            this.aeInstallationText.Margin = new Padding(3, 2, 3, 2);
            this.aeInstallationText.Name = "aeInstallationText";
            this.aeInstallationText.Size = new Size(192, 20);
            this.aeInstallationText.TabIndex = 62;
            this.aeInstallationText.Text = "(auto)";
            this.aeInstallationText.Enter += new EventHandler(this.AeInstallationText_Enter);
            this.aeInstallationText.Leave += new EventHandler(this.AeInstallationText_Leave);
            // 
            // groupBox9
            // 
            this.groupBox9.Controls.Add(this.cleanupCombo);
            this.groupBox9.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox9.ForeColor = Color.FromArgb(250, 250, 250);
            this.groupBox9.Location = new Point(7, 194);
            this.groupBox9.Margin = new Padding(3, 2, 3, 2);
            this.groupBox9.Name = "groupBox9";
            this.groupBox9.Padding = new Padding(3, 2, 3, 2);
            this.groupBox9.Size = new Size(254, 50);
            this.groupBox9.TabIndex = 29;
            this.groupBox9.TabStop = false;
            this.groupBox9.Text = "Temp. File Policy (All machines):";
            // 
            // cleanupCombo
            // 
            this.cleanupCombo.BackColor = SystemColors.WindowFrame;
            this.cleanupCombo.DisplayMember = "2";
            this.cleanupCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cleanupCombo.FlatStyle = FlatStyle.Flat;
            this.cleanupCombo.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.cleanupCombo.ForeColor = Color.White;
            this.cleanupCombo.FormattingEnabled = true;
            this.cleanupCombo.Items.AddRange(new object[] {
            "Automatic",
            "Always Delete",
            "Keep if render has errors",
            "Archive Project Files",
            "Delete Temporary Frames Only",
            "Keep All (A lot of disk space)"});
            this.cleanupCombo.Location = new Point(10, 17);
            this.cleanupCombo.Name = "cleanupCombo";
            this.cleanupCombo.Size = new Size(235, 21);
            this.cleanupCombo.TabIndex = 61;
            // 
            // groupBox4
            // 
            this.groupBox4.BackColor = Color.Transparent;
            this.groupBox4.Controls.Add(this.playSoundsCheck);
            this.groupBox4.Controls.Add(this.minimizeToTrayCheck);
            this.groupBox4.Controls.Add(this.closeToTrayCheck);
            this.groupBox4.Controls.Add(this.runOnStartupCheck);
            this.groupBox4.Controls.Add(this.startOnTrayCheck);
            this.groupBox4.FlatStyle = FlatStyle.Flat;
            this.groupBox4.ForeColor = Color.FromArgb(200, 200, 200);
            this.groupBox4.Location = new Point(7, 5);
            this.groupBox4.Margin = new Padding(3, 2, 3, 2);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Padding = new Padding(3, 2, 3, 2);
            this.groupBox4.Size = new Size(145, 124);
            this.groupBox4.TabIndex = 23;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Preferences";
            // 
            // playSoundsCheck
            // 
            this.playSoundsCheck.AutoSize = true;
            this.playSoundsCheck.ForeColor = Color.White;
            this.playSoundsCheck.Location = new Point(11, 98);
            this.playSoundsCheck.Margin = new Padding(3, 2, 3, 2);
            this.playSoundsCheck.Name = "playSoundsCheck";
            this.playSoundsCheck.Size = new Size(85, 17);
            this.playSoundsCheck.TabIndex = 55;
            this.playSoundsCheck.Text = "Play Sounds";
            this.playSoundsCheck.UseVisualStyleBackColor = true;
            // 
            // minimizeToTrayCheck
            // 
            this.minimizeToTrayCheck.AutoSize = true;
            this.minimizeToTrayCheck.Checked = true;
            this.minimizeToTrayCheck.CheckState = CheckState.Checked;
            this.minimizeToTrayCheck.ForeColor = Color.White;
            this.minimizeToTrayCheck.Location = new Point(11, 18);
            this.minimizeToTrayCheck.Margin = new Padding(3, 2, 3, 2);
            this.minimizeToTrayCheck.Name = "minimizeToTrayCheck";
            this.minimizeToTrayCheck.Size = new Size(102, 17);
            this.minimizeToTrayCheck.TabIndex = 51;
            this.minimizeToTrayCheck.Text = "Minimize to Tray";
            this.minimizeToTrayCheck.UseVisualStyleBackColor = true;
            // 
            // closeToTrayCheck
            // 
            this.closeToTrayCheck.AutoSize = true;
            this.closeToTrayCheck.Checked = true;
            this.closeToTrayCheck.CheckState = CheckState.Checked;
            this.closeToTrayCheck.ForeColor = Color.White;
            this.closeToTrayCheck.Location = new Point(11, 58);
            this.closeToTrayCheck.Margin = new Padding(3, 2, 3, 2);
            this.closeToTrayCheck.Name = "closeToTrayCheck";
            this.closeToTrayCheck.Size = new Size(88, 17);
            this.closeToTrayCheck.TabIndex = 53;
            this.closeToTrayCheck.Text = "Close to Tray";
            this.closeToTrayCheck.UseVisualStyleBackColor = true;
            // 
            // runOnStartupCheck
            // 
            this.runOnStartupCheck.AutoSize = true;
            this.runOnStartupCheck.ForeColor = Color.White;
            this.runOnStartupCheck.Location = new Point(11, 78);
            this.runOnStartupCheck.Margin = new Padding(3, 2, 3, 2);
            this.runOnStartupCheck.Name = "runOnStartupCheck";
            this.runOnStartupCheck.Size = new Size(98, 17);
            this.runOnStartupCheck.TabIndex = 54;
            this.runOnStartupCheck.Text = "Run on Startup";
            this.runOnStartupCheck.UseVisualStyleBackColor = true;
            // 
            // startOnTrayCheck
            // 
            this.startOnTrayCheck.AutoSize = true;
            this.startOnTrayCheck.ForeColor = Color.White;
            this.startOnTrayCheck.Location = new Point(11, 38);
            this.startOnTrayCheck.Margin = new Padding(3, 2, 3, 2);
            this.startOnTrayCheck.Name = "startOnTrayCheck";
            this.startOnTrayCheck.Size = new Size(87, 17);
            this.startOnTrayCheck.TabIndex = 52;
            this.startOnTrayCheck.Text = "Start on Tray";
            this.startOnTrayCheck.UseVisualStyleBackColor = true;
            // 
            // checkMissingFramesCheck
            // 
            this.checkMissingFramesCheck.AutoSize = true;
            this.checkMissingFramesCheck.ForeColor = Color.White;
            this.checkMissingFramesCheck.Location = new Point(10, 44);
            this.checkMissingFramesCheck.Margin = new Padding(3, 2, 3, 2);
            this.checkMissingFramesCheck.Name = "checkMissingFramesCheck";
            this.checkMissingFramesCheck.Size = new Size(217, 17);
            this.checkMissingFramesCheck.TabIndex = 56;
            this.checkMissingFramesCheck.Text = "Automatically fix detected missing frames";
            this.checkMissingFramesCheck.UseVisualStyleBackColor = true;
            // 
            // autoUpdateCheck
            // 
            this.autoUpdateCheck.AutoSize = true;
            this.autoUpdateCheck.Checked = true;
            this.autoUpdateCheck.CheckState = CheckState.Checked;
            this.autoUpdateCheck.ForeColor = Color.White;
            this.autoUpdateCheck.Location = new Point(11, 17);
            this.autoUpdateCheck.Margin = new Padding(3, 2, 3, 2);
            this.autoUpdateCheck.Name = "autoUpdateCheck";
            this.autoUpdateCheck.Size = new Size(126, 17);
            this.autoUpdateCheck.TabIndex = 55;
            this.autoUpdateCheck.Text = "Update Automatically";
            this.autoUpdateCheck.UseVisualStyleBackColor = true;
            // 
            // defaultButton
            // 
            this.defaultButton.BackColor = Color.FromArgb(54, 54, 54);
            this.defaultButton.FlatStyle = FlatStyle.Flat;
            this.defaultButton.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.defaultButton.ForeColor = Color.White;
            this.defaultButton.Location = new Point(12, 408);
            this.defaultButton.Margin = new Padding(3, 2, 3, 2);
            this.defaultButton.Name = "defaultButton";
            this.defaultButton.Size = new Size(157, 32);
            this.defaultButton.TabIndex = 65;
            this.defaultButton.Text = "Restore Defaults";
            this.defaultButton.UseVisualStyleBackColor = false;
            this.defaultButton.Click += new EventHandler(this.DefaultButton_Click);
            // 
            // groupBox5
            // 
            this.groupBox5.BackColor = Color.Transparent;
            this.groupBox5.Controls.Add(this.acceptUpdates);
            this.groupBox5.Controls.Add(this.acceptSettingsCheck);
            this.groupBox5.Controls.Add(this.acceptSystemCommandsCheck);
            this.groupBox5.Controls.Add(this.acceptActionsCheck);
            this.groupBox5.Controls.Add(this.acceptNotificationsCheck);
            this.groupBox5.FlatStyle = FlatStyle.Flat;
            this.groupBox5.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox5.ForeColor = Color.White;
            this.groupBox5.Location = new Point(158, 5);
            this.groupBox5.Margin = new Padding(3, 2, 3, 2);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Padding = new Padding(3, 2, 3, 2);
            this.groupBox5.Size = new Size(119, 124);
            this.groupBox5.TabIndex = 22;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Accept Commands";
            // 
            // acceptUpdates
            // 
            this.acceptUpdates.AutoSize = true;
            this.acceptUpdates.Checked = true;
            this.acceptUpdates.CheckState = CheckState.Checked;
            this.acceptUpdates.Location = new Point(11, 98);
            this.acceptUpdates.Margin = new Padding(3, 2, 3, 2);
            this.acceptUpdates.Name = "acceptUpdates";
            this.acceptUpdates.Size = new Size(66, 17);
            this.acceptUpdates.TabIndex = 60;
            this.acceptUpdates.Text = "Updates";
            this.acceptUpdates.UseVisualStyleBackColor = true;
            // 
            // acceptSettingsCheck
            // 
            this.acceptSettingsCheck.AutoSize = true;
            this.acceptSettingsCheck.Checked = true;
            this.acceptSettingsCheck.CheckState = CheckState.Checked;
            this.acceptSettingsCheck.Location = new Point(11, 58);
            this.acceptSettingsCheck.Margin = new Padding(3, 2, 3, 2);
            this.acceptSettingsCheck.Name = "acceptSettingsCheck";
            this.acceptSettingsCheck.Size = new Size(64, 17);
            this.acceptSettingsCheck.TabIndex = 58;
            this.acceptSettingsCheck.Text = "Settings";
            this.acceptSettingsCheck.UseVisualStyleBackColor = true;
            // 
            // acceptSystemCommandsCheck
            // 
            this.acceptSystemCommandsCheck.AutoSize = true;
            this.acceptSystemCommandsCheck.Checked = true;
            this.acceptSystemCommandsCheck.CheckState = CheckState.Checked;
            this.acceptSystemCommandsCheck.Location = new Point(11, 78);
            this.acceptSystemCommandsCheck.Margin = new Padding(3, 2, 3, 2);
            this.acceptSystemCommandsCheck.Name = "acceptSystemCommandsCheck";
            this.acceptSystemCommandsCheck.Size = new Size(60, 17);
            this.acceptSystemCommandsCheck.TabIndex = 59;
            this.acceptSystemCommandsCheck.Text = "System";
            this.acceptSystemCommandsCheck.UseVisualStyleBackColor = true;
            // 
            // acceptActionsCheck
            // 
            this.acceptActionsCheck.AutoSize = true;
            this.acceptActionsCheck.Checked = true;
            this.acceptActionsCheck.CheckState = CheckState.Checked;
            this.acceptActionsCheck.Location = new Point(11, 18);
            this.acceptActionsCheck.Margin = new Padding(3, 2, 3, 2);
            this.acceptActionsCheck.Name = "acceptActionsCheck";
            this.acceptActionsCheck.Size = new Size(61, 17);
            this.acceptActionsCheck.TabIndex = 56;
            this.acceptActionsCheck.Text = "Actions";
            this.acceptActionsCheck.UseVisualStyleBackColor = true;
            // 
            // acceptNotificationsCheck
            // 
            this.acceptNotificationsCheck.AutoSize = true;
            this.acceptNotificationsCheck.Checked = true;
            this.acceptNotificationsCheck.CheckState = CheckState.Checked;
            this.acceptNotificationsCheck.Location = new Point(11, 38);
            this.acceptNotificationsCheck.Margin = new Padding(3, 2, 3, 2);
            this.acceptNotificationsCheck.Name = "acceptNotificationsCheck";
            this.acceptNotificationsCheck.Size = new Size(84, 17);
            this.acceptNotificationsCheck.TabIndex = 57;
            this.acceptNotificationsCheck.Text = "Notifications";
            this.acceptNotificationsCheck.UseVisualStyleBackColor = true;
            // 
            // generateReportsCheck
            // 
            this.generateReportsCheck.AutoSize = true;
            this.generateReportsCheck.Checked = true;
            this.generateReportsCheck.CheckState = CheckState.Checked;
            this.generateReportsCheck.ForeColor = Color.White;
            this.generateReportsCheck.Location = new Point(11, 17);
            this.generateReportsCheck.Margin = new Padding(3, 2, 3, 2);
            this.generateReportsCheck.Name = "generateReportsCheck";
            this.generateReportsCheck.Size = new Size(110, 17);
            this.generateReportsCheck.TabIndex = 40;
            this.generateReportsCheck.Text = "Generate Reports";
            this.generateReportsCheck.UseVisualStyleBackColor = true;
            // 
            // reportsFolderBrowseButton
            // 
            this.reportsFolderBrowseButton.BackColor = Color.FromArgb(64, 64, 64);
            this.reportsFolderBrowseButton.Enabled = false;
            this.reportsFolderBrowseButton.FlatStyle = FlatStyle.Flat;
            this.reportsFolderBrowseButton.Font = new Font("Trebuchet MS", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.reportsFolderBrowseButton.Location = new Point(213, 56);
            this.reportsFolderBrowseButton.Margin = new Padding(3, 2, 3, 2);
            this.reportsFolderBrowseButton.Name = "reportsFolderBrowseButton";
            this.reportsFolderBrowseButton.Size = new Size(32, 22);
            this.reportsFolderBrowseButton.TabIndex = 44;
            this.reportsFolderBrowseButton.Text = "...";
            this.reportsFolderBrowseButton.UseVisualStyleBackColor = false;
            this.reportsFolderBrowseButton.Click += new EventHandler(this.ReportsFolderBrowseButton_Click);
            // 
            // reportFolderText
            // 
            this.reportFolderText.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.reportFolderText.AutoCompleteSource = AutoCompleteSource.FileSystemDirectories;
            this.reportFolderText.BackColor = Color.FromArgb(32, 32, 32);
            this.reportFolderText.Enabled = false;
            this.reportFolderText.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.reportFolderText.ForeColor = Color.FromArgb(250, 250, 250);
            this.reportFolderText.Location = new Point(11, 57);
            this.reportFolderText.Margin = new Padding(3, 2, 3, 2);
            this.reportFolderText.Name = "reportFolderText";
            this.reportFolderText.Size = new Size(196, 21);
            this.reportFolderText.TabIndex = 43;
            // 
            // customReportsCheck
            // 
            this.customReportsCheck.AutoSize = true;
            this.customReportsCheck.ForeColor = Color.White;
            this.customReportsCheck.Location = new Point(11, 36);
            this.customReportsCheck.Margin = new Padding(3, 2, 3, 2);
            this.customReportsCheck.Name = "customReportsCheck";
            this.customReportsCheck.Size = new Size(133, 17);
            this.customReportsCheck.TabIndex = 41;
            this.customReportsCheck.Text = "Custom Reports Folder";
            this.customReportsCheck.UseVisualStyleBackColor = true;
            this.customReportsCheck.CheckedChanged += new EventHandler(this.CustomReportsCheck_CheckedChanged);
            // 
            // groupBox11
            // 
            this.groupBox11.Controls.Add(this.reportsFolderBrowseButton);
            this.groupBox11.Controls.Add(this.generateReportsCheck);
            this.groupBox11.Controls.Add(this.reportFolderText);
            this.groupBox11.Controls.Add(this.customReportsCheck);
            this.groupBox11.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox11.ForeColor = Color.FromArgb(250, 250, 250);
            this.groupBox11.Location = new Point(283, 10);
            this.groupBox11.Margin = new Padding(3, 2, 3, 2);
            this.groupBox11.Name = "groupBox11";
            this.groupBox11.Padding = new Padding(3, 2, 3, 2);
            this.groupBox11.Size = new Size(258, 90);
            this.groupBox11.TabIndex = 71;
            this.groupBox11.TabStop = false;
            this.groupBox11.Text = "Reports";
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.ImageScalingSize = new Size(32, 32);
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(61, 4);
            // 
            // okButton
            // 
            this.okButton.BackColor = Color.DarkGreen;
            this.okButton.FlatStyle = FlatStyle.Flat;
            this.okButton.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.okButton.ForeColor = Color.White;
            this.okButton.Location = new Point(484, 407);
            this.okButton.Margin = new Padding(3, 2, 3, 2);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(94, 33);
            this.okButton.TabIndex = 73;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = false;
            this.okButton.Click += new EventHandler(this.OkButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.BackColor = Color.DarkRed;
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.FlatStyle = FlatStyle.Flat;
            this.cancelButton.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.cancelButton.ForeColor = Color.White;
            this.cancelButton.Location = new Point(386, 408);
            this.cancelButton.Margin = new Padding(3, 2, 3, 2);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(92, 32);
            this.cancelButton.TabIndex = 74;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = false;
            this.cancelButton.Click += new EventHandler(this.CancelButton_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.releaseTrackCombo);
            this.groupBox1.Controls.Add(this.autoUpdateCheck);
            this.groupBox1.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox1.ForeColor = Color.FromArgb(250, 250, 250);
            this.groupBox1.Location = new Point(7, 234);
            this.groupBox1.Margin = new Padding(3, 2, 3, 2);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new Padding(3, 2, 3, 2);
            this.groupBox1.Size = new Size(270, 88);
            this.groupBox1.TabIndex = 76;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Updates";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(7, 40);
            this.label1.Name = "label1";
            this.label1.Size = new Size(76, 13);
            this.label1.TabIndex = 62;
            this.label1.Text = "Update Track:";
            // 
            // releaseTrackCombo
            // 
            this.releaseTrackCombo.BackColor = SystemColors.WindowFrame;
            this.releaseTrackCombo.DisplayMember = "2";
            this.releaseTrackCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.releaseTrackCombo.FlatStyle = FlatStyle.Flat;
            this.releaseTrackCombo.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.releaseTrackCombo.ForeColor = Color.White;
            this.releaseTrackCombo.FormattingEnabled = true;
            this.releaseTrackCombo.Items.AddRange(new object[] {
            "Stable",
            "Beta"});
            this.releaseTrackCombo.Location = new Point(9, 56);
            this.releaseTrackCombo.Name = "releaseTrackCombo";
            this.releaseTrackCombo.Size = new Size(255, 21);
            this.releaseTrackCombo.TabIndex = 61;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.button2);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.exeAfterRenderArgs);
            this.groupBox2.Controls.Add(this.browseExecuteAfterRender);
            this.groupBox2.Controls.Add(this.executeAfterRenderText);
            this.groupBox2.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox2.ForeColor = Color.FromArgb(250, 250, 250);
            this.groupBox2.Location = new Point(266, 250);
            this.groupBox2.Margin = new Padding(3, 2, 3, 2);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Padding = new Padding(3, 2, 3, 2);
            this.groupBox2.Size = new Size(273, 73);
            this.groupBox2.TabIndex = 65;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Execute after each render:";
            // 
            // button2
            // 
            this.button2.BackColor = Color.FromArgb(54, 54, 54);
            this.button2.FlatStyle = FlatStyle.Flat;
            this.button2.Font = new Font("Trebuchet MS", 7F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button2.Location = new Point(230, 44);
            this.button2.Margin = new Padding(3, 2, 3, 2);
            this.button2.Name = "button2";
            this.button2.Size = new Size(35, 22);
            this.button2.TabIndex = 66;
            this.button2.Text = "Test";
            this.button2.UseVisualStyleBackColor = false;
            this.button2.Click += new EventHandler(this.Button2_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.BackColor = Color.Transparent;
            this.label5.Font = new Font("Trebuchet MS", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label5.Location = new Point(6, 47);
            this.label5.Name = "label5";
            this.label5.Size = new Size(65, 16);
            this.label5.TabIndex = 65;
            this.label5.Text = "Arguments:";
            // 
            // exeAfterRenderArgs
            // 
            this.exeAfterRenderArgs.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.exeAfterRenderArgs.AutoCompleteSource = AutoCompleteSource.FileSystemDirectories;
            this.exeAfterRenderArgs.BackColor = Color.FromArgb(32, 32, 32);
            this.exeAfterRenderArgs.ForeColor = Color.FromArgb(250, 250, 250);
            this.exeAfterRenderArgs.Location = new Point(71, 45);
            this.exeAfterRenderArgs.Margin = new Padding(3, 2, 3, 2);
            this.exeAfterRenderArgs.Name = "exeAfterRenderArgs";
            this.exeAfterRenderArgs.Size = new Size(156, 20);
            this.exeAfterRenderArgs.TabIndex = 64;
            this.exeAfterRenderArgs.Leave += new EventHandler(this.ExeAfterRenderArgs_Leave);
            // 
            // browseExecuteAfterRender
            // 
            this.browseExecuteAfterRender.BackColor = Color.FromArgb(54, 54, 54);
            this.browseExecuteAfterRender.FlatStyle = FlatStyle.Flat;
            this.browseExecuteAfterRender.Font = new Font("Trebuchet MS", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.browseExecuteAfterRender.Location = new Point(233, 17);
            this.browseExecuteAfterRender.Margin = new Padding(3, 2, 3, 2);
            this.browseExecuteAfterRender.Name = "browseExecuteAfterRender";
            this.browseExecuteAfterRender.Size = new Size(30, 23);
            this.browseExecuteAfterRender.TabIndex = 63;
            this.browseExecuteAfterRender.Text = "...";
            this.browseExecuteAfterRender.UseVisualStyleBackColor = false;
            this.browseExecuteAfterRender.Click += new EventHandler(this.browseExecuteAfterRender_Click);
            // 
            // executeAfterRenderText
            // 
            this.executeAfterRenderText.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.executeAfterRenderText.AutoCompleteSource = AutoCompleteSource.FileSystem;
            this.executeAfterRenderText.BackColor = Color.FromArgb(32, 32, 32);
            this.executeAfterRenderText.ForeColor = Color.FromArgb(250, 250, 250);
            this.executeAfterRenderText.Location = new Point(10, 20);
            this.executeAfterRenderText.Margin = new Padding(3, 2, 3, 2);
            this.executeAfterRenderText.Name = "executeAfterRenderText";
            this.executeAfterRenderText.Size = new Size(217, 20);
            this.executeAfterRenderText.TabIndex = 62;
            // 
            // writeMethodPanel
            // 
            this.writeMethodPanel.Controls.Add(this.label9);
            this.writeMethodPanel.Controls.Add(this.forceOutputAudioDropdown);
            this.writeMethodPanel.Controls.Add(this.swapThreadOnMissingThreads);
            this.writeMethodPanel.Controls.Add(this.label6);
            this.writeMethodPanel.Controls.Add(this.writeMethodCombo);
            this.writeMethodPanel.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.writeMethodPanel.ForeColor = Color.FromArgb(250, 250, 250);
            this.writeMethodPanel.Location = new Point(3, 15);
            this.writeMethodPanel.Margin = new Padding(3, 2, 3, 2);
            this.writeMethodPanel.Name = "writeMethodPanel";
            this.writeMethodPanel.Padding = new Padding(3, 2, 3, 2);
            this.writeMethodPanel.Size = new Size(270, 88);
            this.writeMethodPanel.TabIndex = 62;
            this.writeMethodPanel.TabStop = false;
            this.writeMethodPanel.Text = "Advanced Options";
            this.writeMethodPanel.Visible = false;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.BackColor = Color.Transparent;
            this.label9.Font = new Font("Trebuchet MS", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label9.Location = new Point(156, 40);
            this.label9.Name = "label9";
            this.label9.Size = new Size(109, 16);
            this.label9.TabIndex = 75;
            this.label9.Text = "Force Output Audio:";
            // 
            // forceOutputAudioDropdown
            // 
            this.forceOutputAudioDropdown.BackColor = SystemColors.WindowFrame;
            this.forceOutputAudioDropdown.DisplayMember = "2";
            this.forceOutputAudioDropdown.DropDownStyle = ComboBoxStyle.DropDownList;
            this.forceOutputAudioDropdown.FlatStyle = FlatStyle.Flat;
            this.forceOutputAudioDropdown.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.forceOutputAudioDropdown.ForeColor = Color.White;
            this.forceOutputAudioDropdown.FormattingEnabled = true;
            this.forceOutputAudioDropdown.Items.AddRange(new object[] {
            "Don't Force",
            "Auto",
            "On",
            "Off"});
            this.forceOutputAudioDropdown.Location = new Point(158, 56);
            this.forceOutputAudioDropdown.Name = "forceOutputAudioDropdown";
            this.forceOutputAudioDropdown.Size = new Size(105, 21);
            this.forceOutputAudioDropdown.TabIndex = 74;
            this.forceOutputAudioDropdown.SelectedIndexChanged += new EventHandler(this.ForceOutputAudioDropdown_SelectedIndexChanged);
            // 
            // swapThreadOnMissingThreads
            // 
            this.swapThreadOnMissingThreads.AutoSize = true;
            this.swapThreadOnMissingThreads.Checked = true;
            this.swapThreadOnMissingThreads.CheckState = CheckState.Checked;
            this.swapThreadOnMissingThreads.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.swapThreadOnMissingThreads.Location = new Point(10, 20);
            this.swapThreadOnMissingThreads.Margin = new Padding(3, 2, 3, 2);
            this.swapThreadOnMissingThreads.Name = "swapThreadOnMissingThreads";
            this.swapThreadOnMissingThreads.Size = new Size(177, 17);
            this.swapThreadOnMissingThreads.TabIndex = 73;
            this.swapThreadOnMissingThreads.Text = "Reset thread on Missing Frames";
            this.swapThreadOnMissingThreads.UseVisualStyleBackColor = true;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.BackColor = Color.Transparent;
            this.label6.Font = new Font("Trebuchet MS", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label6.Location = new Point(7, 40);
            this.label6.Name = "label6";
            this.label6.Size = new Size(80, 16);
            this.label6.TabIndex = 66;
            this.label6.Text = "Write Method:";
            // 
            // writeMethodCombo
            // 
            this.writeMethodCombo.BackColor = SystemColors.WindowFrame;
            this.writeMethodCombo.DisplayMember = "2";
            this.writeMethodCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            this.writeMethodCombo.FlatStyle = FlatStyle.Flat;
            this.writeMethodCombo.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.writeMethodCombo.ForeColor = Color.White;
            this.writeMethodCombo.FormattingEnabled = true;
            this.writeMethodCombo.Items.AddRange(new object[] {
            "0. Default Str",
            "1. Direct Write",
            "2. Tmp File",
            "3. R. Comm"});
            this.writeMethodCombo.Location = new Point(9, 56);
            this.writeMethodCombo.Name = "writeMethodCombo";
            this.writeMethodCombo.Size = new Size(95, 21);
            this.writeMethodCombo.TabIndex = 61;
            this.writeMethodCombo.SelectedIndexChanged += new EventHandler(this.WriteMethodCombo_SelectedIndexChanged);
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tab_general);
            this.tabControl.Controls.Add(this.tab_renders);
            this.tabControl.Controls.Add(this.tab_advanced);
            this.tabControl.Location = new Point(12, 12);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new Size(566, 379);
            this.tabControl.TabIndex = 77;
            // 
            // tab_general
            // 
            this.tab_general.BackColor = Color.FromArgb(64, 64, 64);
            this.tab_general.Controls.Add(this.groupBox7);
            this.tab_general.Controls.Add(this.groupBox11);
            this.tab_general.Controls.Add(this.groupBox5);
            this.tab_general.Controls.Add(this.groupBox1);
            this.tab_general.Controls.Add(this.groupBox4);
            this.tab_general.Controls.Add(this.groupBox15);
            this.tab_general.Location = new Point(4, 22);
            this.tab_general.Name = "tab_general";
            this.tab_general.Padding = new Padding(3);
            this.tab_general.Size = new Size(558, 353);
            this.tab_general.TabIndex = 0;
            this.tab_general.Text = "General";
            // 
            // tab_renders
            // 
            this.tab_renders.BackColor = Color.FromArgb(64, 64, 64);
            this.tab_renders.Controls.Add(this.groupBox6);
            this.tab_renders.Controls.Add(this.groupBox3);
            this.tab_renders.Controls.Add(this.groupBox2);
            this.tab_renders.Controls.Add(this.groupBox8);
            this.tab_renders.Controls.Add(this.groupBox14);
            this.tab_renders.Controls.Add(this.groupBox9);
            this.tab_renders.Location = new Point(4, 22);
            this.tab_renders.Name = "tab_renders";
            this.tab_renders.Padding = new Padding(3);
            this.tab_renders.Size = new Size(558, 353);
            this.tab_renders.TabIndex = 1;
            this.tab_renders.Text = "Renders";
            this.tab_renders.Click += new EventHandler(this.tab_renders_Click);
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.pushbulletDropdown);
            this.groupBox6.Controls.Add(this.pushbulletHelp_button);
            this.groupBox6.Controls.Add(this.pushbulletTest_button);
            this.groupBox6.Controls.Add(this.label2);
            this.groupBox6.Controls.Add(this.pushbulletToken_text);
            this.groupBox6.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox6.ForeColor = Color.FromArgb(250, 250, 250);
            this.groupBox6.Location = new Point(266, 90);
            this.groupBox6.Margin = new Padding(3, 2, 3, 2);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Padding = new Padding(3, 2, 3, 2);
            this.groupBox6.Size = new Size(273, 99);
            this.groupBox6.TabIndex = 67;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Pushbullet Notifications";
            // 
            // pushbulletDropdown
            // 
            this.pushbulletDropdown.BackColor = SystemColors.WindowFrame;
            this.pushbulletDropdown.DisplayMember = "2";
            this.pushbulletDropdown.DropDownStyle = ComboBoxStyle.DropDownList;
            this.pushbulletDropdown.FlatStyle = FlatStyle.Flat;
            this.pushbulletDropdown.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.pushbulletDropdown.ForeColor = Color.White;
            this.pushbulletDropdown.FormattingEnabled = true;
            this.pushbulletDropdown.Items.AddRange(new object[] {
            "Off",
            "Notify when all jobs are finished",
            "Notify as each job finishes"});
            this.pushbulletDropdown.Location = new Point(11, 20);
            this.pushbulletDropdown.Name = "pushbulletDropdown";
            this.pushbulletDropdown.Size = new Size(181, 21);
            this.pushbulletDropdown.TabIndex = 71;
            // 
            // pushbulletHelp_button
            // 
            this.pushbulletHelp_button.BackColor = Color.FromArgb(54, 54, 54);
            this.pushbulletHelp_button.FlatStyle = FlatStyle.Flat;
            this.pushbulletHelp_button.Font = new Font("Trebuchet MS", 7F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.pushbulletHelp_button.Location = new Point(198, 18);
            this.pushbulletHelp_button.Margin = new Padding(3, 2, 3, 2);
            this.pushbulletHelp_button.Name = "pushbulletHelp_button";
            this.pushbulletHelp_button.Size = new Size(61, 25);
            this.pushbulletHelp_button.TabIndex = 69;
            this.pushbulletHelp_button.Text = "More Info";
            this.pushbulletHelp_button.UseVisualStyleBackColor = false;
            this.pushbulletHelp_button.Click += new EventHandler(this.pushbulletHelp_button_Click);
            // 
            // pushbulletTest_button
            // 
            this.pushbulletTest_button.BackColor = Color.FromArgb(54, 54, 54);
            this.pushbulletTest_button.FlatStyle = FlatStyle.Flat;
            this.pushbulletTest_button.Font = new Font("Trebuchet MS", 7F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.pushbulletTest_button.Location = new Point(228, 61);
            this.pushbulletTest_button.Margin = new Padding(3, 2, 3, 2);
            this.pushbulletTest_button.Name = "pushbulletTest_button";
            this.pushbulletTest_button.Size = new Size(35, 24);
            this.pushbulletTest_button.TabIndex = 66;
            this.pushbulletTest_button.Text = "Test";
            this.pushbulletTest_button.UseVisualStyleBackColor = false;
            this.pushbulletTest_button.Click += new EventHandler(this.pushbulletTest_button_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = Color.Transparent;
            this.label2.Font = new Font("Trebuchet MS", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label2.Location = new Point(8, 49);
            this.label2.Name = "label2";
            this.label2.Size = new Size(37, 16);
            this.label2.TabIndex = 65;
            this.label2.Text = "Token";
            // 
            // pushbulletToken_text
            // 
            this.pushbulletToken_text.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.pushbulletToken_text.AutoCompleteSource = AutoCompleteSource.FileSystemDirectories;
            this.pushbulletToken_text.BackColor = Color.FromArgb(32, 32, 32);
            this.pushbulletToken_text.ForeColor = Color.FromArgb(250, 250, 250);
            this.pushbulletToken_text.Location = new Point(10, 64);
            this.pushbulletToken_text.Margin = new Padding(3, 2, 3, 2);
            this.pushbulletToken_text.Name = "pushbulletToken_text";
            this.pushbulletToken_text.Size = new Size(212, 20);
            this.pushbulletToken_text.TabIndex = 64;
            // 
            // groupBox3
            // 
            this.groupBox3.BackColor = Color.Transparent;
            this.groupBox3.Controls.Add(this.removeSuccessfulJobsCheck);
            this.groupBox3.Controls.Add(this.renderAsRenderOnlyNodeCheck);
            this.groupBox3.Controls.Add(this.checkMissingFramesCheck);
            this.groupBox3.FlatStyle = FlatStyle.Flat;
            this.groupBox3.ForeColor = Color.FromArgb(200, 200, 200);
            this.groupBox3.Location = new Point(7, 90);
            this.groupBox3.Margin = new Padding(3, 2, 3, 2);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Padding = new Padding(3, 2, 3, 2);
            this.groupBox3.Size = new Size(253, 99);
            this.groupBox3.TabIndex = 66;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Render Settings";
            // 
            // removeSuccessfulJobsCheck
            // 
            this.removeSuccessfulJobsCheck.AutoSize = true;
            this.removeSuccessfulJobsCheck.ForeColor = Color.White;
            this.removeSuccessfulJobsCheck.Location = new Point(10, 67);
            this.removeSuccessfulJobsCheck.Margin = new Padding(3, 2, 3, 2);
            this.removeSuccessfulJobsCheck.Name = "removeSuccessfulJobsCheck";
            this.removeSuccessfulJobsCheck.Size = new Size(210, 17);
            this.removeSuccessfulJobsCheck.TabIndex = 58;
            this.removeSuccessfulJobsCheck.Text = "Remove Jobs after a successful render";
            this.removeSuccessfulJobsCheck.UseVisualStyleBackColor = true;
            // 
            // renderAsRenderOnlyNodeCheck
            // 
            this.renderAsRenderOnlyNodeCheck.AutoSize = true;
            this.renderAsRenderOnlyNodeCheck.ForeColor = Color.White;
            this.renderAsRenderOnlyNodeCheck.Location = new Point(10, 21);
            this.renderAsRenderOnlyNodeCheck.Margin = new Padding(3, 2, 3, 2);
            this.renderAsRenderOnlyNodeCheck.Name = "renderAsRenderOnlyNodeCheck";
            this.renderAsRenderOnlyNodeCheck.Size = new Size(166, 17);
            this.renderAsRenderOnlyNodeCheck.TabIndex = 57;
            this.renderAsRenderOnlyNodeCheck.Text = "Render as Render-Only Node";
            this.renderAsRenderOnlyNodeCheck.UseVisualStyleBackColor = true;
            this.renderAsRenderOnlyNodeCheck.CheckedChanged += new EventHandler(this.renderAsRenderOnlyNodeCheck_CheckedChanged);
            // 
            // groupBox14
            // 
            this.groupBox14.Controls.Add(this.workFolderIsSyncedFolderRadio);
            this.groupBox14.Controls.Add(this.workFolderIsLocalServerRadio);
            this.groupBox14.Controls.Add(this.resetWorkFolderButton);
            this.groupBox14.Controls.Add(this.workFolderCombo);
            this.groupBox14.Controls.Add(this.browseButton);
            this.groupBox14.Controls.Add(this.clearRecentWorkFoldersButton);
            this.groupBox14.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox14.ForeColor = Color.FromArgb(250, 250, 250);
            this.groupBox14.Location = new Point(7, 4);
            this.groupBox14.Margin = new Padding(3, 2, 3, 2);
            this.groupBox14.Name = "groupBox14";
            this.groupBox14.Padding = new Padding(3, 2, 3, 2);
            this.groupBox14.Size = new Size(532, 75);
            this.groupBox14.TabIndex = 62;
            this.groupBox14.TabStop = false;
            this.groupBox14.Text = "Work Folder";
            // 
            // workFolderIsSyncedFolderRadio
            // 
            this.workFolderIsSyncedFolderRadio.AutoSize = true;
            this.workFolderIsSyncedFolderRadio.Location = new Point(102, 48);
            this.workFolderIsSyncedFolderRadio.Name = "workFolderIsSyncedFolderRadio";
            this.workFolderIsSyncedFolderRadio.Size = new Size(259, 17);
            this.workFolderIsSyncedFolderRadio.TabIndex = 6;
            this.workFolderIsSyncedFolderRadio.Text = "Synchronized Folder (Dropbox, Google Drive, etc)";
            this.workFolderIsSyncedFolderRadio.UseVisualStyleBackColor = true;
            // 
            // workFolderIsLocalServerRadio
            // 
            this.workFolderIsLocalServerRadio.AutoSize = true;
            this.workFolderIsLocalServerRadio.Checked = true;
            this.workFolderIsLocalServerRadio.Location = new Point(11, 48);
            this.workFolderIsLocalServerRadio.Name = "workFolderIsLocalServerRadio";
            this.workFolderIsLocalServerRadio.Size = new Size(85, 17);
            this.workFolderIsLocalServerRadio.TabIndex = 5;
            this.workFolderIsLocalServerRadio.TabStop = true;
            this.workFolderIsLocalServerRadio.Text = "Local Server";
            this.workFolderIsLocalServerRadio.UseVisualStyleBackColor = true;
            // 
            // resetWorkFolderButton
            // 
            this.resetWorkFolderButton.BackColor = Color.FromArgb(54, 54, 54);
            this.resetWorkFolderButton.FlatStyle = FlatStyle.Flat;
            this.resetWorkFolderButton.ForeColor = Color.White;
            this.resetWorkFolderButton.Location = new Point(472, 17);
            this.resetWorkFolderButton.Margin = new Padding(3, 2, 3, 2);
            this.resetWorkFolderButton.Name = "resetWorkFolderButton";
            this.resetWorkFolderButton.Size = new Size(49, 25);
            this.resetWorkFolderButton.TabIndex = 4;
            this.resetWorkFolderButton.Text = "Reset";
            this.resetWorkFolderButton.UseVisualStyleBackColor = false;
            this.resetWorkFolderButton.Click += new EventHandler(this.ResetWorkFolderButton_Click);
            // 
            // workFolderCombo
            // 
            this.workFolderCombo.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.workFolderCombo.AutoCompleteSource = AutoCompleteSource.FileSystemDirectories;
            this.workFolderCombo.BackColor = Color.Black;
            this.workFolderCombo.DisplayMember = "2";
            this.workFolderCombo.FlatStyle = FlatStyle.Flat;
            this.workFolderCombo.ForeColor = Color.White;
            this.workFolderCombo.FormattingEnabled = true;
            this.workFolderCombo.Location = new Point(11, 19);
            this.workFolderCombo.Name = "workFolderCombo";
            this.workFolderCombo.Size = new Size(352, 21);
            this.workFolderCombo.TabIndex = 1;
            // 
            // browseButton
            // 
            this.browseButton.BackColor = Color.FromArgb(54, 54, 54);
            this.browseButton.FlatStyle = FlatStyle.Flat;
            this.browseButton.ForeColor = Color.White;
            this.browseButton.Location = new Point(369, 17);
            this.browseButton.Margin = new Padding(3, 2, 3, 2);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new Size(28, 25);
            this.browseButton.TabIndex = 2;
            this.browseButton.Text = "...";
            this.browseButton.UseVisualStyleBackColor = false;
            this.browseButton.Click += new EventHandler(this.BrowseButton_Click);
            // 
            // clearRecentWorkFoldersButton
            // 
            this.clearRecentWorkFoldersButton.BackColor = Color.FromArgb(54, 54, 54);
            this.clearRecentWorkFoldersButton.FlatStyle = FlatStyle.Flat;
            this.clearRecentWorkFoldersButton.ForeColor = Color.White;
            this.clearRecentWorkFoldersButton.Location = new Point(402, 17);
            this.clearRecentWorkFoldersButton.Margin = new Padding(3, 2, 3, 2);
            this.clearRecentWorkFoldersButton.Name = "clearRecentWorkFoldersButton";
            this.clearRecentWorkFoldersButton.Size = new Size(64, 25);
            this.clearRecentWorkFoldersButton.TabIndex = 3;
            this.clearRecentWorkFoldersButton.Text = "Clear List";
            this.clearRecentWorkFoldersButton.UseVisualStyleBackColor = false;
            this.clearRecentWorkFoldersButton.Click += new EventHandler(this.ClearRecentWorkFoldersButton_Click);
            // 
            // tab_advanced
            // 
            this.tab_advanced.BackColor = Color.FromArgb(64, 64, 64);
            this.tab_advanced.Controls.Add(this.writeMethodPanel);
            this.tab_advanced.Location = new Point(4, 22);
            this.tab_advanced.Name = "tab_advanced";
            this.tab_advanced.Size = new Size(558, 353);
            this.tab_advanced.TabIndex = 2;
            this.tab_advanced.Text = "Advanced";
            // 
            // groupBox7
            // 
            this.groupBox7.BackColor = Color.Transparent;
            this.groupBox7.Controls.Add(this.label3);
            this.groupBox7.Controls.Add(this.useIOCommCheck);
            this.groupBox7.FlatStyle = FlatStyle.Flat;
            this.groupBox7.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox7.ForeColor = Color.White;
            this.groupBox7.Location = new Point(283, 133);
            this.groupBox7.Margin = new Padding(3, 2, 3, 2);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.Padding = new Padding(3, 2, 3, 2);
            this.groupBox7.Size = new Size(258, 69);
            this.groupBox7.TabIndex = 77;
            this.groupBox7.TabStop = false;
            this.groupBox7.Text = "Machine Communications";
            // 
            // useIOCommCheck
            // 
            this.useIOCommCheck.AutoSize = true;
            this.useIOCommCheck.Checked = true;
            this.useIOCommCheck.CheckState = CheckState.Checked;
            this.useIOCommCheck.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.useIOCommCheck.Location = new Point(9, 19);
            this.useIOCommCheck.Margin = new Padding(3, 2, 3, 2);
            this.useIOCommCheck.Name = "useIOCommCheck";
            this.useIOCommCheck.Size = new Size(196, 17);
            this.useIOCommCheck.TabIndex = 72;
            this.useIOCommCheck.Text = "Use backup communication method";
            this.useIOCommCheck.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(6, 38);
            this.label3.Name = "label3";
            this.label3.Size = new Size(215, 13);
            this.label3.TabIndex = 73;
            this.label3.Text = "(slower but more reliable in certain networks)";
            // 
            // OptionsWindow
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(64, 64, 64);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(605, 477);
            this.ControlBox = false;
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.defaultButton);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.Name = "OptionsWindow";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Options";
            this.Load += new EventHandler(this.OptionsWindow_Load);
            this.groupBox15.ResumeLayout(false);
            this.groupBox15.PerformLayout();
            this.groupBox8.ResumeLayout(false);
            this.groupBox8.PerformLayout();
            this.groupBox9.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            this.groupBox11.ResumeLayout(false);
            this.groupBox11.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.writeMethodPanel.ResumeLayout(false);
            this.writeMethodPanel.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.tab_general.ResumeLayout(false);
            this.tab_renders.ResumeLayout(false);
            this.groupBox6.ResumeLayout(false);
            this.groupBox6.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox14.ResumeLayout(false);
            this.groupBox14.PerformLayout();
            this.tab_advanced.ResumeLayout(false);
            this.groupBox7.ResumeLayout(false);
            this.groupBox7.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
