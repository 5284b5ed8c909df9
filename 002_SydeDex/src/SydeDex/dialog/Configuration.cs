/*
 * A settings window for the updater's proxy and automatic update check. The constructor copies the
 * current values from UpdaterConstant into the controls. The CheckedChanged handlers then keep
 * each group's fields enabled only while that group's checkbox is ticked. Saving writes the proxy
 * values back through UpdaterConstant.UpdateConfig, reloads the configuration and disposes the
 * form. A close started by the user also disposes the form, while closes caused by the system go
 * ahead normally.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PluginUpdater.common;
using SydeDex.common;

namespace SydeDex.dialog
{
    public class Configuration : Form
    {
        private IContainer components;
        private Panel panel1;
        private Button button2;
        private Button updateBtn;
        private GroupBox groupBox1;
        private Label proxyHostLbl;
        private TextBox proxyHost;
        private TextBox proxyPort;
        private Label proxyPortLbl;
        private TextBox proxypass;
        private Label proxyPassLbl;
        private TextBox proxyUser;
        private Label proxyUserLbl;
        private GroupBox groupBox2;
        private Label label5;
        private ComboBox interval;
        private Label label6;
        private CheckBox useProxy;
        private CheckBox autoCheckUpdate;
        private CheckBox showPasswod;

        #region Init

        public Configuration()
        {
            InitializeComponent();
            // Init proxy config
            useProxy.Checked = UpdaterConstant.PROXY;
            proxyHost.Text = UpdaterConstant.PROXY_HOST;
            proxyPort.Text = UpdaterConstant.PROXY_PORT;
            proxyUser.Text = UpdaterConstant.PROXY_USER;
            proxypass.Text = UpdaterConstant.PROXY_PASS;
            // Init auto check update config
            autoCheckUpdate.Checked = UpdaterConstant.AUTO_CHECK_UPDATE;
            // TIMER_INTERVAL is in milliseconds and 3600000 ms is one hour, so integer division
            // gives whole hours: 7200000 becomes 2 and selects item "2", while 5400000 truncates
            // to 1. Anything under one hour gives 0 and falls into the default branch.
            int checkInterval = UpdaterConstant.TIMER_INTERVAL / 3600000;
            if (checkInterval < 1 || checkInterval > 24)
            {
                interval.Text = "1";
            }
            else
            {
                // A value from 1 to 24 that is not one of the list entries, such as 3, matches
                // nothing and leaves the selection empty.
                foreach (var item in interval.Items)
                {
                    if (checkInterval == int.Parse(item + ""))
                    {
                        interval.SelectedItem = item;
                    }
                }
            }
            // Assigning false over the default unchecked state raises no CheckedChanged event, so
            // these explicit calls are what grey out the dependent controls at startup.
            if (!autoCheckUpdate.Checked)
            {
                _disableCheckUpdate();
            }
            if (!useProxy.Checked)
            {
                _disableProxy();
            }

            //Luôn tự động kiểm tra cập nhật
            autoCheckUpdate.Checked = true;
            autoCheckUpdate.Enabled = false;
            // This call must come after the assignment above. Setting Checked to true fires
            // autoCheckUpdate_CheckedChanged, which re-enables the interval controls, and this
            // line disables them again while the checkbox itself stays locked.
            _disableCheckUpdate();
        }

        private void _disableProxy()
        {
            proxyHostLbl.Enabled = false;
            proxyHost.Enabled = false;
            proxyPortLbl.Enabled = false;
            proxyPort.Enabled = false;
            proxyUserLbl.Enabled = false;
            proxyUser.Enabled = false;
            proxyPassLbl.Enabled = false;
            proxypass.Enabled = false;
            showPasswod.Enabled = false;
        }

        private void _enableProxy()
        {
            proxyHostLbl.Enabled = true;
            proxyHost.Enabled = true;
            proxyPortLbl.Enabled = true;
            proxyPort.Enabled = true;
            proxyUserLbl.Enabled = true;
            proxyUser.Enabled = true;
            proxyPassLbl.Enabled = true;
            proxypass.Enabled = true;
            showPasswod.Enabled = true;
        }

        private void _disableCheckUpdate()
        {
            label5.Enabled = false;
            interval.Enabled = false;
            label6.Enabled = false;
        }

        private void _enableCheckUpdate()
        {
            label5.Enabled = true;
            interval.Enabled = true;
            label6.Enabled = true;
        }

        private void showPasswod_CheckedChanged(object sender, EventArgs e)
        {
            proxypass.UseSystemPasswordChar = !showPasswod.Checked;
        }

        private void useProxy_CheckedChanged(object sender, EventArgs e)
        {
            if(useProxy.Checked)
            {
                _enableProxy();
            }
            else
            {
                _disableProxy();
            }
        }

        private void autoCheckUpdate_CheckedChanged(object sender, EventArgs e)
        {
            if(autoCheckUpdate.Checked)
            {
                _enableCheckUpdate();
            }
            else
            {
                _disableCheckUpdate();
            }
        }

        /// <summary>
        /// Writes the proxy checkbox and the four proxy text fields under their config keys. It
        /// then calls LoadConfig so the UpdaterConstant fields pick up the new values before the
        /// confirmation is shown and the form is disposed.
        /// </summary>
        private void updateBtn_Click(object sender, EventArgs e)
        {
            UpdaterConstant.UpdateConfig("PROXY", useProxy.Checked);
            UpdaterConstant.UpdateConfig("PROXY_HOST", proxyHost.Text);
            UpdaterConstant.UpdateConfig("PROXY_PORT", proxyPort.Text);
            UpdaterConstant.UpdateConfig("PROXY_USER", proxyUser.Text);
            UpdaterConstant.UpdateConfig("PROXY_PASS", proxypass.Text);
            UpdaterConstant.LoadConfig();

            MessageDialog.ShowInstance("Lưu cấu hình thành công!", MessageDialog.INFO_MESSAGE);
            Dispose();
        }

        #endregion Init

        /// <summary>
        /// Windows shutdown, Application.Exit and Task Manager closes return without setting
        /// e.Cancel, so they proceed normally. Any other reason, such as the title-bar close
        /// button, is cancelled and the form is disposed directly instead.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
           if(e.CloseReason == CloseReason.WindowsShutDown)
            {
                return;
            }
            else if(e.CloseReason == CloseReason.ApplicationExitCall)
            {
                return;
            }
            else if(e.CloseReason == CloseReason.TaskManagerClosing)
            {
                return;
            }
            e.Cancel = true;
            Dispose();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The interval list offers the hour values 1, 2, 6 and 12 as strings, which the
        /// constructor matches by parsing each item to int.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Configuration));
            panel1 = new Panel();
            button2 = new Button();
            updateBtn = new Button();
            groupBox1 = new GroupBox();
            showPasswod = new CheckBox();
            proxyPort = new TextBox();
            proxyPortLbl = new Label();
            proxypass = new TextBox();
            proxyPassLbl = new Label();
            proxyUser = new TextBox();
            proxyUserLbl = new Label();
            proxyHost = new TextBox();
            proxyHostLbl = new Label();
            useProxy = new CheckBox();
            groupBox2 = new GroupBox();
            autoCheckUpdate = new CheckBox();
            interval = new ComboBox();
            label6 = new Label();
            label5 = new Label();
            panel1.SuspendLayout();
            groupBox1.SuspendLayout();
            groupBox2.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = Color.FromArgb(245, 246, 247);
            panel1.Controls.Add(button2);
            panel1.Controls.Add(updateBtn);
            panel1.Dock = DockStyle.Bottom;
            panel1.Location = new Point(0, 364);
            panel1.Name = "panel1";
            panel1.Size = new Size(465, 55);
            panel1.TabIndex = 3;
            // 
            // button2
            // 
            button2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button2.Location = new Point(244, 13);
            button2.Name = "button2";
            button2.Size = new Size(100, 30);
            button2.TabIndex = 1;
            button2.Text = "Close";
            button2.UseVisualStyleBackColor = true;
            button2.Click += new EventHandler(button2_Click);
            // 
            // updateBtn
            // 
            updateBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            updateBtn.Location = new Point(353, 13);
            updateBtn.Name = "updateBtn";
            updateBtn.Size = new Size(100, 30);
            updateBtn.TabIndex = 0;
            updateBtn.Text = "Save";
            updateBtn.UseVisualStyleBackColor = true;
            updateBtn.Click += new EventHandler(updateBtn_Click);
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(showPasswod);
            groupBox1.Controls.Add(proxyPort);
            groupBox1.Controls.Add(proxyPortLbl);
            groupBox1.Controls.Add(proxypass);
            groupBox1.Controls.Add(proxyPassLbl);
            groupBox1.Controls.Add(proxyUser);
            groupBox1.Controls.Add(proxyUserLbl);
            groupBox1.Controls.Add(proxyHost);
            groupBox1.Controls.Add(proxyHostLbl);
            groupBox1.Controls.Add(useProxy);
            groupBox1.Location = new Point(12, 12);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(441, 184);
            groupBox1.TabIndex = 4;
            groupBox1.TabStop = false;
            groupBox1.Text = "Proxy";
            // 
            // showPasswod
            // 
            showPasswod.AutoSize = true;
            showPasswod.Location = new Point(246, 139);
            showPasswod.Name = "showPasswod";
            showPasswod.Size = new Size(98, 17);
            showPasswod.TabIndex = 3;
            showPasswod.Text = "Show password";
            showPasswod.UseVisualStyleBackColor = true;
            showPasswod.CheckedChanged += new EventHandler(showPasswod_CheckedChanged);
            // 
            // proxyPort
            // 
            proxyPort.Location = new Point(45, 116);
            proxyPort.Name = "proxyPort";
            proxyPort.Size = new Size(151, 20);
            proxyPort.TabIndex = 2;
            // 
            // proxyPortLbl
            // 
            proxyPortLbl.AutoSize = true;
            proxyPortLbl.Location = new Point(42, 99);
            proxyPortLbl.Name = "proxyPortLbl";
            proxyPortLbl.Size = new Size(57, 13);
            proxyPortLbl.TabIndex = 1;
            proxyPortLbl.Text = "Port";
            // 
            // proxypass
            // 
            proxypass.Location = new Point(246, 116);
            proxypass.Name = "proxypass";
            proxypass.Size = new Size(151, 20);
            proxypass.TabIndex = 2;
            proxypass.UseSystemPasswordChar = true;
            // 
            // proxyPassLbl
            // 
            proxyPassLbl.AutoSize = true;
            proxyPassLbl.Location = new Point(243, 99);
            proxyPassLbl.Name = "proxyPassLbl";
            proxyPassLbl.Size = new Size(56, 13);
            proxyPassLbl.TabIndex = 1;
            proxyPassLbl.Text = "Password";
            // 
            // proxyUser
            // 
            proxyUser.Location = new Point(246, 70);
            proxyUser.Name = "proxyUser";
            proxyUser.Size = new Size(151, 20);
            proxyUser.TabIndex = 2;
            // 
            // proxyUserLbl
            // 
            proxyUserLbl.AutoSize = true;
            proxyUserLbl.Location = new Point(243, 53);
            proxyUserLbl.Name = "proxyUserLbl";
            proxyUserLbl.Size = new Size(58, 13);
            proxyUserLbl.TabIndex = 1;
            proxyUserLbl.Text = "User name";
            // 
            // proxyHost
            // 
            proxyHost.Location = new Point(45, 70);
            proxyHost.Name = "proxyHost";
            proxyHost.Size = new Size(151, 20);
            proxyHost.TabIndex = 2;
            // 
            // proxyHostLbl
            // 
            proxyHostLbl.AutoSize = true;
            proxyHostLbl.Location = new Point(42, 53);
            proxyHostLbl.Name = "proxyHostLbl";
            proxyHostLbl.Size = new Size(68, 13);
            proxyHostLbl.TabIndex = 1;
            proxyHostLbl.Text = "Host";
            // 
            // useProxy
            // 
            useProxy.AutoSize = true;
            useProxy.Location = new Point(20, 29);
            useProxy.Name = "useProxy";
            useProxy.Size = new Size(108, 17);
            useProxy.TabIndex = 0;
            useProxy.Text = "Use proxy";
            useProxy.UseVisualStyleBackColor = true;
            useProxy.CheckedChanged += new EventHandler(useProxy_CheckedChanged);
            // 
            // groupBox2
            // 
            groupBox2.Controls.Add(autoCheckUpdate);
            groupBox2.Controls.Add(interval);
            groupBox2.Controls.Add(label6);
            groupBox2.Controls.Add(label5);
            groupBox2.Location = new Point(12, 210);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new Size(440, 113);
            groupBox2.TabIndex = 5;
            groupBox2.TabStop = false;
            groupBox2.Text = "Update";
            // 
            // autoCheckUpdate
            // 
            autoCheckUpdate.AutoSize = true;
            autoCheckUpdate.Location = new Point(19, 28);
            autoCheckUpdate.Name = "autoCheckUpdate";
            autoCheckUpdate.Size = new Size(150, 17);
            autoCheckUpdate.TabIndex = 3;
            autoCheckUpdate.Text = "Check for updates automatically";
            autoCheckUpdate.UseVisualStyleBackColor = true;
            autoCheckUpdate.CheckedChanged += new EventHandler(autoCheckUpdate_CheckedChanged);
            // 
            // interval
            // 
            interval.FormattingEnabled = true;
            interval.Items.AddRange(new object[] { "1", "2", "6", "12" });
            interval.Location = new Point(206, 53);
            interval.Name = "interval";
            interval.Size = new Size(52, 21);
            interval.TabIndex = 2;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(265, 57);
            label6.Name = "label6";
            label6.Size = new Size(36, 13);
            label6.TabIndex = 1;
            label6.Text = "hours";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(42, 57);
            label5.Name = "label5";
            label5.Size = new Size(158, 13);
            label5.TabIndex = 1;
            label5.Text = "Check for updates every";
            // 
            // Configuration
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            ClientSize = new Size(465, 419);
            Controls.Add(groupBox2);
            Controls.Add(groupBox1);
            Controls.Add(panel1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Configuration";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Configuration";
            TopMost = true;
            panel1.ResumeLayout(false);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            ResumeLayout(false);
        }
    }
}
