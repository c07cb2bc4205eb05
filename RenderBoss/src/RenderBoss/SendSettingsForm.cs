/*
 * Lets the operator pick which of six setting groups to push from this machine to the machines
 * passed in, and optionally replace the work folder path first. The constructor lists the machine
 * names and gathers the six check boxes into one array, which the select buttons and the send
 * check loop over. The change-folder button stores a chosen path in workFolderToSend, and
 * sendButton_Click passes it on only while the work folder box is checked. Send and cancel both
 * call clearSendSettings on the owning UI and then dispose the form.
 */
using System;
using System.Windows.Forms;
using static RenderBoss.RenderBoss;

namespace RenderBoss

{
    public partial class SendSettingsForm : Form
    {
        RenderBossUI main;
        private CheckBox[] box;
        private string[] machinesToSend;

        /// <summary>
        /// Stays null unless the change-folder button accepted a path, and null is what gets passed
        /// when no replacement folder applies.
        /// </summary>
        private string workFolderToSend = null;

        public SendSettingsForm(RenderBossUI main, string[] selectedMachines)
        {
            InitializeComponent();

            this.main = main;
            machinesToSend = selectedMachines;

            machineList.Items.Clear();
            foreach (string s in selectedMachines)
                machineList.Items.Add(s);

            // A check box added in the designer must also be added here, or the
            // All/None/Invert/Default buttons and the at-least-one check will ignore it.
            box = new CheckBox[] { workFolderCheck, licenseCheck, optionsCheck, reportsCheck, threadsCheck, uiCheck };
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            main.clearSendSettings();
            Dispose();
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            bool check = false;
            foreach(CheckBox c in box)
            {
                if (c.Checked == true)
                    check = true;
            }

            if (check == false)
            {
                RenderBossUI.MsgBox("You need to check at least one item.");
                return;
            }

            // A folder chosen earlier and then unchecked is dropped here. For example, pick
            // D:\work and untick the box, and null is sent.
            if (workFolderCheck.Checked == false)
                workFolderToSend = null;

            // A path of only spaces, such as "   ", counts as no override.
            if (workFolderToSend != null)
                if (workFolderToSend.Trim().Length == 0)
                    workFolderToSend = null;

            bool sendLicense = licenseCheck.Checked;
            bool sendWorkFolder = workFolderCheck.Checked;
            bool sendReports = reportsCheck.Checked;
            bool sendOptions = optionsCheck.Checked;
            bool sendThreads = threadsCheck.Checked;
            bool sendUI = uiCheck.Checked;
            // The work folder flag and the override travel separately. A checked box with no
            // chosen folder sends true with a null folder.
            main.getBoss().sendSettingsToMachines(machinesToSend, sendLicense, sendWorkFolder, sendReports, sendOptions, false, sendThreads, sendUI, false, workFolderToSend);

            main.clearSendSettings();
            Dispose();
        }

        private void groupBox8_Enter(object sender, EventArgs e)
        {

        }

        private void selectAllButton_Click(object sender, EventArgs e)
        {
            foreach (CheckBox c in box)
                c.Checked = true;
        }

        private void selectNoneButton_Click(object sender, EventArgs e)
        {
            foreach (CheckBox c in box)
                c.Checked = false;
        }

        /// <summary>
        /// Matches the designer's starting state, where only options and reports are checked.
        /// </summary>
        private void selectDefaultButton_Click(object sender, EventArgs e)
        {
            foreach (CheckBox c in box)
                c.Checked = false;

            optionsCheck.Checked = true;
            reportsCheck.Checked = true;
        }

        private void selectInvertButton_Click(object sender, EventArgs e)
        {
            foreach (CheckBox c in box)
                c.Checked = !c.Checked;
        }

        private void SendSettingsForm_Load(object sender, EventArgs e)
        {

        }

        private void button1_Click(object sender, EventArgs e)
        {
            // The form is TopMost, so it steps back to keep the input box from being hidden behind
            // it, then returns to the top afterwards.
            TopMost = false;
            string temp = main.getBoss().settings.workfolder;
            if (workFolderToSend != null)
                temp = workFolderToSend;

            workFolderToSend = QuaviBex.IO.NormalizeDir(Microsoft.VisualBasic.Interaction.InputBox("Change Work Folder:", Info.Name, temp));
            TopMost = true;

            // An empty result also discards any folder chosen on an earlier click.
            if (workFolderToSend == string.Empty)
                workFolderToSend = null;

            if (workFolderToSend != null)
            {
                // No is the default button and clears the path. Yes keeps an unreachable path.
                if (System.IO.Directory.Exists(workFolderToSend) == false)
                {
                    if (RenderBossUI.MsgBox("The Work Folder you entered does not exist, or this machine doesn't have access to it.\n\nIf you set the selected machines to that folder you won't be able to communicate with them anymore.\n\nAre you sure you want to continue?", 
                                            Info.Name, 
                                            MessageBoxButtons.YesNo, 
                                            MessageBoxIcon.Warning, 
                                            MessageBoxDefaultButton.Button2) == DialogResult.No)
                    {
                        workFolderToSend = null;
                    }
                }
            }

            // Only an accepted path ticks the box. A blank or rejected entry leaves it unchanged.
            if (workFolderToSend != null)
            {
                workFolderCheck.Checked = true;
            }
        }
    }
}
