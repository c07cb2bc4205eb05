/*
 * Lists the folder dictionary in an editable three-column grid and writes the edited grid back.
 * The constructor adds one row per entry of every per-machine dictionary, and it shows an empty
 * machine key as the any-machine flag. Save clears the shared dictionary and re-adds every filled
 * row, then saves the dictionary and closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenderBoss
{
    /// <summary>
    /// Edits the Folder Dictionary: per source machine ("(any)" = all), an incoming folder and its local equivalent.
    /// Save replaces the dictionary with the rows and writes it; closing hands back to the main window (clearFolderDictionaryWindow).
    /// </summary>
    class FolderDictionaryForm : Form
    {
        private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };

        public FolderDictionaryForm(RenderBoss boss, RenderBossUI ui)
        {
            Text = "Folder Dictionary";
            Size = new Size(900, 450);
            grid.Columns.Add("machine", "Source Machine");
            grid.Columns.Add("incoming", "Incoming Folder");
            grid.Columns.Add("local", "Local Folder");
            // A machine with an empty key appears under FLAG_ANY_MACHINE, and a null result from
            // getEntries adds no rows for that machine.
            foreach (var machine in RenderBoss.FolderDictionary.allDictionaries)
                foreach (var entry in machine.Value.getEntries() ?? new System.Collections.Generic.Dictionary<string, string>())
                    grid.Rows.Add(machine.Key.Length == 0 ? FolderDictionary.FLAG_ANY_MACHINE : machine.Key, entry.Key, entry.Value);

            Button saveButton = new Button { Text = "Save", Dock = DockStyle.Bottom };
            saveButton.Click += saveButton_Click;
            Controls.Add(grid);
            Controls.Add(saveButton);
            FormClosed += (s, e) => ui.clearFolderDictionaryWindow();
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            FolderDictionary dictionary = RenderBoss.FolderDictionary;
            // The dictionary is cleared first, so a row deleted from the grid is also removed from
            // the saved dictionary.
            dictionary.clear();
            foreach (DataGridViewRow row in grid.Rows)
            {
                // The grid's empty placeholder row for new input is not saved.
                if (row.IsNewRow) continue;
                string machine = (row.Cells[0].Value as string ?? "").Trim();
                // A blank machine cell becomes the any-machine flag, which matches how such
                // entries are displayed.
                if (machine.Length == 0) machine = FolderDictionary.FLAG_ANY_MACHINE;
                dictionary.addEntry(machine, machine, row.Cells[1].Value as string, row.Cells[2].Value as string, false, false, forceCreate: true);
            }
            dictionary.save();
            Close();
        }
    }
}
