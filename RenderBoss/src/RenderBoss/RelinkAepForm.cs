/*
 * Gathers a new folder for the jobs' After Effects projects and relinks the jobs to it. The
 * constructor fills the folder from the first job's project path and ticks the Mac box when any
 * job's source OS contains 'mac'. Relink calls changeAepLocation without ignoring warnings. After
 * the user confirms a warning, it calls it again with warnings ignored, and the form closes only
 * when no warning remains.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RenderBoss
{
    /// <summary>
    /// Takes the folder where the jobs' After Effects projects now are and relinks the jobs to it (changeAepLocation).
    /// Shows itself.
    /// </summary>
    class RelinkAepForm : Form
    {
        private readonly RenderJob[] jobs;
        private readonly RenderBoss boss;
        private readonly TextBox folderText = new TextBox { Width = 420 };
        private readonly CheckBox addToDictionaryCheck = new CheckBox { Text = "Add the new location to the Folder Dictionary", Checked = true, AutoSize = true };
        private readonly CheckBox allMachinesCheck = new CheckBox { Text = "Dictionary entries apply to all source machines", AutoSize = true };
        private readonly CheckBox sourceHasMacsCheck = new CheckBox { Text = "Source machines include Macs", AutoSize = true };

        public RelinkAepForm(RenderJob[] jobs, RenderBoss boss)
        {
            this.jobs = jobs;
            this.boss = boss;
            Text = "Relink Project - " + jobs.Length + " job(s)";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Only the first job's project path seeds the folder; it is null when there are no
            // jobs or no local info.
            string aep = jobs.FirstOrDefault()?.bossInfoLocal?.aepFilepath;
            // For example, 'D:\Proj\shot.aep' gives 'D:\Proj'.
            folderText.Text = string.IsNullOrWhiteSpace(aep) ? "" : Path.GetDirectoryName(aep);
            // The match is a case-insensitive substring test, so 'MacOS' counts, while a null
            // sourceOs counts as no match.
            sourceHasMacsCheck.Checked = jobs.Any(j => (j.bossInfoLocal?.sourceOs ?? "").IndexOf("mac", StringComparison.OrdinalIgnoreCase) >= 0);

            Button browseButton = new Button { Text = "Browse...", AutoSize = true };
            Button relinkButton = new Button { Text = "Relink", AutoSize = true };
            browseButton.Click += browseButton_Click;
            relinkButton.Click += relinkButton_Click;

            FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(8) };
            FlowLayoutPanel folderRow = new FlowLayoutPanel { AutoSize = true };
            folderRow.Controls.AddRange(new Control[] { folderText, browseButton });
            layout.Controls.AddRange(new Control[] { new Label { Text = "New folder of the After Effects project(s):", AutoSize = true }, folderRow,
                addToDictionaryCheck, allMachinesCheck, sourceHasMacsCheck, relinkButton });
            Controls.Add(layout);
            // The form is shown non-modally from here, so the caller does not have to show it.
            Show();
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            // The dialog opens at the folder currently typed and is disposed when it closes.
            using (FolderBrowserDialog fd = new FolderBrowserDialog { SelectedPath = folderText.Text })
                if (fd.ShowDialog() == DialogResult.OK) folderText.Text = fd.SelectedPath;
        }

        private void relinkButton_Click(object sender, EventArgs e)
        {
            // A non-null result is a warning (a project is not in the folder); relinking again ignoring warnings goes on anyway.
            Tuple<bool, string> warning = boss.changeAepLocation(jobs, folderText.Text, addToDictionaryCheck.Checked, allMachinesCheck.Checked, false, sourceHasMacsCheck.Checked);
            if (warning != null && RenderBossUI.MsgBox(warning.Item2, "Render Boss", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                warning = boss.changeAepLocation(jobs, folderText.Text, addToDictionaryCheck.Checked, allMachinesCheck.Checked, true, sourceHasMacsCheck.Checked);
            // If the user answers No, or the second call still returns a warning, the form stays
            // open.
            if (warning == null) Close();
        }
    }
}
