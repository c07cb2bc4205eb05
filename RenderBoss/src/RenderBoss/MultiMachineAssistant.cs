/*
 * Lets the user pick queued jobs and online machines from two checkable lists and start or stop
 * rendering on them. The buttons send text actions through the boss to the checked machines. A
 * ten-second WinForms timer rebuilds both lists and then tests whether all checked jobs are done,
 * so it can send a single e-mail. Checks survive each rebuild because they are matched back by job
 * filepath and machine name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenderBoss
{
    /// <summary>
    /// Multi-machine renders: the checked jobs are set pending on all machines and the checked (online) machines are
    /// turned on; their queue can be stopped; the jobs' status is followed and, if asked, an e-mail is sent when all are done.
    /// </summary>
    class MultiMachineAssistant : Form
    {
        private readonly RenderBoss boss;
        private readonly ListView jobsList = NewList("Job", "Status");
        private readonly ListView machinesList = NewList("Machine", "Status");
        private readonly CheckBox emailCheck = new CheckBox { Text = "E-mail me when the checked jobs are done", AutoSize = true };
        /// <summary>
        /// This is the Windows Forms timer, so Tick, and with it fillLists and sendEmailIfDone,
        /// runs on the UI thread.
        /// </summary>
        private readonly Timer statusTimer = new Timer { Interval = 10000 };
        /// <summary>
        /// Marks the first fill, the only one that checks every listed machine.
        /// </summary>
        private bool firstFill = true;

        public MultiMachineAssistant(RenderBossUI ui)
        {
            boss = ui.getBoss();
            Text = "Multi-Machine Assistant";
            Size = new Size(800, 500);

            Button refreshButton = new Button { Text = "Refresh Status", AutoSize = true };
            Button startButton = new Button { Text = "Render on Machines", AutoSize = true };
            Button stopButton = new Button { Text = "Stop Queue on Machines", AutoSize = true };
            refreshButton.Click += (s, e) => refreshStatus();
            startButton.Click += (s, e) => startOnMachines();
            // Each checked machine receives 'stop queue', which stops its current render and
            // cancels the rest of its queue.
            stopButton.Click += (s, e) => boss.sendActionToMachines("stop queue", getCheckedMachines());

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = "Check the jobs to render and the machines to render them on, then click \"Render on Machines\".", AutoSize = true }, 0, 0);
            // The label is fetched back from its cell so it can span both columns.
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 0), 2);
            layout.Controls.Add(jobsList, 0, 1);
            layout.Controls.Add(machinesList, 1, 1);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.AddRange(new Control[] { startButton, stopButton, refreshButton, emailCheck });
            layout.Controls.Add(buttons, 0, 2);
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);

            fillLists();
            statusTimer.Tick += (s, e) => { fillLists(); sendEmailIfDone(); };
            statusTimer.Start();
            // Disposing the timer on close stops the ticks that rebuild the lists.
            FormClosed += (s, e) => statusTimer.Dispose();
        }

        private static ListView NewList(string nameColumn, string statusColumn)
        {
            ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true };
            list.Columns.Add(nameColumn, 220);
            list.Columns.Add(statusColumn, 150);
            return list;
        }

        private List<RenderJob> getCheckedJobs() => jobsList.CheckedItems.Cast<ListViewItem>().Select(i => (RenderJob)i.Tag).ToList();

        private List<RenderMachine> getCheckedMachines() => machinesList.CheckedItems.Cast<ListViewItem>().Select(i => (RenderMachine)i.Tag).ToList();

        // Rebuilds both lists with the current status, keeping the checks (online machines are all checked at first)
        private void fillLists()
        {
            // The checks are read before the lists are cleared. A job whose filepath was checked
            // is checked again in its rebuilt item.
            HashSet<string> checkedJobs = new HashSet<string>(getCheckedJobs().Select(j => j.filepath));
            HashSet<string> checkedMachines = new HashSet<string>(getCheckedMachines().Select(m => m.Name));
            jobsList.Items.Clear();
            // The queue is copied with ToArray and listed from the copy.
            foreach (RenderJob job in boss.renderJobQueue.renderJobs.ToArray())
                jobsList.Items.Add(new ListViewItem(new[] { job.getPrettyName(), job.getStatusForUI() }) { Tag = job, Checked = checkedJobs.Contains(job.filepath) });
            machinesList.Items.Clear();
            // Only online machines are listed. After the first fill, a machine that was not listed
            // in the previous fill appears unchecked.
            foreach (RenderMachine machine in boss.machineList.FilterMachines(removeOffline: true))
                machinesList.Items.Add(new ListViewItem(new[] { machine.Name, machine.getStatusForUI() }) { Tag = machine, Checked = firstFill || checkedMachines.Contains(machine.Name) });
            firstFill = false;
        }

        private void startOnMachines()
        {
            List<RenderJob> jobs = getCheckedJobs();
            List<RenderMachine> machines = getCheckedMachines();
            if (jobs.Count == 0 || machines.Count == 0)
            {
                RenderBossUI.MsgBox("Please check at least one job and one machine.");
                return;
            }
            // The checked jobs are marked pending by their filepaths.
            boss.setRendersAsPending(jobs.Select(j => j.filepath).ToArray(), true);
            // Each checked machine receives 'turn on', which switches on its auto-start.
            boss.sendActionToMachines("turn on", machines);
            fillLists();
        }

        // Asks every machine for the checked jobs' status; the answers come back through receiveJobStatus
        private void refreshStatus()
        {
            List<RenderJob> jobs = getCheckedJobs();
            boss.sendActionToMachines("refresh status", getCheckedMachines());
            // The per-job requests run on a separate thread so they do not hold up the UI thread.
            new System.Threading.Thread(() =>
            {
                foreach (RenderJob job in jobs) job.requestInfoFromAllMachines("Multi-Machine Assistant", 10);
            }).Start();
            // The lists show the statuses known now; answers that arrive later appear at the next
            // timer tick.
            fillLists();
        }

        private void sendEmailIfDone()
        {
            List<RenderJob> jobs = getCheckedJobs();
            if (!emailCheck.Checked || jobs.Count == 0) return;
            foreach (RenderJob job in jobs)
            {
                string status = job.currentStatus?.status ?? "";
                // Any checked job still pending or rendering, or still rendered by some machine,
                // means not done, and the check is repeated at the next tick.
                if (status.StartsWith("Pending") || status.StartsWith("Rendering") || job.getAllMachinesRendering().Count > 0) return;
            }
            // Unchecking the box first means the next tick does not send the e-mail again.
            emailCheck.Checked = false;
            string body = "Your multi-machine render is done:\n\n" + string.Join("\n", jobs.Select(j => j.getPrettyName() + ": " + j.getStatusForUI()));
            new System.Threading.Thread(() => boss.RequestEmailNotification(body, "Render Boss: Multi-Machine Render Done")).Start();
        }
    }
}
