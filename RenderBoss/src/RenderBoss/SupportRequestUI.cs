/*
 * Builds a two-column form of labelled fields and shows it from its own constructor. On Send, it
 * checks the e-mail and message, disables the button and creates a SupportRequestSender, which
 * starts zipping at once. It then awaits Send. Success closes the form; failure re-enables the
 * button for another try. Closing always notifies the main window.
 */
using QuaviBex;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenderBoss
{
    /// <summary>
    /// "Contact Us": takes the user's message and sends it, with the logs if wanted, through SupportRequestSender.
    /// Shows itself; closing it hands back to the main window (closeSupportWindow).
    /// </summary>
    class SupportRequestUI : Form
    {
        private readonly RenderBossUI ui;
        private readonly string licenseKey;
        private readonly string dateBasedKey;
        /// <summary>
        /// Column 0 sizes to the labels; column 1 takes the remaining width.
        /// </summary>
        private readonly TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
        private readonly TextBox nameText = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox emailText = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox subjectText = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox messageText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Controls only whether the zip is attached; the zip is still built, because the sender is
        /// always created.
        /// </summary>
        private readonly CheckBox includeLogsCheck = new CheckBox { Text = "Include my logs", Checked = true, AutoSize = true };
        /// <summary>
        /// Passed as includeBossFiles, so the zip also holds the queued jobs' files.
        /// </summary>
        private readonly CheckBox includeJobFilesCheck = new CheckBox { Text = "Include the job files of the queue", AutoSize = true };
        private readonly Button sendButton = new Button { Text = "Send", AutoSize = true };

        public SupportRequestUI(RenderBossUI ui, string name, string email, string licenseKey, string dateBasedKey)
        {
            this.ui = ui;
            this.licenseKey = licenseKey;
            this.dateBasedKey = dateBasedKey;
            nameText.Text = name;
            emailText.Text = email;

            // dateBasedKey serves as the ticket: it is shown here, sent as the ticket and repeated
            // in the confirmation.
            Text = "Contact Us - Ticket " + dateBasedKey;
            Size = new Size(560, 480);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            addRow("Name", nameText, SizeType.AutoSize);
            addRow("E-mail", emailText, SizeType.AutoSize);
            addRow("Subject", subjectText, SizeType.AutoSize);
            // Only the message row has a percent height, so it takes all extra vertical space.
            addRow("Message", messageText, SizeType.Percent);
            addRow("", includeLogsCheck, SizeType.AutoSize);
            addRow("", includeJobFilesCheck, SizeType.AutoSize);
            addRow("", sendButton, SizeType.AutoSize);
            Controls.Add(layout);

            sendButton.Click += sendButton_Click;
            // BeginInvoke queues closeSupportWindow on the main window's message loop instead of
            // running it inside this form's closing event.
            FormClosed += (s, e) => ui.BeginInvoke(new MethodInvoker(ui.closeSupportWindow));
            // Callers do not call Show; constructing the form displays it.
            Show();
        }

        private void addRow(string label, Control control, SizeType height)
        {
            // The 100 matters only for percent rows; auto-size rows ignore it.
            layout.RowStyles.Add(new RowStyle(height, 100));
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top }, 0, layout.RowCount);
            // The label and the control share the current RowCount as their row, and then it
            // advances; the first call uses row 0 and leaves RowCount at 1.
            layout.Controls.Add(control, 1, layout.RowCount++);
        }

        private async void sendButton_Click(object sender, EventArgs e)
        {
            // The e-mail is trimmed for validation and sending; name, subject and message are sent
            // as typed.
            if (!WebTools.IsEmailValid(emailText.Text.Trim()) || string.IsNullOrWhiteSpace(messageText.Text))
            {
                RenderBossUI.MsgBox("Please enter your e-mail and your message.");
                return;
            }
            // Disabling the button keeps a second click from starting another request while one is
            // in flight.
            sendButton.Enabled = false;
            sendButton.Text = "Sending...";

            // A new sender per click, so a retry after a failure builds a fresh zip.
            SupportRequestSender request = new SupportRequestSender(dateBasedKey, ui.getBoss(), includeJobFilesCheck.Checked);
            bool sent = await request.Send(nameText.Text, emailText.Text.Trim(), subjectText.Text, licenseKey, dateBasedKey, includeLogsCheck.Checked, messageText.Text, false);

            if (sent)
            {
                RenderBossUI.MsgBox("Your message was sent (ticket " + dateBasedKey + "). We'll reply to " + emailText.Text.Trim() + ".");
                Close();
                return;
            }
            // On failure, the button is restored so the user can try again with the same text.
            RenderBossUI.MsgBox("Your message could not be sent. Please check your connection and try again.", "Render Boss", MessageBoxButtons.OK, MessageBoxIcon.Error);
            sendButton.Enabled = true;
            sendButton.Text = "Send";
        }
    }
}
