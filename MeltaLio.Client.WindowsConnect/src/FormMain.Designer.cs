namespace MeltaLio.Client.WindowsConnect {
    partial class FormMain {
        private System.Windows.Forms.LinkLabel linkLabel;
        private System.Windows.Forms.Button button_localRefresh;
        private System.Windows.Forms.Label label_login;
        private System.Windows.Forms.Label label_username;
        private System.Windows.Forms.TextBox textBox_username;
        private System.Windows.Forms.Label label_password;
        private System.Windows.Forms.TextBox textBox_password;
        private System.Windows.Forms.Label label_info;
        private System.Windows.Forms.Label label_org;
        private System.Windows.Forms.ComboBox comboBox_org;
        private System.Windows.Forms.Label label_device;
        private System.Windows.Forms.RadioButton radioButton_newDevice;
        private System.Windows.Forms.RadioButton radioButton_existingDevice;
        private System.Windows.Forms.ComboBox comboBox_device;
        private System.Windows.Forms.Button button_cancel;
        private System.Windows.Forms.Button button_login;
        private System.Windows.Forms.Panel panel_bottomline;
        private System.Windows.Forms.Panel panel_bottombar;
        private System.Windows.Forms.Label label_checkservice;
        private System.Windows.Forms.PictureBox pictureBox_spinner;
        private System.Windows.Forms.Label label_Google2FA_PIN;
        private System.Windows.Forms.TextBox textBox_Google2FA_PIN;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
 
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
 
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.label_login = new System.Windows.Forms.Label();
            this.label_username = new System.Windows.Forms.Label();
            this.textBox_username = new System.Windows.Forms.TextBox();
            this.label_password = new System.Windows.Forms.Label();
            this.textBox_password = new System.Windows.Forms.TextBox();
            this.label_info = new System.Windows.Forms.Label();
            this.label_org = new System.Windows.Forms.Label();
            this.comboBox_org = new System.Windows.Forms.ComboBox();
            this.label_device = new System.Windows.Forms.Label();
            this.radioButton_newDevice = new System.Windows.Forms.RadioButton();
            this.radioButton_existingDevice = new System.Windows.Forms.RadioButton();
            this.comboBox_device = new System.Windows.Forms.ComboBox();
            this.button_cancel = new System.Windows.Forms.Button();
            this.button_login = new System.Windows.Forms.Button();
            this.panel_bottomline = new System.Windows.Forms.Panel();
            this.panel_bottombar = new System.Windows.Forms.Panel();
            this.label_checkservice = new System.Windows.Forms.Label();
            this.pictureBox_spinner = new System.Windows.Forms.PictureBox();
            this.button_localRefresh = new System.Windows.Forms.Button();
            this.linkLabel = new System.Windows.Forms.LinkLabel();
            this.label_Google2FA_PIN = new System.Windows.Forms.Label();
            this.textBox_Google2FA_PIN = new System.Windows.Forms.TextBox();
            this.panel_bottombar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_spinner)).BeginInit();
            this.SuspendLayout();
            // 
            // label_login
            // 
            this.label_login.AutoSize = true;
            this.label_login.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_login.ForeColor = System.Drawing.Color.Black;
            this.label_login.Location = new System.Drawing.Point(12, 8);
            this.label_login.Name = "label_login";
            this.label_login.Size = new System.Drawing.Size(253, 32);
            this.label_login.TabIndex = 0;
            this.label_login.Text = "Login To ZalsaRia";
            // 
            // label_username
            // 
            this.label_username.AutoSize = true;
            this.label_username.Location = new System.Drawing.Point(43, 59);
            this.label_username.Name = "label_username";
            this.label_username.Size = new System.Drawing.Size(58, 13);
            this.label_username.TabIndex = 1;
            this.label_username.Text = "Username";
            // 
            // textBox_username
            // 
            this.textBox_username.Location = new System.Drawing.Point(166, 56);
            this.textBox_username.Name = "textBox_username";
            this.textBox_username.Size = new System.Drawing.Size(262, 22);
            this.textBox_username.TabIndex = 2;
            this.textBox_username.Leave += new System.EventHandler(this.textBox_username_Leave);
            // 
            // label_password
            // 
            this.label_password.AutoSize = true;
            this.label_password.Location = new System.Drawing.Point(43, 87);
            this.label_password.Name = "label_password";
            this.label_password.Size = new System.Drawing.Size(56, 13);
            this.label_password.TabIndex = 3;
            this.label_password.Text = "Password";
            // 
            // textBox_password
            // 
            this.textBox_password.Location = new System.Drawing.Point(166, 84);
            this.textBox_password.Name = "textBox_password";
            this.textBox_password.Size = new System.Drawing.Size(262, 22);
            this.textBox_password.TabIndex = 4;
            this.textBox_password.UseSystemPasswordChar = true;
            // 
            // label_info
            // 
            this.label_info.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_info.ForeColor = System.Drawing.Color.Maroon;
            this.label_info.Location = new System.Drawing.Point(46, 247);
            this.label_info.Name = "label_info";
            this.label_info.Size = new System.Drawing.Size(419, 42);
            this.label_info.TabIndex = 5;
            // 
            // label_org
            // 
            this.label_org.AutoSize = true;
            this.label_org.Location = new System.Drawing.Point(46, 162);
            this.label_org.Name = "label_org";
            this.label_org.Size = new System.Drawing.Size(108, 13);
            this.label_org.TabIndex = 7;
            this.label_org.Text = "Select Client";
            this.label_org.Visible = false;
            // 
            // comboBox_org
            // 
            this.comboBox_org.FormattingEnabled = true;
            this.comboBox_org.Location = new System.Drawing.Point(166, 159);
            this.comboBox_org.Name = "comboBox_org";
            this.comboBox_org.Size = new System.Drawing.Size(262, 21);
            this.comboBox_org.TabIndex = 8;
            this.comboBox_org.Visible = false;
            this.comboBox_org.SelectedIndexChanged += new System.EventHandler(this.comboBox_org_SelectedIndexChanged);
            // 
            // label_device
            // 
            this.label_device.AutoSize = true;
            this.label_device.Location = new System.Drawing.Point(46, 197);
            this.label_device.Name = "label_device";
            this.label_device.Size = new System.Drawing.Size(73, 13);
            this.label_device.TabIndex = 9;
            this.label_device.Text = "Select Device";
            this.label_device.Visible = false;
            // 
            // radioButton_newDevice
            // 
            this.radioButton_newDevice.AutoSize = true;
            this.radioButton_newDevice.Location = new System.Drawing.Point(166, 197);
            this.radioButton_newDevice.Name = "radioButton_newDevice";
            this.radioButton_newDevice.Size = new System.Drawing.Size(84, 17);
            this.radioButton_newDevice.TabIndex = 10;
            this.radioButton_newDevice.TabStop = true;
            this.radioButton_newDevice.Text = "New Device";
            this.radioButton_newDevice.UseVisualStyleBackColor = true;
            this.radioButton_newDevice.Visible = false;
            // 
            // radioButton_existingDevice
            // 
            this.radioButton_existingDevice.AutoSize = true;
            this.radioButton_existingDevice.Location = new System.Drawing.Point(166, 221);
            this.radioButton_existingDevice.Name = "radioButton_existingDevice";
            this.radioButton_existingDevice.Size = new System.Drawing.Size(65, 17);
            this.radioButton_existingDevice.TabIndex = 11;
            this.radioButton_existingDevice.TabStop = true;
            this.radioButton_existingDevice.Text = "Existing";
            this.radioButton_existingDevice.UseVisualStyleBackColor = true;
            this.radioButton_existingDevice.Visible = false;
            this.radioButton_existingDevice.CheckedChanged += new System.EventHandler(this.radioButton_existingDevice_CheckedChanged);
            // 
            // comboBox_device
            // 
            this.comboBox_device.FormattingEnabled = true;
            this.comboBox_device.Location = new System.Drawing.Point(237, 220);
            this.comboBox_device.Name = "comboBox_device";
            this.comboBox_device.Size = new System.Drawing.Size(191, 21);
            this.comboBox_device.TabIndex = 12;
            this.comboBox_device.Visible = false;
            this.comboBox_device.SelectedIndexChanged += new System.EventHandler(this.comboBox_device_SelectedIndexChanged);
            // 
            // button_cancel
            // 
            this.button_cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_cancel.Location = new System.Drawing.Point(395, 14);
            this.button_cancel.Name = "button_cancel";
            this.button_cancel.Size = new System.Drawing.Size(75, 23);
            this.button_cancel.TabIndex = 17;
            this.button_cancel.Text = "Cancel";
            this.button_cancel.UseVisualStyleBackColor = true;
            this.button_cancel.Click += new System.EventHandler(this.button_cancel_Click);
            // 
            // button_login
            // 
            this.button_login.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_login.Location = new System.Drawing.Point(314, 14);
            this.button_login.Name = "button_login";
            this.button_login.Size = new System.Drawing.Size(75, 23);
            this.button_login.TabIndex = 16;
            this.button_login.Text = "Login";
            this.button_login.UseVisualStyleBackColor = true;
            this.button_login.Click += new System.EventHandler(this.button_login_Click);
            // 
            // panel_bottomline
            // 
            this.panel_bottomline.BackColor = System.Drawing.Color.Gainsboro;
            this.panel_bottomline.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel_bottomline.Location = new System.Drawing.Point(0, 0);
            this.panel_bottomline.Name = "panel_bottomline";
            this.panel_bottomline.Size = new System.Drawing.Size(482, 1);
            this.panel_bottomline.TabIndex = 10;
            // 
            // panel_bottombar
            // 
            this.panel_bottombar.Controls.Add(this.panel_bottomline);
            this.panel_bottombar.Controls.Add(this.button_login);
            this.panel_bottombar.Controls.Add(this.button_cancel);
            this.panel_bottombar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel_bottombar.Location = new System.Drawing.Point(0, 336);
            this.panel_bottombar.Name = "panel_bottombar";
            this.panel_bottombar.Size = new System.Drawing.Size(482, 50);
            this.panel_bottombar.TabIndex = 10;
            // 
            // label_checkservice
            // 
            this.label_checkservice.AutoSize = true;
            this.label_checkservice.Location = new System.Drawing.Point(46, 271);
            this.label_checkservice.Name = "label_checkservice";
            this.label_checkservice.Size = new System.Drawing.Size(215, 13);
            this.label_checkservice.TabIndex = 13;
            this.label_checkservice.Text = "Checking local ZalsaRia Sync Service";
            this.label_checkservice.Visible = false;
            // 
            // pictureBox_spinner
            // 
            this.pictureBox_spinner.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox_spinner.Image")));
            this.pictureBox_spinner.Location = new System.Drawing.Point(27, 270);
            this.pictureBox_spinner.Name = "pictureBox_spinner";
            this.pictureBox_spinner.Size = new System.Drawing.Size(16, 16);
            this.pictureBox_spinner.TabIndex = 16;
            this.pictureBox_spinner.TabStop = false;
            this.pictureBox_spinner.Visible = false;
            // 
            // button_localRefresh
            // 
            this.button_localRefresh.Location = new System.Drawing.Point(324, 266);
            this.button_localRefresh.Name = "button_localRefresh";
            this.button_localRefresh.Size = new System.Drawing.Size(54, 23);
            this.button_localRefresh.TabIndex = 14;
            this.button_localRefresh.Text = "Refresh";
            this.button_localRefresh.UseVisualStyleBackColor = true;
            this.button_localRefresh.Visible = false;
            this.button_localRefresh.Click += new System.EventHandler(this.Button_localRefreshClick);
            // 
            // linkLabel
            // 
            this.linkLabel.Location = new System.Drawing.Point(46, 302);
            this.linkLabel.Name = "linkLabel";
            this.linkLabel.Size = new System.Drawing.Size(424, 23);
            this.linkLabel.TabIndex = 15;
            this.linkLabel.TabStop = true;
            this.linkLabel.Text = "Click here to manage this device";
            this.linkLabel.Visible = false;
            this.linkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelLinkClicked);
            // 
            // label_Google2FA_PIN
            // 
            this.label_Google2FA_PIN.AutoSize = true;
            this.label_Google2FA_PIN.Location = new System.Drawing.Point(43, 118);
            this.label_Google2FA_PIN.Name = "label_Google2FA_PIN";
            this.label_Google2FA_PIN.Size = new System.Drawing.Size(86, 13);
            this.label_Google2FA_PIN.TabIndex = 5;
            this.label_Google2FA_PIN.Text = "Google 2FA PIN";
            this.label_Google2FA_PIN.Visible = false;
            // 
            // textBox_Google2FA_PIN
            // 
            this.textBox_Google2FA_PIN.Location = new System.Drawing.Point(166, 112);
            this.textBox_Google2FA_PIN.Name = "textBox_Google2FA_PIN";
            this.textBox_Google2FA_PIN.Size = new System.Drawing.Size(262, 22);
            this.textBox_Google2FA_PIN.TabIndex = 6;
            this.textBox_Google2FA_PIN.UseSystemPasswordChar = true;
            this.textBox_Google2FA_PIN.Visible = false;
            // 
            // FormMain
            // 
            this.AcceptButton = this.button_login;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.button_cancel;
            this.ClientSize = new System.Drawing.Size(482, 386);
            this.Controls.Add(this.textBox_Google2FA_PIN);
            this.Controls.Add(this.label_Google2FA_PIN);
            this.Controls.Add(this.linkLabel);
            this.Controls.Add(this.button_localRefresh);
            this.Controls.Add(this.pictureBox_spinner);
            this.Controls.Add(this.label_checkservice);
            this.Controls.Add(this.comboBox_device);
            this.Controls.Add(this.radioButton_existingDevice);
            this.Controls.Add(this.radioButton_newDevice);
            this.Controls.Add(this.label_device);
            this.Controls.Add(this.panel_bottombar);
            this.Controls.Add(this.comboBox_org);
            this.Controls.Add(this.label_org);
            this.Controls.Add(this.textBox_password);
            this.Controls.Add(this.label_password);
            this.Controls.Add(this.textBox_username);
            this.Controls.Add(this.label_username);
            this.Controls.Add(this.label_login);
            this.Controls.Add(this.label_info);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connect Device to ZalsaRia";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.panel_bottombar.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_spinner)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
