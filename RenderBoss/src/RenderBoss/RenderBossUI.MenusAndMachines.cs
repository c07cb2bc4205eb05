/*
 * Drives the main form's right-click menus, tray icon, machine-list commands and render-thread
 * controls, and hands each user action to the shared boss object. A right-click on the job queue
 * stores the chosen job paths in selectedRenders and the report paths in reportToOpenWithMenu. It
 * then rebuilds the context menu, and the click handlers later read those fields back as the jobs
 * to act on. Commands for machines are aimed at the rows highlighted in the machine list. Remote
 * commands save that highlight state by name and restore it afterwards, with
 * busyUpdatingMachineListView keeping the save and load loops from nesting. Work started from
 * other threads reaches controls through Invoke, and slow work such as pinging, opening reports or
 * changing thread counts runs on new threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Net.Sockets;
using Newtonsoft.Json;
using QuaviBex;
using static RenderBoss.RenderBoss;

using System.Runtime.CompilerServices;
using System.Diagnostics.Eventing.Reader;

namespace RenderBoss
{
    public partial class RenderBossUI : Form
    {
        private void testButton10_Click(object sender, EventArgs e)
        {
            try
            {
                // Resolves whatever is typed in the test box as a domain name and shows the
                // result; any exception is only logged, so a failed lookup shows no dialog.
                string ipOut = BossCommClient.GetIPForDomain(testText10.Text);
                // The explicit line and member arguments replace the caller-info defaults, so the
                // log entry carries these values rather than this line's own.
                MsgBox(ipOut,"Render Boss",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,1466,"testButton10_Click");
            }
            catch (Exception er)
            {
                Logger.LogError(er, "Test 10");
            }
        }

        /// <summary>
        /// Sets or clears TopMost on each tool window that currently exists; a window that is still
        /// null is skipped.
        /// </summary>
        public static void setTopMostToAll(bool val)
        {
            // The array is built anew on every call from the current static fields, so windows
            // opened or closed since the last call are picked up.
            Control[] windows = new Control[] { renderInfoWindow, sendSettingsForm, supportForm, optionsForm, licenseForm, multiMachineAssistantForm };
            foreach (Control window in windows)
            {
                if (window == null) continue;
                // A window created on another thread gets the change marshalled through Invoke,
                // which blocks until that thread has applied it.
                if (window.InvokeRequired)
                    window.Invoke(new MethodInvoker(delegate() { (window as Form).TopMost = val; }));
                else (window as Form).TopMost = val;
            }
        }

        /// <summary>
        /// Every message box in the program goes through here so each one is logged with its caller
        /// and is not hidden behind the tool windows.
        /// </summary>
        public static DialogResult MsgBox(string text, string caption = "Render Boss", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1, [CallerLineNumber] int callerLine = 0, [CallerMemberName] string caller = "")
        {
            try { 
                Logger.Add($"MessageBox {text} | {caption} | Called by {caller}(...):{callerLine}");
                // Tool windows drop TopMost first; otherwise a TopMost form could cover the modal
                // message box and leave the user stuck.
                setTopMostToAll(false);
            }
            catch(Exception) { }
            // The show call sits outside the try blocks, so a failure in logging or window
            // handling still lets the box appear.
            var res = System.Windows.Forms.MessageBox.Show(text, caption, buttons, icon, defaultButton);
            // TopMost is set back to true on every listed window that exists, whatever its state
            // was before the box opened.
            try { setTopMostToAll(true); }
            catch (Exception) { }
            return res;
        }

        #region Tray Icon
        private void trayShow_Click(object sender, EventArgs e) { showMainWindow(); }

        /// <summary>
        /// Finds the first row whose first column matches the local machine name, ignoring case,
        /// and returns its checkbox state; with no such row the answer is false. It reads Checked,
        /// while the command helpers further down go by the highlighted Selected state.
        /// </summary>
        bool isThisMachineSelected()
        {
            for(int i=0;i<machineListview.Items.Count;i++)
            {
                if (machineListview.Items[i].SubItems[0].Text.Equals(Environment.MachineName,StringComparison.OrdinalIgnoreCase))
                    return machineListview.Items[i].Checked;
            }
            return false;
        }

        /// <summary>
        /// Builds the tray icon and its context menu once; the menu items are fields, so later code
        /// can change their text and check marks in place.
        /// </summary>
        private void initTrayIcon()
        {
            // Context menu for the tray
            ContextMenu trayMenu = new ContextMenu();

            trayTitle.Text = Info.Name + " " + Info.Version;
            // The title and status entries are disabled so they show text but cannot be clicked.
            trayTitle.Enabled = false;
            // The status is copied from the status label only once, at build time.
            trayStatus.Text = statusLabel.Text;
            trayStatus.Enabled = false;

            // MenuItems for Tray Icon
            trayShow.Text = "&Show Main Window";
            // Each handler is attached with +=, so calling this method a second time would attach
            // a second copy and one click would run its action twice.
            trayShow.Click += new System.EventHandler(trayShow_Click); 

            trayActive.Text = "&Active";
            trayActive.Click += new System.EventHandler(trayActive_Click);
            // The Active entry starts checked.
            trayActive.Checked = true;

            trayExitNoCleanup.Text = "Exit without &Deleting Temp Files";
            trayExitNoCleanup.Click += new System.EventHandler(trayExitNoCleanup_Click);

            trayExit.Text = "E&xit";
            trayExit.Click += new System.EventHandler(trayExit_Click);

            // Add to tray
            trayIcon.Icon = this.Icon;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += new System.EventHandler(tray_DoubleClick);
            trayIcon.BalloonTipClicked += new System.EventHandler(trayIconBalloonClick);
            // A & in an item's text marks the next letter as its keyboard access key.
            trayIcon.Text = Info.Name;

            trayMenu.MenuItems.Add(trayTitle);
            trayMenu.MenuItems.Add(trayStatus);
            // A "-" entry becomes a separator line, splitting display-only entries, window and
            // active actions, and the two exit choices.
            trayMenu.MenuItems.Add("-");
            trayMenu.MenuItems.Add(trayShow);
            trayMenu.MenuItems.Add(trayActive);
            trayMenu.MenuItems.Add("-");
            trayMenu.MenuItems.Add(trayExitNoCleanup);
            trayMenu.MenuItems.Add(trayExit);
            trayIcon.ContextMenu = trayMenu;
        }
        #endregion

        /// <summary>
        /// Rebuilds the Resume, Restart and Skip menus for the selected jobs. With fewer than two
        /// machines each one is a plain item. Otherwise each gets This machine / Local machines /
        /// All machines entries plus one submenu per other machine, for that machine alone or that
        /// machine and its local network.
        /// </summary>
        private void buildRenderOnAndSkipOnMenus()
        {
            List<RenderMachine> machines = boss.machineList.machines;

            ToolStripMenuItem[] items = new ToolStripMenuItem[] { resumeRenderMenuItem, restartRenderMenuItem, skipMenuItem };
            Dictionary<ToolStripMenuItem, string> baseCaptions = new Dictionary<ToolStripMenuItem, string>()
            {
                {resumeRenderMenuItem, "Continue Render" },
                {restartRenderMenuItem, "Render from Start" },
                {skipMenuItem, "Skip Render" },
            };

            // The per-path multi-machine flag is cached in renderIsMM, so each job is searched in
            // the queue once. A path whose job cannot be found is skipped and not cached, so it is
            // searched for again next time.
            bool anyIsMM = false;
            foreach(string path in selectedRenders)
            {
                bool isMM = false;
                if (!renderIsMM.TryGetValue(path, out isMM))
                {
                    RenderJob job = boss.renderJobQueue.searchJobByFilepath(path);
                    if (job == null)
                        continue;
                    isMM = job.bossInfoLocal.multimachinifyOnRender;
                    renderIsMM.Add(path, job.bossInfoLocal.multimachinifyOnRender);
                }
                // One multi-machine job among the selected ones is enough to show Resume, and the
                // loop stops at the first one found.
                if (isMM)
                {
                    anyIsMM = true;
                    break;
                }
            }
            resumeRenderMenuItem.Available = anyIsMM;

            // Early out
            if (machines.Count < 2)
            {
                // The drop-downs are emptied so that a click on the parent item itself runs the
                // action; several click handlers act only when their menu has no sub-items.
                foreach (ToolStripMenuItem item in items)
                {
                    item.DropDownItems.Clear();
                    item.Text = baseCaptions[item];
                }
                return;
            }

            List<ToolStripItem> menusBG = new List<ToolStripItem>();

            foreach (ToolStripMenuItem item in items)
            {
                item.DropDownItems.Clear();
                // Captions get " on..." to show that a choice of machines follows; restart is
                // renamed to "Render on..." when none of the selected jobs is multi-machine.
                item.Text = baseCaptions[item] + " on...";

                EventHandler clickThisMachineAction = null;
                EventHandler clickListOfMachinesAction = null;
                EventHandler clickAllMachinesAction = null;
                EventHandler clickMachine = null;
                EventHandler clickMachineAndNetwork = null;

                if (item == restartRenderMenuItem)
                {
                    if (!anyIsMM)
                        item.Text = $"Render on...";

                    clickThisMachineAction = new EventHandler(restartJobOnThisMachineMenuItem_Click);
                    clickListOfMachinesAction = new EventHandler(restartJobOnLocalMachinesMenuItem_Click);
                    clickAllMachinesAction = new EventHandler(restartJobOnAllMachinesMenuItem_Click);
                    clickMachine = new EventHandler(restartJobOnMachine_Click);
                    clickMachineAndNetwork = new EventHandler(restartJobOnMachineAndNetwork_Click);
                }
                else if (item == resumeRenderMenuItem)
                {
                    // Resume gets no sub-items when nothing selected is multi-machine. Its
                    // drop-down was already cleared above, and the item was hidden earlier, so its
                    // caption here does not matter.
                    if (!anyIsMM)
                        continue;
                    clickThisMachineAction = new EventHandler(resumeJobOnThisMachineMenuItem_Click);
                    clickListOfMachinesAction = new EventHandler(resumeJobOnLocalMachinesMenuItem_Click);
                    clickAllMachinesAction = new EventHandler(resumeJobOnAllMachinesMenuItem_Click);
                    clickMachine = new EventHandler(resumeJobOnMachine_Click);
                    clickMachineAndNetwork = new EventHandler(resumeJobOnMachineAndNetwork_Click);
                }
                else // Skip
                {
                    clickThisMachineAction = new EventHandler(skipOnMachineMenuItem_Click);
                    clickListOfMachinesAction = new EventHandler(skipOnLocalMachinesMenuItem_Click);
                    clickAllMachinesAction = new EventHandler(skipOnAllMachinesToolStripMenuItem_Click);
                    clickMachine = new EventHandler(skipOnMachine_Click);
                    clickMachineAndNetwork = new EventHandler(skipOnMachineAndNetwork_Click);
                }

                // Each generated item is kept in menusBG so the dark colours can be applied to all
                // of them in one pass at the end.
                menusBG.Add(item.DropDown.Items.Add($"This machine", null, clickThisMachineAction));
                menusBG.Add(item.DropDown.Items.Add($"Local machines", null, clickListOfMachinesAction));
                menusBG.Add(item.DropDown.Items.Add($"All machines", null, clickAllMachinesAction));

                ToolStripItem submenuMachine = item.DropDown.Items.Add($"A specific machine...");
                ToolStripItem submenuMachinePlusNetwork = item.DropDown.Items.Add($"A specific machine and its local network...");

                menusBG.Add(submenuMachine);
                menusBG.Add(submenuMachinePlusNetwork);

                // The local machine is left out of the specific-machine submenus, since This
                // machine already covers it. For example, with machines A (this one), B and C,
                // both submenus list only B and C.
                foreach (RenderMachine machine in machines)
                {
                    if (machine.isThisMachine)
                        continue;
                    
                    // The item text is the capitalised machine name, and the per-machine handlers
                    // pass that text on as the machine name, so the lookup has to accept the
                    // capitalised form.
                    menusBG.Add((submenuMachine as ToolStripMenuItem).DropDown.Items.Add(machine.Name.Capitalize(), null, clickMachine));
                    menusBG.Add((submenuMachinePlusNetwork as ToolStripMenuItem).DropDown.Items.Add(machine.Name.Capitalize(), null, clickMachineAndNetwork));

                }
            }

            // The colours are set item by item; the generated items do not take them from their
            // parent menu.
            foreach (ToolStripItem menu in menusBG)
            {
                menu.BackColor = Color.FromArgb(64,64,64);
                menu.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// Builds and shows the job-queue context menu for the highlighted rows; a right-click with
        /// no highlighted row does nothing.
        /// </summary>
        private void fileQueueList_MouseUp(object sender, MouseEventArgs e)
        {
            // right-click event, bring up menu of options.
            if (e.Button == MouseButtons.Right)
            {
                bool debug = false;

                ListView.SelectedListViewItemCollection items = jobQueueListView.SelectedItems;
                if (items.Count == 0) return;

                // The first two columns of each row are copied into a plain array for the boss; a
                // row with fewer columns leaves null in the missing slot instead of stopping the
                // copy.
                string[,] selectedSubItems = new string[items.Count, 2];

                // Copy items to split nested item structure.
                for (int i = 0; i < items.Count; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        try
                        {
                            selectedSubItems[i, j] = items[i].SubItems[j].Text;
                        }
                        catch (Exception) { }
                    }
                }


                //Read selection options
                FileQueueListMenuItems menuItems = boss.getFileQueueMenuItems(selectedSubItems);
                // A null result from the boss means no menu is shown at all.
                if (menuItems == null) return;

                if (menuItems.bossFiles.Count == 0) {
                    Log("No items in Selected Items Counted.", false);
                    Log(@":-(", false);
                }

                // These two fields are the shared selection; every menu handler below reads them,
                // so they must be set before the render and skip menus are rebuilt.
                reportToOpenWithMenu = menuItems.reportFiles.ToArray();
                selectedRenders = menuItems.bossFiles.ToArray();

                buildRenderOnAndSkipOnMenus();

                if (selectedRenders.Length != items.Count)
                    Console.WriteLine("Selection != Sel");

                // RENDER COMPLETED FILES
                openRenderMenuItem.DropDown.Items.Clear();
                // Several outputs become a submenu of paths, and one output goes into the caption
                // itself. Each submenu entry opens the path shown in its text.
                if (menuItems.outputFiles.Count > 1) {
                    openRenderMenuItem.Text = "Open Render";
                    foreach (string output in menuItems.outputFiles)
                        openRenderMenuItem.DropDown.Items.Add(output.Capitalize(), null, new EventHandler(openOutputsSubMenuItem_Click));
                }
                else if (menuItems.outputFiles.Count==1)
                {
                    openRenderMenuItem.Text = "Open Render - " + menuItems.outputFiles[0].Capitalize();
                }

                // Hide menu if there are no files to open.
                openRenderMenuItem.Visible = menuItems.outputFiles.Count > 0 || debug;

                // FOLDERS
                bool createSeparator = true;
                openOutputFolderMenuItem.DropDown.Items.Clear();

                List<string> outFolders= new List<string>();

                // Folders are compared after Capitalize, so entries differing only in what
                // Capitalize changes show once.
                string folderName;
                foreach (string folder in menuItems.outputFolders)
                {
                    folderName = folder.Capitalize();
                    if(!outFolders.Contains(folderName))
                        outFolders.Add(folderName);
                }

                if (outFolders.Count > 1) {
                    openOutputFolderMenuItem.Text = "Go to Output Folder";
                    foreach (string folder in outFolders)
                        openOutputFolderMenuItem.DropDown.Items.Add(folder.Capitalize(), null, new EventHandler(openOutputsSubMenuItem_Click));
                }
                else if(outFolders.Count==1)
                {
                    // The single-folder caption takes the first entry of the raw list, not of the
                    // deduplicated one.
                    openOutputFolderMenuItem.Text = "Go to Output Folder - " + menuItems.outputFolders[0].Capitalize();
                }
                else
                    createSeparator = false;

                // Hide menu if there are no files to open.
                openOutputFolderMenuItem.Visible = menuItems.outputFolders.Count > 0 || debug;

                // AE PROJECTS
                openAeProjectMenuItem.DropDown.Items.Clear();

                List<string> aepFolders = new List<string>();

                foreach (string folder in menuItems.aepFiles)
                {
                    folderName = folder.Capitalize();
                    if (!aepFolders.Contains(folderName))
                        aepFolders.Add(folderName);
                }

                // Both render items are enabled again on every right-click, because the block
                // below may have disabled them for an earlier selection.
                restartRenderMenuItem.Enabled = true;
                resumeRenderMenuItem.Enabled = true;
                if (aepFolders.Count > 1) {
                    openAeProjectMenuItem.Text = "Open Project Folder";
                    foreach (string folder in aepFolders)
                        openAeProjectMenuItem.DropDown.Items.Add(folder, null, new EventHandler(openOutputsSubMenuItem_Click));
                }
                else if (aepFolders.Count == 1)
                {
                    openAeProjectMenuItem.Text = "Open Project Folder - " + menuItems.aepFiles[0].Capitalize();
                }
                
                // When no project file is found and the work folder is not a synced folder, the
                // two items are disabled with an explanation. The next menu rebuild writes their
                // normal captions back.
                if (menuItems.aepFiles.Count == 0 && !boss.settings.workFolderIsSyncedFolder)
                {
                    restartRenderMenuItem.Enabled = false;
                    restartRenderMenuItem.Text = "Can't restart (AE file not found)";

                    resumeRenderMenuItem.Enabled = false;
                    resumeRenderMenuItem.Text = "Can't resume (AE file not found)";
                }

                // Hide menu if there are no files to open.
                openAeProjectMenuItem.Visible = menuItems.aepFiles.Count > 0 || debug;

                // The separator above the open entries shows when any open entry is visible, or
                // whenever there is at least one output folder.
                toolStripOpenFileSeparator.Visible = (openAeProjectMenuItem.Visible | openOutputFolderMenuItem.Visible | openRenderMenuItem.Visible) | createSeparator; // Either show or don't, but including cases when it was hidden above

                // Both flags are forced to true here, so Skip, Restart and Remove are shown for
                // every selection, and the Show condition below is then always met.
                menuItems.canSkip = true;
                menuItems.canRestartRender = true;

                seeReportMenuItem.Visible = menuItems.canShowReport || debug;
                restartRenderMenuItem.Visible = menuItems.canRestartRender || debug;
                skipMenuItem.Visible = menuItems.canSkip || debug;
                removeMenuItem.Visible = (menuItems.canSkip || menuItems.canRestartRender) || debug;

                // Show
                if ((menuItems.canShowReport || menuItems.canRestartRender || menuItems.canSkip || menuItems.outputFolders.Count > 0) || debug)
                    fileQueueMenu.Show(jobQueueListView.PointToScreen(new Point(e.X + 1, e.Y)));
            }
        }
        /// <summary>
        /// Serves both the Skip item and its This machine entry. When Skip has sub-items, a click
        /// on the parent is ignored, so only the sub-entry acts on this machine alone.
        /// </summary>
        private void skipOnMachineMenuItem_Click(object sender, EventArgs e)
        {
            // Menu, not submenu
            if (skipMenuItem.DropDownItems.Count == 0 || sender != skipMenuItem)
                boss.setSkipRenders(selectedRenders,false);
        }

        /// <summary>
        /// Marks the selected jobs as skipped on every machine.
        /// </summary>
        private void skipOnAllMachinesToolStripMenuItem_Click(object sender, EventArgs e)
        { boss.setSkipRenders(selectedRenders, true); }

        /// <summary>
        /// The clicked entry's text is the target machine's name; false confines the status change
        /// to that one machine.
        /// </summary>
        private void skipOnMachine_Click(object sender, EventArgs e)
        { boss.changeMultipleJobsStatusInMachine(selectedRenders, (sender as ToolStripMenuItem).Text, false, "Skipped"); }

        /// <summary>
        /// The same as the single-machine skip, but true also covers the machine's local network.
        /// </summary>
        private void skipOnMachineAndNetwork_Click(object sender, EventArgs e)
        { boss.changeMultipleJobsStatusInMachine(selectedRenders, (sender as ToolStripMenuItem).Text, true, "Skipped"); }

        /// <summary>
        /// Resume sets the jobs back to Pending on all machines without the restart flag that the
        /// restart handlers pass.
        /// </summary>
        private void resumeJobOnAllMachinesMenuItem_Click(object sender, EventArgs e)
        { boss.setRendersAsPending(selectedRenders, true); }

        private void resumeJobOnThisMachineMenuItem_Click(object sender, EventArgs e)
        { boss.setRendersAsPending(selectedRenders,allMachines:false); }

        private void resumeJobOnMachine_Click(object sender, EventArgs e)
        { boss.changeMultipleJobsStatusInMachine(selectedRenders, (sender as ToolStripMenuItem).Text, false, "Pending"); }

        private void resumeJobOnMachineAndNetwork_Click(object sender, EventArgs e)
        { boss.changeMultipleJobsStatusInMachine(selectedRenders, (sender as ToolStripMenuItem).Text, true, "Pending"); }

        /// <summary>
        /// The third argument, true, is what sets restart apart from resume for the same jobs and
        /// machines.
        /// </summary>
        private void restartJobOnThisMachineMenuItem_Click(object sender, EventArgs e)
        { boss.setRendersAsPending(selectedRenders, false, true); }

        private void restartJobOnAllMachinesMenuItem_Click(object sender, EventArgs e)
        { boss.setRendersAsPending(selectedRenders, true, true); }

        /// <summary>
        /// The trailing true marks a restart from the start, as with the other restart handlers;
        /// null fills the parameter that comes before it.
        /// </summary>
        private void restartJobOnMachineAndNetwork_Click(object sender, EventArgs e)
        { boss.changeMultipleJobsStatusInMachine(selectedRenders, (sender as ToolStripMenuItem).Text, true, "Pending", null, true); }

        private void restartJobOnMachine_Click(object sender, EventArgs e)
        { boss.changeMultipleJobsStatusInMachine(selectedRenders, (sender as ToolStripMenuItem).Text, false, "Pending", null, true); }

        /// <summary>
        /// Removes the selected jobs from the queue.
        /// </summary>
        private void removeMenuItem_Click(object sender, EventArgs e)
        { boss.removeRenders(selectedRenders); }

        // Open location
        private void openAeProjectMenuItem_Click(object sender, EventArgs e)
        { boss.showRenderFileInExplorer(selectedRenders,true); }

        /// <summary>
        /// true shows the project files in Explorer, false the output files.
        /// </summary>
        private void openOutputsMenuItem_Click(object sender, EventArgs e)
        { boss.showRenderFileInExplorer(selectedRenders, false); }

        /// <summary>
        /// Opens the clicked sub-entry's text as a path with the system's default handler; a
        /// failure to open is ignored without a message.
        /// </summary>
        private void openOutputsSubMenuItem_Click(object sender, EventArgs e)
        {
            try { IO.OpenWithSystem((sender as ToolStripMenuItem).Text); }
            catch (Exception) { }
        }

        // Remote commands
        private void sendRemoteCommand(string command)
        {
            // The highlight of each machine row is stored by name before the command goes out and
            // reapplied afterwards, so it survives any list refresh in between.
            invokeSaveMachineSelection();
            
                    sendActionToSelectedMachines(command);

            LoadMachineSelection();
        }


        // Machine list context menu
        private void machineList_MouseUp(object sender, MouseEventArgs e)
        {
            // right-click event, bring up menu of options.
            if (e.Button == MouseButtons.Right)
            {
                // The point is shifted one pixel right so the menu opens beside the cursor rather
                // than under it.
                machineContextMenu.Show(machineListview.PointToScreen(new Point(e.X + 1, e.Y)));
            }
        }

        // Send commands #################################
        private void sendActionToSelectedMachines(string action)
        {
            // Only highlighted rows are targets; names that cannot be matched to a known machine
            // have already been left out.
            RenderMachine[] machines = getSelectedMachines();
            boss.sendActionToMachines(action, machines.ToList());
        }

        // Identify machines from selections
        private RenderMachine[] getSelectedMachines()
        {
            // Maps the highlighted row names to machine objects; a name whose lookup throws is
            // logged and left out, so the result can be shorter than the selection.
            string[] selectedMachineNamesArray = getSelectedMachineNames();

            List<RenderMachine> foundMachines = new List<RenderMachine>();
            for (int i = 0; i < selectedMachineNamesArray.Length; i++)
            {
                RenderMachine thisMachine;
                try
                {
                    thisMachine = boss.machineList.getMachineByName(selectedMachineNamesArray[i]);
                    foundMachines.Add(thisMachine);
                }
                catch (Exception er)
                {
                    Logger.LogError(er, "Finding machine named '" + selectedMachineNamesArray[i] + "'");
                }
            }
            return foundMachines.ToArray();
        }

        /// <summary>
        /// Collects the trimmed first-column text of every highlighted row, in list order; the
        /// checkboxes play no part here.
        /// </summary>
        internal string[] getSelectedMachineNames()
        {
            ListView.ListViewItemCollection machines = machineListview.Items;
            List<string> destinationMachinesList = new List<string>();
            for (int i = 0; i < machines.Count; i++)
                if (machines[i].Selected)
                    destinationMachinesList.Add(machines[i].SubItems[0].Text.Trim());
            return destinationMachinesList.ToArray();
        }

        private void jobQueueRefreshButton_Click(object sender, EventArgs e)
        {
            // Asks every machine to send its job queue, which refreshes the list from their
            // replies.
            boss.sendActionToAllMachines("request job queue info",false);
        }

        private void stopShutdownButton_Click(object sender, EventArgs e)
        {
			// The button is hidden before the boss cancels the shutdown, so it cannot be clicked
			// twice while that call runs.
			stopShutdownButton.Visible = false;
            boss.stopShutdown();
        }


        //System commands
        private void sendCommandShutdownSystem()
        {
            // Button2 (No) is the default, so pressing Enter does not shut machines down.
            if (MsgBox("Are you sure you want to shut down the selected machine(s)?\nAny ongoing renders, and other programs running will be stopped.", "Render Boss", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2, 2005, "sendCommandShutdownSystem") == DialogResult.Yes)
                sendActionToSelectedMachines("shutdown system");
        }
        /// <summary>
        /// Applies the forced-local setting in three places: on the machine object, in the saved
        /// settings under the machine's name, and on the remote machine. A failure at any step is
        /// logged and the remaining steps are not run.
        /// </summary>
        private void forceMachineToLocalConnections(RenderMachine machine, bool forceLocal = true)
        {
            try
            {
                machine.ForceConnectionLocal = forceLocal;

                boss.settings.saveForceConnectionSetting(machine.Name, forceLocal);
                // The bool is added to the command text as True or False after the "|" separator.
                boss.sendActionToMachine("force machine local|" + forceLocal, machine);
            }
            catch (Exception er)
            { Logger.LogError(er, $"Setting forceLocal to {forceLocal} for machine '{machine?.Name}'"); }
        }

        /// <summary>
        /// If the selection cannot be read, no machine is changed at all; otherwise each selected
        /// machine is handled one by one.
        /// </summary>
        private void forceSelectedMachinesToLocalConnections(bool forceLocal = true)
        {
            RenderMachine[] machines;
            try { machines = getSelectedMachines(); }
            catch (Exception er)
            {
                Logger.LogError(er,$"Getting selected machines at forceSelectedMachinesToLocalConnections({forceLocal}) - Did not change any machine setting");
                return;
            }
            foreach (RenderMachine machine in machines) forceMachineToLocalConnections(machine, forceLocal);
            // Machine info is then requested from every machine, so each machine's view of the
            // others' forced state is refreshed as well.
            boss.sendActionToAllMachines("request machine info");// This way we update our machine info with each other client forced state
        }

        private void reconnectSelectedMachines()
        {
            // The machine array is read here on the UI thread, before the worker thread starts.
            RenderMachine[] machines = getSelectedMachines();

            //Update info about their connetions to each other
            Thread pinger = new Thread(delegate()
            {
                string errors= null;
                string text="Reconnecting ";
                if(String.IsNullOrEmpty(errors))
                {
                    if (machines.Length == 1) text += "'" + machines[0].Name;
                    else text += $"{machines.Length} machines";
                }
                else
                {
                    if (machines.Length > 1) text = "Error(s) connecting:\n" + errors;
                    else text = "Error connecting to " + errors;
                }

                trayMessage(text,null, ToolTipIcon.Info, 30000);

                foreach (RenderMachine thisMachine in machines)
                {
                    string error = boss.sendPing(thisMachine);
                    if (!String.IsNullOrEmpty(error))
                    {
                        if (errors == null) errors = thisMachine.Name +": "+ error;
                        else errors += "\n"+thisMachine.Name+ ": "+error;
                    }
                }
                if (machines.Length == 1)
                {
                    text = "Connection to '" + machines[0].Name + "' is " + (machines[0].isRemote ? "Remote" : "Local");
                    if (machines[0].pingMillis > 0) text += $"\n(Ping {machines[0].pingMillis} miliseconds)";

                    trayMessage(text, null, ToolTipIcon.Info, 30000);
                }

            });

            // Connects to each selected machine as a client, waits three seconds, then asks each
            // one to open an incoming connection back, so both directions are attempted.
            Thread reconnector = new Thread(delegate()
            {
                foreach (RenderMachine thisMachine in machines)
                {
                    thisMachine.connectAsClient(true);
                }
                Thread.Sleep(3000);//Give time for discovery to connect as client and then ask for other clients
                foreach (RenderMachine thisMachine in machines)
                {
                    thisMachine.requestIncomingConnectionAsClient(false);
                }
            });
            reconnector.Start();
        }

        private void sendCommandRestartSystem()
        {
            // As with shutdown, No is the default button, so the confirmation has to be chosen
            // deliberately.
            if (MsgBox("Are you sure you want to restart the selected machine(s)?\nAny ongoing renders, and other programs running will be stopped.", "Render Boss", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2,2118,"sendCommandRestartSystem") == DialogResult.Yes)
                sendActionToSelectedMachines("restart system");
        }
        private void fileQueueMenu_Opening(object sender, CancelEventArgs e)
        {
            
        }

        /// <summary>
        /// Colours the box red while checked. The first time it is checked while this machine is
        /// rendering, it asks for confirmation, and Cancel unchecks it again.
        /// </summary>
        private void forceStopCheck_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox checkButton = (CheckBox)sender;
            if (checkButton.Checked)
                checkButton.BackColor = Color.Red;
            else
                checkButton.BackColor = Color.Transparent;


            if (warnAboutForceStop && checkButton.Checked)
            {
                bool imRendering = boss.thisMachineIsRendering();
                
                if (imRendering)
                {
                    // The flag is cleared only when the warning is shown, so checking the box
                    // while idle leaves the warning armed for a later render.
                    warnAboutForceStop = false;//Only warn once per app execution

                    if (RenderBossUI.MsgBox("Force-Stopping a render can corrupt the frames this machine is currently working on.\n\nRender Boss detects and erases the corrupt frames, but it might still cause render errors on the other rendering machines.", "Render Boss", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button1,2145,"forceStopCheck_CheckedChanged") == DialogResult.Cancel)
                        checkButton.Checked = false;
                }
            }

            // Only send commands (not recieved from remote machines)
            if (sender == forceStopCheck) boss.forceStop = forceStopCheck.Checked;
        }
        /// <summary>
        /// Resumes on this machine only when the restart menu has no sub-items, which happens when
        /// fewer than two machines are listed.
        /// </summary>
        private void resumeRenderMenuItem_Click(object sender, EventArgs e)
        {
            // IF WE DON'T USE A SUBMENU
            if (restartRenderMenuItem.DropDownItems.Count == 0)
                boss.setRendersAsPending(selectedRenders, allMachines: false);

        }
        /// <summary>
        /// With one machine there is no submenu, so the parent click restarts the jobs on this
        /// machine from the start.
        /// </summary>
        private void restartRenderMenuItem_Click(object sender, EventArgs e)
        {
            // IF WE DON'T USE A SUBMENU
            if (restartRenderMenuItem.DropDownItems.Count == 0)
                boss.setRendersAsPending(selectedRenders, false, true);
        }
        private void seeReportMenuItem_Click(object sender, EventArgs e)
        {
            // Reports are opened on a background thread so slow programs do not block the UI; each
            // failure is logged and the loop moves on to the next report.
            Thread reportThread = new Thread(delegate ()
            {
                foreach (string report in this.reportToOpenWithMenu)
                {
                    try
                    {
                        IO.OpenWithSystem(report);
                    }
                    catch (Exception er)
                    {
                        log.add(er, $"Opening report {this.reportToOpenWithMenu}");
                    }
                }
            });
            reportThread.Start();
        }

        private void deleteTempFilesButton_Click(object sender, EventArgs e)
        {
            boss.user_clearTempImagesInSelectedJobs();
        }
        
        private void testText7_TextChanged(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// The work runs on the UI thread through Invoke, and only when a window has been assigned.
        /// </summary>
        internal void clearFolderDictionaryWindow()
        {
            if (folderDictionaryWindow!=null)
                this.Invoke(new MethodInvoker(delegate ()
                {
                    folderDictionaryWindow = null;
                    try
                    {
                        folderDictionaryWindow?.Close();
                        folderDictionaryWindow?.Dispose();
                    }
                    catch (Exception) { }
                    finally { }
                }));
        }

        private void sendRefreshMachineListCommand()
        {
            // Sends machine info to the highlighted machines only.
            RenderMachine[] machines = getSelectedMachines();
            boss.sendMachineInfoToMachines(machines.ToList());
        }

        internal void clearMachineList()
        {
            try
            {
                // Clearing goes through Invoke so that callers on other threads may use it;
                // exceptions, such as no window handle yet, are ignored.
                this.Invoke(new MethodInvoker(delegate ()
                {
                    machineListview.Items.Clear();
                }));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Marshals the save onto the UI thread and waits for it; any failure is ignored, so the
        /// saved state may simply stay as it was.
        /// </summary>
        private void invokeSaveMachineSelection()
        {
            try
            {
                this.Invoke(new MethodInvoker(delegate ()
                {
                    SaveMachineSelection();
                }));
            }
            catch (Exception) { }
        }
        private void SaveMachineSelection()
        {
            // The flag stops a nested save or load while a loop is running, for example one
            // triggered by selection events from setting Selected.
            if (busyUpdatingMachineListView) return;

            // v is false, so these trace lines go to the log as non-verbose entries.
            bool v = false;
            busyUpdatingMachineListView = true;
            log.add("/----------------------------------",v);
            for (int i = 0; i < machineListview.Items.Count; i++)
            {
                ListViewItem machine = machineListview.Items[i];
                if (machine == null) continue;

                string machineName = machine.SubItems[0].Text;
                bool val = machine.Selected;
                log.add($"    - SAVED STATE | {machineName}: {val}",v);
                // The state is stored under the row's first-column text, which is the same key the
                // load loop reads back.
                setMachineItemState(machineName, val);
            }
            log.add("----------------------------------\\",v);
            busyUpdatingMachineListView = false;
        }
        /// <summary>
        /// Reapplies the stored highlight to each row by name and then gives the list focus. A row
        /// with no stored entry becomes unselected.
        /// </summary>
        private void LoadMachineSelection()
        {
            if (busyUpdatingMachineListView) return;
            bool v = false;
            busyUpdatingMachineListView = true;
            log.add("/-------------",v);
            for (int i = 0; i < machineListview.Items.Count; i++)
            {
                string machineName = machineListview.Items[i].SubItems[0].Text;
                bool val = getMachineSelection(machineName);
                machineListview.Items[i].Selected = val;
                log.add($"    - LOADED STATE | {machineName}: {val}",v);
            }
            log.add("-------------\\",v);
            busyUpdatingMachineListView = false;
            machineListview.Focus();
        }
        /// <summary>
        /// A name that was never saved, or any failed lookup, counts as not selected.
        /// </summary>
        private bool getMachineSelection(string name)
        {
            try
            {
                return MachineChecks[name];
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Updates the stored value, falling back to Add if setting it by key throws.
        /// </summary>
        private void setMachineItemState(string name, bool val)
        {
            try
            {
                MachineChecks[name] = val;
            }
            catch (Exception) { MachineChecks.Add(name, val); }
        }

        public void flashRenderTargetThreadText(Color color)
        {
            flash(renderTargetThreadsText, color, 30, 30, 1, 500);
        }
        public void flashThreadCountText(Color color)
        {
            flash(currentThreadCountText, color, 60, 60, 1, 500);
        }

        public void showThreadNotice(string text)
        { showThreadNotice(text, true); }

        /// <summary>
        /// Shows the notice on the UI thread, in light coral when it contains "WARNING:". Unless
        /// autoOff is false, it clears the notice after about 20 seconds (40 checks, 500 ms apart)
        /// if it has not been replaced by then.
        /// </summary>
        public void showThreadNotice(string text,bool autoOff)
        {
            try
            {
                this.Invoke(new MethodInvoker(delegate ()
                {
                    threadNoticeLabel.Text = text;
                    if (text.Contains("WARNING:"))
                        threadNoticeLabel.ForeColor = Color.LightCoral;
                    else
                        threadNoticeLabel.ForeColor = Color.White;

                    // Empty text and notices meant to stay do not start a timer, which also stops
                    // the clearing call below from starting another.
                    if (text == string.Empty || !autoOff)
                        return;

                    Thread hideThread = new Thread(delegate ()
                    {
                        for (int i = 0; i < 40; i++)
                        {
                            try
                            {
                                Thread.Sleep(500);
                                // A newer notice ends this timer early, so only the latest text is
                                // cleared when its own time runs out.
                                if (threadNoticeLabel.Text != text)
                                    return;
                                if (RenderBoss.Exiting)
                                    return;
                            }
                            catch (Exception)
                            { }
                        }
                        if (RenderBoss.Exiting)
                            return;

                        // Clearing calls back with empty text and autoOff false, which marshals to
                        // the UI thread again and starts no new timer.
                        showThreadNotice(string.Empty, false);
                    });

                    hideThread.Start();
                }));
            }
            catch (InvalidOperationException) { }
        }

        private void addToLogbutton_Click(object sender, EventArgs e)
        {
            log.add(addToLogText.Text);
        }
        private void threadManagementCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Passes the combo's raw index to the boss; the index is -1 when nothing is selected.
            boss.changeManagmentStyle(threadManagementCombo.SelectedIndex);
        }
        private void machineList_Click(object sender, EventArgs e)
        { }

        private void RenderBoss_Leave(object sender, EventArgs e)
        {
            // Leaving the form resets the boss's record of user interaction.
            boss.resetUserInteraction();
        }

        private void RenderBoss_MouseLeave(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Reads the target thread count from the text box; text that does not parse as a number
        /// gives 0.
        /// </summary>
        internal int getCurrentTargetThreadsVal()
        {
            int currentVal;//Propose new val
            int.TryParse(renderTargetThreadsText.Text, out currentVal);
            return currentVal;
        }

        /// <summary>
        /// Steps the target thread count and hands the new value to the boss on a background
        /// thread. A decrease needs a current value above 1, and an increase one above 0. For
        /// example, 2 with -1 gives 1, 1 with -1 stays 1, and 0 stays 0 for either direction.
        /// </summary>
        private void userChangedTargetThreads(int increment)
        {
            int newVal = getCurrentTargetThreadsVal();//Propose new val
            
            int minimumAllowedThreads = 0;
            if (increment < 0) minimumAllowedThreads = 1;

            if (newVal > minimumAllowedThreads)
            {
                newVal += increment;
                // The text box is updated at once, before the boss has applied the change.
                renderTargetThreadsText.Text = newVal.ToString();
                Thread changeTargetThreadsThread = new Thread(delegate()
                {
                    boss.setNewCurrentTargetThreads(newVal);
                });
                changeTargetThreadsThread.Start();
            }
        }
        private void addThreadButton_Click(object sender, EventArgs e)
        {
            userChangedTargetThreads(1);
        }

        private void removeThreadButton_Click(object sender, EventArgs e)
        {
            userChangedTargetThreads(-1);
        }

        internal void allowAutomaticThreadChanges(bool allow)
        {
            // Must invoke for AllowCrossThreadCalls to be false
            this.Invoke(new MethodInvoker(delegate ()
            {
                allowAutoThreadChangesCheck.Checked = allow;
            }));
        }

        /// <summary>
        /// Reads the checkbox without Invoke, so it gives the current state only when called on the
        /// UI thread.
        /// </summary>
        internal bool automaticThreadChangesEnabled()
        {
            return allowAutoThreadChangesCheck.Checked;
        }

        internal void showAutoThreadChangesCheck(bool show)
        {
            // Must invoke for AllowCrossThreadCalls to be false
            this.Invoke(new MethodInvoker(delegate ()
            {
                allowAutoThreadChangesCheck.Visible = show;
            }));
        }

        private void groupBox7_Enter(object sender, EventArgs e)
        {

        }
        
        /// <summary>
        /// Stores the flag in the settings and shows or hides both developer buttons to match; any
        /// failure is logged as a developer-tab error.
        /// </summary>
        internal void showDevOptions(bool show=true)
        {
            try
            {
                boss.settings.devOptionsVisible = show;
                log.add($" - - - - Dev Options: {show}");
                this.button_devTests.Visible = show;
                this.button_bossLog.Visible = show;
            }
            catch (Exception e)
            {
                log.add(e, "Trying to open Developer Tab");
            }

        }

        /// <summary>
        /// Sets the label on the UI thread and waits; an exception while setting the text is
        /// ignored inside the delegate.
        /// </summary>
        private void setLabelText(Label label, string text)
        {
            this.Invoke(new MethodInvoker(delegate ()
            {
                try
                {
                    label.Text = text;
                } catch (Exception) { }
            }));
        }
    }
}
