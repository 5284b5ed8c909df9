/*
 * Announces the version that the update check found, reusing one window for the whole process.
 * Each ShowWindow call reads the version, release date and byte size fresh from Updater, so a
 * later check's result replaces the earlier text. The update button hides this window and passes
 * control to UpdateDialog.ShowInstance. The later button and a user close only hide it, so the
 * timer can show the same instance again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PluginUpdater.common;
using SydeDex.Properties;

namespace SydeDex.dialog
{
    /// <summary>
    /// Tells of the new version that Updater.CheckForUpdate found: its number, release date and
    /// size. Update hides this window and downloads the package in UpdateDialog.
    /// </summary>
    public class MainDialog : Form
    {
        /// <summary>
        /// Created lazily by ShowWindow; never cleared because the form is only hidden.
        /// </summary>
        private static MainDialog _instance = null;

        private Panel panel1;
        private Button closeBtn;
        private Button updateBtn;
        private Label label1;
        private Label versionInfo;

        public static void ShowWindow()
        {
            if (_instance == null)
            {
                _instance = new MainDialog();
            }
            // The size is shown exactly as Updater returns it, followed by the unit bytes.
            _instance.versionInfo.Text = "Phiên bản mới: " + Updater.GetLatestVersion() + Environment.NewLine
                + "Ngày phát hành: " + Updater.GetReleaseDate() + Environment.NewLine
                + "Dung lượng: " + Updater.GetFileSize() + " bytes";
            _instance.Show();
        }

        private MainDialog()
        {
            InitializeComponent();
        }

        private void updateBtn_Click(object sender, EventArgs e)
        {
            this.Hide();
            UpdateDialog.ShowInstance();
        }

        private void closeBtn_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Same rule as About: shutdown, Application.Exit and Task Manager closes proceed, and
            // any other close becomes a Hide so _instance stays usable.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.ApplicationExitCall || e.CloseReason == CloseReason.TaskManagerClosing)
            {
                return;
            }

            e.Cancel = true;
            this.Hide();
        }

        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.closeBtn = new Button();
            this.updateBtn = new Button();
            this.label1 = new Label();
            this.versionInfo = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // panel1
            this.panel1.BackColor = Color.FromArgb(245, 246, 247);
            this.panel1.Controls.Add(this.closeBtn);
            this.panel1.Controls.Add(this.updateBtn);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Size = new Size(474, 55);
            // closeBtn
            this.closeBtn.Location = new Point(253, 13);
            this.closeBtn.Name = "closeBtn";
            this.closeBtn.Size = new Size(100, 30);
            this.closeBtn.Text = "Để sau";
            this.closeBtn.Click += new EventHandler(this.closeBtn_Click);
            // updateBtn
            this.updateBtn.Location = new Point(362, 13);
            this.updateBtn.Name = "updateBtn";
            this.updateBtn.Size = new Size(100, 30);
            this.updateBtn.Text = "Cập nhật";
            this.updateBtn.Click += new EventHandler(this.updateBtn_Click);
            // label1
            this.label1.AutoSize = true;
            this.label1.Location = new Point(31, 20);
            this.label1.Name = "label1";
            this.label1.Text = "Đã có phiên bản mới của Plugin.";
            // versionInfo
            this.versionInfo.Location = new Point(31, 45);
            this.versionInfo.Name = "versionInfo";
            this.versionInfo.Size = new Size(410, 50);
            // MainDialog
            this.BackColor = Color.White;
            this.ClientSize = new Size(474, 154);
            this.Controls.Add(this.versionInfo);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = Resources.AppIcon;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Cập nhật Plugin";
            this.TopMost = true;
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
