using System.Windows.Forms;
namespace RenderBoss
{
    public partial class SendSettingsForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.sendButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.workFolderCheck = new System.Windows.Forms.CheckBox();
            this.optionsCheck = new System.Windows.Forms.CheckBox();
            this.reportsCheck = new System.Windows.Forms.CheckBox();
            this.uiCheck = new System.Windows.Forms.CheckBox();
            this.threadsCheck = new System.Windows.Forms.CheckBox();
            this.groupBox8 = new System.Windows.Forms.GroupBox();
            this.button1 = new System.Windows.Forms.Button();
            this.licenseCheck = new System.Windows.Forms.CheckBox();
            this.selectAllButton = new System.Windows.Forms.Button();
            this.selectDefaultButton = new System.Windows.Forms.Button();
            this.selectInvertButton = new System.Windows.Forms.Button();
            this.selectNoneButton = new System.Windows.Forms.Button();
            this.machineList = new System.Windows.Forms.ListView();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox8.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // sendButton
            // 
            this.sendButton.BackColor = System.Drawing.Color.FromArgb(96, 96, 96);
            this.sendButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.sendButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.sendButton.Location = new System.Drawing.Point(353, 243);
            this.sendButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.sendButton.Name = "sendButton";
            this.sendButton.Size = new System.Drawing.Size(125, 37);
            this.sendButton.TabIndex = 7;
            this.sendButton.Text = "Send Settings";
            this.sendButton.UseVisualStyleBackColor = false;
            this.sendButton.Click += new System.EventHandler(this.sendButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.BackColor = System.Drawing.Color.FromArgb(96, 96, 96);
            this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cancelButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.cancelButton.Location = new System.Drawing.Point(20, 243);
            this.cancelButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(125, 37);
            this.cancelButton.TabIndex = 8;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = false;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // workFolderCheck
            // 
            this.workFolderCheck.AutoSize = true;
            this.workFolderCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.workFolderCheck.Location = new System.Drawing.Point(14, 102);
            this.workFolderCheck.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.workFolderCheck.Name = "workFolderCheck";
            this.workFolderCheck.Size = new System.Drawing.Size(131, 21);
            this.workFolderCheck.TabIndex = 2;
            this.workFolderCheck.Text = "Work Folder Info";
            this.workFolderCheck.UseVisualStyleBackColor = true;
            // 
            // optionsCheck
            // 
            this.optionsCheck.AutoSize = true;
            this.optionsCheck.Checked = true;
            this.optionsCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.optionsCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.optionsCheck.Location = new System.Drawing.Point(14, 27);
            this.optionsCheck.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.optionsCheck.Name = "optionsCheck";
            this.optionsCheck.Size = new System.Drawing.Size(116, 21);
            this.optionsCheck.TabIndex = 3;
            this.optionsCheck.Text = "Options Panel";
            this.optionsCheck.UseVisualStyleBackColor = true;
            // 
            // reportsCheck
            // 
            this.reportsCheck.AutoSize = true;
            this.reportsCheck.Checked = true;
            this.reportsCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.reportsCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.reportsCheck.Location = new System.Drawing.Point(14, 52);
            this.reportsCheck.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.reportsCheck.Name = "reportsCheck";
            this.reportsCheck.Size = new System.Drawing.Size(132, 21);
            this.reportsCheck.TabIndex = 4;
            this.reportsCheck.Text = "Reports Settings";
            this.reportsCheck.UseVisualStyleBackColor = true;
            // 
            // uiCheck
            // 
            this.uiCheck.AutoSize = true;
            this.uiCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.uiCheck.Location = new System.Drawing.Point(14, 152);
            this.uiCheck.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.uiCheck.Name = "uiCheck";
            this.uiCheck.Size = new System.Drawing.Size(121, 21);
            this.uiCheck.TabIndex = 6;
            this.uiCheck.Text = "UI Preferences";
            this.uiCheck.UseVisualStyleBackColor = true;
            // 
            // threadsCheck
            // 
            this.threadsCheck.AutoSize = true;
            this.threadsCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.threadsCheck.Location = new System.Drawing.Point(14, 127);
            this.threadsCheck.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.threadsCheck.Name = "threadsCheck";
            this.threadsCheck.Size = new System.Drawing.Size(214, 21);
            this.threadsCheck.TabIndex = 5;
            this.threadsCheck.Text = "Thread Management Settings";
            this.threadsCheck.UseVisualStyleBackColor = true;
            // 
            // groupBox8
            // 
            this.groupBox8.Controls.Add(this.button1);
            this.groupBox8.Controls.Add(this.licenseCheck);
            this.groupBox8.Controls.Add(this.workFolderCheck);
            this.groupBox8.Controls.Add(this.uiCheck);
            this.groupBox8.Controls.Add(this.optionsCheck);
            this.groupBox8.Controls.Add(this.threadsCheck);
            this.groupBox8.Controls.Add(this.reportsCheck);
            this.groupBox8.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.groupBox8.ForeColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.groupBox8.Location = new System.Drawing.Point(21, 11);
            this.groupBox8.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.groupBox8.Name = "groupBox8";
            this.groupBox8.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.groupBox8.Size = new System.Drawing.Size(253, 184);
            this.groupBox8.TabIndex = 29;
            this.groupBox8.TabStop = false;
            this.groupBox8.Text = "Send Settings from this Machine:";
            this.groupBox8.Enter += new System.EventHandler(this.groupBox8_Enter);
            // 
            // button1
            // 
            this.button1.BackColor = System.Drawing.Color.FromArgb(96, 96, 96);
            this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.button1.Location = new System.Drawing.Point(143, 98);
            this.button1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(104, 27);
            this.button1.TabIndex = 30;
            this.button1.Text = "Change Folder...";
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // licenseCheck
            // 
            this.licenseCheck.AutoSize = true;
            this.licenseCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.licenseCheck.Location = new System.Drawing.Point(14, 77);
            this.licenseCheck.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.licenseCheck.Name = "licenseCheck";
            this.licenseCheck.Size = new System.Drawing.Size(76, 21);
            this.licenseCheck.TabIndex = 1;
            this.licenseCheck.Text = "License";
            this.licenseCheck.UseVisualStyleBackColor = true;
            // 
            // selectAllButton
            // 
            this.selectAllButton.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.selectAllButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.selectAllButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.selectAllButton.Location = new System.Drawing.Point(21, 199);
            this.selectAllButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.selectAllButton.Name = "selectAllButton";
            this.selectAllButton.Size = new System.Drawing.Size(51, 27);
            this.selectAllButton.TabIndex = 9;
            this.selectAllButton.Text = "All";
            this.selectAllButton.UseVisualStyleBackColor = false;
            this.selectAllButton.Click += new System.EventHandler(this.selectAllButton_Click);
            // 
            // selectDefaultButton
            // 
            this.selectDefaultButton.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.selectDefaultButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.selectDefaultButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.selectDefaultButton.Location = new System.Drawing.Point(77, 199);
            this.selectDefaultButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.selectDefaultButton.Name = "selectDefaultButton";
            this.selectDefaultButton.Size = new System.Drawing.Size(68, 27);
            this.selectDefaultButton.TabIndex = 11;
            this.selectDefaultButton.Text = "Default";
            this.selectDefaultButton.UseVisualStyleBackColor = false;
            this.selectDefaultButton.Click += new System.EventHandler(this.selectDefaultButton_Click);
            // 
            // selectInvertButton
            // 
            this.selectInvertButton.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.selectInvertButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.selectInvertButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.selectInvertButton.Location = new System.Drawing.Point(151, 199);
            this.selectInvertButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.selectInvertButton.Name = "selectInvertButton";
            this.selectInvertButton.Size = new System.Drawing.Size(68, 27);
            this.selectInvertButton.TabIndex = 12;
            this.selectInvertButton.Text = "Invert";
            this.selectInvertButton.UseVisualStyleBackColor = false;
            this.selectInvertButton.Click += new System.EventHandler(this.selectInvertButton_Click);
            // 
            // selectNoneButton
            // 
            this.selectNoneButton.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.selectNoneButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.selectNoneButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.selectNoneButton.Location = new System.Drawing.Point(225, 199);
            this.selectNoneButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.selectNoneButton.Name = "selectNoneButton";
            this.selectNoneButton.Size = new System.Drawing.Size(49, 27);
            this.selectNoneButton.TabIndex = 10;
            this.selectNoneButton.Text = "None";
            this.selectNoneButton.UseVisualStyleBackColor = false;
            this.selectNoneButton.Click += new System.EventHandler(this.selectNoneButton_Click);
            // 
            // machineList
            // 
            this.machineList.BackColor = System.Drawing.SystemColors.WindowFrame;
            this.machineList.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.machineList.ForeColor = System.Drawing.Color.White;
            this.machineList.HideSelection = false;
            this.machineList.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            new System.Windows.Forms.ListViewItem("Machine 1")});
            this.machineList.Location = new System.Drawing.Point(6, 19);
            this.machineList.Name = "machineList";
            this.machineList.Size = new System.Drawing.Size(185, 191);
            this.machineList.TabIndex = 30;
            this.machineList.UseCompatibleStateImageBehavior = false;
            this.machineList.View = System.Windows.Forms.View.List;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.machineList);
            this.groupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.groupBox1.ForeColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.groupBox1.Location = new System.Drawing.Point(281, 11);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.groupBox1.Size = new System.Drawing.Size(197, 215);
            this.groupBox1.TabIndex = 31;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Machines";
            // 
            // SendSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.ClientSize = new System.Drawing.Size(498, 302);
            this.ControlBox = false;
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.selectNoneButton);
            this.Controls.Add(this.selectInvertButton);
            this.Controls.Add(this.selectDefaultButton);
            this.Controls.Add(this.selectAllButton);
            this.Controls.Add(this.groupBox8);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.sendButton);
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "SendSettingsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Render Boss | Send Settings";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.SendSettingsForm_Load);
            this.groupBox8.ResumeLayout(false);
            this.groupBox8.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.Button sendButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.CheckBox workFolderCheck;
        private System.Windows.Forms.CheckBox optionsCheck;
        private System.Windows.Forms.CheckBox reportsCheck;
        private System.Windows.Forms.CheckBox uiCheck;
        private System.Windows.Forms.CheckBox threadsCheck;
        private System.Windows.Forms.GroupBox groupBox8;
        private System.Windows.Forms.Button selectAllButton;
        private System.Windows.Forms.Button selectDefaultButton;
        private System.Windows.Forms.Button selectInvertButton;
        private CheckBox licenseCheck;
        private Button selectNoneButton;
        private Button button1;
        private ListView machineList;
        private GroupBox groupBox1;
    }
}
