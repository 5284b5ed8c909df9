/*
 * Keeps one About window per process. It is built on the first ShowInstance, and each call refills
 * its text with the product name, version and the UpdaterConstant contacts, so edited settings
 * show up. A user close only hides the window, so the same instance and its controls stay usable
 * for the next WM_SHOWME or menu call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PluginUpdater.common;
using SydeDex.Properties;

namespace SydeDex.dialog
{
    /// <summary>
    /// The program's name and version, and the support contacts of UpdaterConstant.
    /// </summary>
    public class About : Form
    {
        /// <summary>
        /// Set only by ShowInstance and never reset here; the form is hidden, not disposed, so the
        /// reference stays valid.
        /// </summary>
        private static About _instance = null;

        private Panel panel1;
        private Button okBtn;
        private Label info;

        public static void ShowInstance()
        {
            if (_instance == null)
            {
                _instance = new About();
            }
            // Rebuilt on every call rather than once in the constructor, so contact values changed
            // since the last showing appear.
            _instance.info.Text = Application.ProductName + " " + Application.ProductVersion + Environment.NewLine
                + "Điện thoại: " + UpdaterConstant.ABOUT_PHONE + Environment.NewLine
                + "Email: " + UpdaterConstant.ABOUT_EMAIL + Environment.NewLine
                + "Website: " + UpdaterConstant.ABOUT_WEB;
            _instance.Show();
        }

        private About()
        {
            InitializeComponent();
        }

        private void okBtn_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // System-driven closes go through unchanged so the hidden form does not hold up
            // logoff, Application.Exit or Task Manager.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.ApplicationExitCall || e.CloseReason == CloseReason.TaskManagerClosing)
            {
                return;
            }

            // Cancelling a user close keeps _instance alive; without it the next ShowInstance
            // would use a disposed form.
            e.Cancel = true;
            this.Hide();
        }

        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.okBtn = new Button();
            this.info = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // panel1
            this.panel1.BackColor = Color.FromArgb(245, 246, 247);
            this.panel1.Controls.Add(this.okBtn);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Size = new Size(400, 55);
            // okBtn
            this.okBtn.Location = new Point(288, 13);
            this.okBtn.Name = "okBtn";
            this.okBtn.Size = new Size(100, 30);
            this.okBtn.Text = "OK";
            this.okBtn.Click += new EventHandler(this.okBtn_Click);
            // info
            this.info.Location = new Point(31, 20);
            this.info.Name = "info";
            this.info.Size = new Size(350, 75);
            // About
            this.BackColor = Color.White;
            this.ClientSize = new Size(400, 154);
            this.Controls.Add(this.info);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = Resources.AppIcon;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Thông tin chung";
            this.TopMost = true;
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
