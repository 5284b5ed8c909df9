/*
 * Drives the download and launch of an update installer through one reusable form. ShowInstance
 * creates or revives the form, resets its progress display, and builds a client certificate from
 * base64 data in KeyCTX. It then hands a certificate-bearing web client and the form to
 * Updater.DownloadUpdatePackage. That call reports back through InvokeChangeProgressBar,
 * InvokeDownloadComplete and InvokeErrorMessage. After a download, the update button starts the
 * installer from SETUP_FOLDER. Cancelling, or closing the window by hand, stops the pending
 * download and hides the form.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Diagnostics;
using PluginUpdater.common;
using SydeDex.Properties;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using SydeDex.common;

namespace SydeDex.dialog
{
    public class UpdateDialog : Form
    {
        private static readonly ILog _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);
        /// <summary>
        /// Rebuilt in ShowInstance whenever it is null or disposed.
        /// </summary>
        private static UpdateDialog _instance = null;
        public static readonly string SETUP_NAME = "VnEdoc Signing Plugin.exe";
        /// <summary>
        /// Ends with a backslash, so installBtn_Click appends SETUP_NAME to it directly.
        /// </summary>
        public static readonly string SETUP_FOLDER = Path.GetTempPath() + KeyCTX.CONFIG_FOLDER_DPC + @"\UpdateFiles\";

        /// <summary>
        /// Replaced on each ShowInstance; Cancel uses it to stop the running download.
        /// </summary>
        private WebClient _client;
        private IContainer components = null;
        private ProgressBar downloadBar;
        private Label label1;
        private Button button1;
        private Button updateBtn;
        private Panel panel1;
        private Label sizeValue;
        private Label percentage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private UpdateDialog()
        {
            InitializeComponent();
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowInstance()
        {
            _LOG.Info("SHOW UPDATE DIALOG CLIENT");
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new UpdateDialog();
            }

            _instance.Show();
            // Reset on every show because a reused form may still hold values from an earlier
            // download.
            _instance.downloadBar.Value = 0;
            _instance.percentage.Text = "0%";
            _instance.sizeValue.Text = "0";
            //load certificate
            byte[] cert = null;
            string password = "";
            try
            {
                // Both the certificate and its password arrive base64-encoded; a decode failure is
                // logged and rethrown, so no download starts.
                cert = Convert.FromBase64String(KeyCTX.CLIENT_P12_PATH);
                byte[] pass = Convert.FromBase64String(KeyCTX.PASSWORD_P12);
                password = System.Text.Encoding.UTF8.GetString(pass);
            }
            catch (Exception e)
            {
                _LOG.Info("Error: loading certificate: " + e.Message);
                throw new Exception(e.Message, e);
            }
            X509Certificate2 certificate = new X509Certificate2(cert, password, X509KeyStorageFlags.Exportable);

            _instance._client = new Updater.CertificateWebClient(certificate);

            Updater.DownloadUpdatePackage( _instance._client, _instance);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HideInstance()
        {
            if (_instance != null && _instance.Visible)
            {
                _instance.Hide();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeChangeProgressBar(int value, long total, long received)
        {
            // Invoke runs this on the form's UI thread and blocks until it finishes, so the caller
            // may be on any thread.
            MethodInvoker m = () =>
            {
                // value must lie within the bar's default 0 to 100 range, or setting it throws.
                _instance.downloadBar.Value = value;
                // Example: total 5242880 and received 2621440 bytes give 5 and 2.5 MB, shown as
                // "2.5 of 5 MB"; the #.## format prints zero as an empty string.
                double totalMB = total * 1.0d / (1024 * 1024);
                double receivedMB = received * 1.0d / (1024 * 1024);
                _instance.sizeValue.Text = receivedMB.ToString("#.##") + " of " + totalMB.ToString("#.##") + " MB";
                _instance.percentage.Text = value.ToString() + "%";
            };
            this.Invoke(m);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeErrorMessage(string message)
        {
            _LOG.Error("Error: downloading: " + message);
            // The form is disposed rather than hidden, so the next ShowInstance sees IsDisposed
            // and builds a new one.
            base.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeDownloadComplete()
        {
            _LOG.Info("--------- ON DOWLOAD COMPLETE ---------");
            // Enables the update button and gives it a hand cursor to show that the installer can
            // now be launched.
            updateBtn.Enabled = true;
            updateBtn.Cursor = Cursors.Hand;
            label1.Text = "Your app has been updated!";
            percentage.Text = "Update Complete.";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Cancel()
        {
            // Exceptions are only written to the console, so if CancelAsync throws, the Hide call
            // is skipped.
            try
            {
                // _client is null when no download was set up on this form, for example if
                // certificate loading threw.
                if (_client != null)
                {
                    _client.CancelAsync();
                }
                this.Hide();
                _LOG.Info("Next time to check update: " + UpdaterConstant.NextUpdateTime); 
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void installBtn_Click(object sender, EventArgs e)
        {
            _LOG.Info("Start install: " + SETUP_NAME);
            string path = SETUP_FOLDER + SETUP_NAME;

            try
            {
                // A missing or failing installer is reported in a message box, and the dialog
                // still hides afterwards.
                Process.Start(path);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Update Error: " + ex.Message);
            }

            _instance.Hide();
            _LOG.Info("Next time to check update: " + UpdaterConstant.NextUpdateTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void button1_Click(object sender, EventArgs e)
        {
            _LOG.Info("Cancel Install");
            Cancel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only shutdown, exit and Task Manager closes proceed; a user close is cancelled and
            // routed to Cancel, which stops the download and hides the form.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.ApplicationExitCall || e.CloseReason == CloseReason.TaskManagerClosing)
            {
                return;
            }

            e.Cancel = true;
            Cancel();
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UpdateDialog));
            this.downloadBar = new ProgressBar();
            this.label1 = new Label();
            this.button1 = new Button();
            this.updateBtn = new Button();
            this.panel1 = new Panel();
            this.sizeValue = new Label();
            this.percentage = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // downloadBar
            this.downloadBar.Location = new Point(33, 40);
            this.downloadBar.Name = "downloadBar";
            this.downloadBar.Size = new Size(452, 23);
            this.downloadBar.TabIndex = 0;
            // label1
            this.label1.AutoSize = true;
            this.label1.Location = new Point(31, 24);
            this.label1.Name = "label1";
            this.label1.Size = new Size(182, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "";
            // button1
            this.button1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.button1.Location = new Point(298, 13);
            this.button1.Name = "button1";
            this.button1.Size = new Size(100, 30);
            this.button1.TabIndex = 1;
            this.button1.Text = "";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // updateBtn
            this.updateBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.updateBtn.Location = new Point(407, 13);
            this.updateBtn.Name = "updateBtn";
            this.updateBtn.Size = new Size(100, 30);
            this.updateBtn.TabIndex = 0;
            this.updateBtn.Text = "";
            this.updateBtn.UseVisualStyleBackColor = true;
            this.updateBtn.Click += new EventHandler(this.installBtn_Click);
            // panel1
            this.panel1.BackColor = Color.FromArgb(245, 246, 247);
            this.panel1.Controls.Add(this.button1);
            this.panel1.Controls.Add(this.updateBtn);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 97);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(519, 55);
            this.panel1.TabIndex = 2;
            // sizeValue
            this.sizeValue.AutoSize = true;
            this.sizeValue.Location = new Point(32, 66);
            this.sizeValue.Name = "sizeValue";
            this.sizeValue.Size = new Size(24, 13);
            this.sizeValue.TabIndex = 3;
            this.sizeValue.Text = "0";
            // percentage
            this.percentage.Location = new Point(422, 66);
            this.percentage.Name = "percentage";
            this.percentage.Size = new Size(66, 13);
            this.percentage.TabIndex = 4;
            this.percentage.Text = "0%";
            this.percentage.TextAlign = ContentAlignment.MiddleRight;
            // UpdateDialog
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(519, 152);
            this.Controls.Add(this.percentage);
            this.Controls.Add(this.sizeValue);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.downloadBar);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "";
            this.TopMost = true;
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
