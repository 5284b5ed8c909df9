/*
 * Shows a single reusable, top-most dialog with a message and either an info or an error icon.
 * Callers go through the static ShowInstance overloads, which create the form on first use and
 * fill it only while it is hidden, so a message arriving while the dialog is visible is dropped.
 * Closing it by the user or with the button only hides the form, keeping the shared instance
 * usable for the next call.
 */
using PluginUpdater.common;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using SydeDex.Properties;

namespace SydeDex.dialog
{
    public class MessageDialog : Form
    {
        /// <summary>
        /// Created on first show and never cleared, so every later call reuses this form.
        /// </summary>
        private static MessageDialog _instance = null;
        public static readonly int INFO_MESSAGE = 1;
        public static readonly int ERROR_MESSAGE = 2;

        private IContainer components = null;
        private Panel panel1;
        private Button okBtn;
        private Label label1;
        private PictureBox infoIcon;
        private PictureBox errorIcon;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowInstance()
        {
            if (_instance == null)
            {
                _instance = new MessageDialog();
            }
            if (!_instance.Visible)
            {
                // Only the info icon is hidden here, so the error icon keeps whatever visibility
                // the last typed call left; on a fresh form it is visible.
                _instance.infoIcon.Hide();
                _instance.label1.Text = Updater.GetErrorMsg();
                _instance.Show();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowInstance(string message, int type)
        {
            if (_instance == null)
            {
                _instance = new MessageDialog();
            }
            if (!_instance.Visible)
            {
                // Any type other than INFO_MESSAGE, such as ERROR_MESSAGE or 0, shows the error
                // icon.
                if (INFO_MESSAGE == type)
                {
                    _instance.errorIcon.Hide();
                    _instance.infoIcon.Show();
                }
                else
                {
                    _instance.errorIcon.Show();
                    _instance.infoIcon.Hide();
                }
                _instance.label1.Text = message;
                _instance.Show();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private MessageDialog()
        {
            InitializeComponent();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Shutdown, exit and Task Manager closes proceed; any other close, such as the
            // title-bar X, is cancelled and the form hides, so _instance stays undisposed.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.ApplicationExitCall || e.CloseReason == CloseReason.TaskManagerClosing)
            {
                return;
            }

            e.Cancel = true;
            this.Hide();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void okBtn_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MessageDialog));
            this.panel1 = new Panel();
            this.okBtn = new Button();
            this.label1 = new Label();
            this.infoIcon = new PictureBox();
            this.errorIcon = new PictureBox();
            this.panel1.SuspendLayout();
            ((ISupportInitialize)this.infoIcon).BeginInit();
            ((ISupportInitialize)this.errorIcon).BeginInit();
            this.SuspendLayout();
            // panel1
            this.panel1.BackColor = Color.FromArgb(245, 246, 247);
            this.panel1.Controls.Add(this.okBtn);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 99);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(474, 55);
            this.panel1.TabIndex = 3;
            // okBtn
            this.okBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.okBtn.Location = new Point(362, 13);
            this.okBtn.Name = "okBtn";
            this.okBtn.Size = new Size(100, 30);
            this.okBtn.TabIndex = 0;
            this.okBtn.Text = "";
            this.okBtn.UseVisualStyleBackColor = true;
            this.okBtn.Click += new EventHandler(this.okBtn_Click);
            // label1
            this.label1.Location = new Point(117, 22);
            this.label1.Name = "label1";
            this.label1.Size = new Size(311, 62);
            this.label1.TabIndex = 4;
            this.label1.Text = "";
            this.label1.TextAlign = ContentAlignment.MiddleCenter;
            // infoIcon
            this.infoIcon.Image = (Image)resources.GetObject("infoIcon.Image");
            this.infoIcon.Location = new Point(36, 24);
            this.infoIcon.Name = "infoIcon";
            this.infoIcon.Size = new Size(60, 60);
            this.infoIcon.SizeMode = PictureBoxSizeMode.Zoom;
            this.infoIcon.TabIndex = 5;
            this.infoIcon.TabStop = false;
            // errorIcon
            this.errorIcon.Image = (Image)resources.GetObject("errorIcon.Image");
            this.errorIcon.Location = new Point(36, 24);
            this.errorIcon.Name = "errorIcon";
            this.errorIcon.Size = new Size(60, 60);
            this.errorIcon.SizeMode = PictureBoxSizeMode.Zoom;
            this.errorIcon.TabIndex = 5;
            this.errorIcon.TabStop = false;
            // MessageDialog
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(474, 154);
            this.Controls.Add(this.errorIcon);
            this.Controls.Add(this.infoIcon);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "";
            this.TopMost = true;
            this.panel1.ResumeLayout(false);
            ((ISupportInitialize)this.infoIcon).EndInit();
            ((ISupportInitialize)this.errorIcon).EndInit();
            this.ResumeLayout(false);
        }
    }
}
