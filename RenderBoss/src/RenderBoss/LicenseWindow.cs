/*
 * Shows the license and its status, and takes name, e-mail, key and "allow copies" for boss.replaceSavedLicense.
 * updateFields is the Func<License,string,string> the boss calls back (from any thread) with the license and its status.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenderBoss {
    public class LicenseWindow : Form {
        private readonly RenderBoss boss;
        private readonly TextBox nameBox = new TextBox();
        private readonly TextBox emailBox = new TextBox();
        private readonly TextBox keyBox = new TextBox();
        private readonly CheckBox allowCopiesCheck = new CheckBox { Text = "Allow copies to other machines in the work folder", AutoSize = true };
        private readonly Button activateButton = new Button { Text = "Activate", AutoSize = true };
        /// <summary>
        /// A maximum height of 0 leaves the height unlimited, so long status text wraps at 380
        /// pixels.
        /// </summary>
        private readonly Label statusLabel = new Label { Text = "Awaiting for License Info", AutoSize = true, MaximumSize = new Size(380, 0) };

        public LicenseWindow(RenderBoss boss) {
            this.boss = boss;
            Text = "License";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(420, 260);
            // Each field row is 30 pixels tall. The three rows sit at y = 12, 42 and 72, which
            // leaves y = 102 for the checkbox, 132 for the button and 172 for the status.
            int y = 12;
            foreach (var (caption, box) in new[] { ("Name", nameBox), ("E-mail", emailBox), ("License key", keyBox) }) {
                // The label is offset 3 pixels down to line up with the text inside its box.
                Controls.Add(new Label { Text = caption, Location = new Point(12, y + 3), AutoSize = true });
                box.SetBounds(100, y, 300, 20);
                Controls.Add(box);
                y += 30;
            }
            allowCopiesCheck.Location = new Point(100, y);
            activateButton.Location = new Point(100, y + 30);
            statusLabel.Location = new Point(12, y + 70);
            activateButton.Click += ActivateButton_Click;
            Controls.AddRange(new Control[] { allowCopiesCheck, activateButton, statusLabel });
        }

        private void ActivateButton_Click(object sender, EventArgs e) {
            // This is the same presence check that License.validateKey makes, so blank input never
            // reaches the boss.
            if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(emailBox.Text) || string.IsNullOrWhiteSpace(keyBox.Text)) {
                statusLabel.Text = "Name, e-mail and license key are required.";
                return;
            }
            // The values are trimmed first, and updateFields is handed over as the callback that
            // reports the resulting license and status.
            boss.replaceSavedLicense(nameBox.Text.Trim(), emailBox.Text.Trim(), keyBox.Text.Trim(), allowCopiesCheck.Checked, updateFields);
        }

        /// <summary>
        /// The return value is always null; the string result only makes the method fit the boss's
        /// callback type.
        /// </summary>
        public string updateFields(License lic, string status) {
            // A callback that arrives after the window has closed does nothing.
            if (IsDisposed) return null;
            if (InvokeRequired) {
                // When called from another thread, this reruns the method synchronously on the UI
                // thread and returns.
                Invoke(new MethodInvoker(() => updateFields(lic, status)));
                return null;
            }
            // A null license updates only the status text.
            if (lic != null) {
                nameBox.Text = lic.name;
                emailBox.Text = lic.email;
                keyBox.Text = lic.key;
                allowCopiesCheck.Checked = lic.allowCopies;
            }
            statusLabel.Text = status;
            return null;
        }
    }
}
