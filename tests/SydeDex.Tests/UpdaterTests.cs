/*
 * Tests SydeDex's update check, the download and install of an update, the proxy settings, the
 * About box and start-up against a local update server. UpdateServerFixture runs that server once
 * for all tests of the class. Every window is created and read on the fixture's STA thread through
 * Ui, which runs a call there with Control.Invoke and returns its result. The tests share static
 * settings in UpdaterConstant, licence files and registry keys, so parallel runs are turned off.
 * For the same reason each test's constructor reloads the configuration and hides open forms, and
 * tests that change settings or install restore them in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PluginUpdater.common;
using SydeDex.common;
using SydeDex.dialog;
using WebSocketsCmd.Server;
using Xunit;
using Config = SydeDex.common.PluginConfig;
using Resources = SydeDex.Properties.Resources;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeDex.Tests
{
    /// <summary>
    /// The update server stand-in on the port of SydeDex's ENPOINT_URL setting, and one thread
    /// with a message loop for the windows.
    /// </summary>
    public sealed class UpdateServerFixture : IDisposable
    {
        /// <summary>
        /// Temp file in which the server writes its records; the start-up test parses its last line
        /// as JSON.
        /// </summary>
        public readonly string Records = Path.GetTempFileName();
        private readonly UpdateServer.Server server;
        private Control ui;

        public UpdateServerFixture()
        {
            server = new UpdateServer.Server(8900, Records);
            server.Start();
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                // CreateControl gives the control a handle on this thread, which Invoke needs
                // before any call can be sent here.
                ui = new Control();
                ui.CreateControl();
                // Signalled before Application.Run, which does not return; the constructor waits
                // for the signal so that Ui never finds ui unset.
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
        }

        /// <summary>
        /// Invoke blocks until the call has run on the UI thread and passes its return value back,
        /// so every caller returns something, even if only 0.
        /// </summary>
        public T Ui<T>(Func<T> call) => (T)ui.Invoke(call);

        public void Dispose()
        {
            // Deletes the records file and the three licence files the tests may have written in
            // the config folder.
            server.Dispose();
            File.Delete(Records);
            foreach (var file in new[] { Config.LICENSE_FILE_NAME, Strings.LicenseClientFile, Strings.LicenseRegFile })
            {
                File.Delete(Path.Combine(Config.CONFIG_FOLDER, file));
            }
        }
    }

    public class UpdaterTests : IClassFixture<UpdateServerFixture>
    {
        private readonly UpdateServerFixture fixture;
        /// <summary>
        /// The installer the server offers: the dialogs must show its version 1.2.13 and its size
        /// in bytes, and the download must equal it byte for byte.
        /// </summary>
        private static readonly string Package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packages", "plugin-setup-1.2.13.exe");

        public UpdaterTests(UpdateServerFixture fixture)
        {
            this.fixture = fixture;
            // xUnit makes a new instance for each test, so reloading here undoes an ENPOINT_URL
            // changed by an earlier test, and hiding every open form lets Shown find only windows
            // this test opens.
            UpdaterConstant.LoadConfig();
            fixture.Ui(() => { Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Hide()); return 0; });
        }

        /// <summary>The licence list as WebSocketsCmd keeps it, with one domain.</summary>
        private static void Licence(string domain)
        {
            // The data report file is removed and the app config reloaded before the single
            // licence entry is written.
            File.Delete(Path.Combine(LicenseKey.CONFIG_FOLDER, "datareport.info"));
            global::PluginConfig.AppConfig.Config(false);
            LicenseKey.UpdateLicenseInfo(new WebSocketsCmd.Server.LicenseKeyInfo { official = true, Domain = domain, validFrom = "01/01/2026", validTo = "01/01/2027" });
        }

        /// <summary>
        /// Returns null when no visible form has that Name.
        /// </summary>
        private static Form Shown(string name) =>
            Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == name && f.Visible);

        /// <summary>
        /// Searches nested controls and takes the first match; a missing name throws.
        /// </summary>
        private static string Text(Form form, string control) => form.Controls.Find(control, true)[0].Text;

        /// <summary>
        /// Clicks a tray menu item, from the keyboard or with a mouse button as the menu passes it
        /// on, and gives back the window it left open.
        /// </summary>
        private Form ClickMenu(int item, string window, MouseButtons button = MouseButtons.None) => fixture.Ui(() =>
        {
            // Builds a fresh menu on a new ProcessIcon each time; item 0 opens About and item 2
            // runs the update check.
            var menuItem = new ContextMenus().Create(new ProcessIcon()).Items[item];
            if (button == MouseButtons.None)
            {
                menuItem.PerformClick();
            }
            else
            {
                // OnClick is protected, so reflection raises it with a MouseEventArgs, as a mouse
                // click would, for handlers that read the button.
                typeof(ToolStripItem).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(menuItem, new object[] { new MouseEventArgs(button, 1, 0, 0, 0) });
            }
            return Shown(window);
        });

        [Fact]
        public void MenuCheckOffersTheVersionOfALicensedDomain()
        {
            Licence("shop.example");
            // With a licensed domain, item 2 shows MainDialog with the offered version and the
            // package size.
            var dialog = ClickMenu(2, "MainDialog");
            Assert.NotNull(dialog);
            Assert.Contains("1.2.13", fixture.Ui(() => Text(dialog, "versionInfo")));
            Assert.Contains(new FileInfo(Package).Length + " bytes", fixture.Ui(() => Text(dialog, "versionInfo")));
        }

        [Fact]
        public void CheckOffersNothingWithoutALicensedDomain()
        {
            Licence("other.example");
            // With a domain that has no licence, the check offers nothing and reports this as
            // information, not as an error. The expected message ends right after
            // PHIEN_BAN_HIEN_TAI, whereas after an install it ends with the installed version.
            Assert.False(Updater.CheckForUpdate());
            Assert.Equal(MessageDialog.INFO_MESSAGE, Updater.GetMsgType());
            Assert.Equal(Resources.UPDATE_ERROR + Environment.NewLine + Resources.PHIEN_BAN_HIEN_TAI, Updater.GetErrorMsg());
        }

        [Fact]
        public void MenuCheckWithTheServerDownShowsTheError()
        {
            // Nothing listens on port 1 of the loopback address, so the request fails; the next
            // test's constructor restores the setting.
            UpdaterConstant.ENPOINT_URL = "http://127.0.0.1:1";
            var dialog = ClickMenu(2, "MessageDialog");
            Assert.NotNull(dialog);
            Assert.Equal(MessageDialog.ERROR_MESSAGE, Updater.GetMsgType());
            Assert.StartsWith(Resources.UPDATE_ERROR + Environment.NewLine, Updater.GetErrorMsg());
            Assert.Equal(Updater.GetErrorMsg(), fixture.Ui(() => Text(dialog, "label1")));
            // The dialog's label shows the same message, with the error icon and without the info
            // icon.
            Assert.True(fixture.Ui(() => dialog.Controls.Find("errorIcon", true)[0].Visible && !dialog.Controls.Find("infoIcon", true)[0].Visible));
        }

        [Fact]
        public void InstallStartsTheDownloadedPackageAndTheNextCheckFindsItsVersion()
        {
            Licence("shop.example");
            Assert.True(Updater.CheckForUpdate());
            // SETUP_FOLDER is joined to SETUP_NAME by plain concatenation. The old file is deleted
            // so that the byte comparison proves this download wrote it.
            var package = UpdateDialog.SETUP_FOLDER + UpdateDialog.SETUP_NAME;
            File.Delete(package);
            var dialog = fixture.Ui(() => { UpdateDialog.ShowInstance(); return Shown("UpdateDialog"); });
            // Polls the label for up to 100 × 100 ms.
            for (int i = 0; i < 100 && fixture.Ui(() => Text(dialog, "percentage")) != "Update Complete."; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(File.ReadAllBytes(Package), File.ReadAllBytes(package));
            try
            {
                // BeginInvoke posts the click without waiting, so the test thread can keep polling
                // while the install runs; the version is polled for up to 15 s.
                dialog.BeginInvoke((Action)(() => ((Button)dialog.Controls.Find("updateBtn", true)[0]).PerformClick()));
                for (int i = 0; i < 150 && Updater.GetCurrentVersion() != "1.2.13"; i++)
                {
                    Thread.Sleep(100);
                }
                // With 1.2.13 installed the server offers nothing newer, and the message ends with
                // that version.
                Assert.False(Updater.CheckForUpdate());
                Assert.Equal(MessageDialog.INFO_MESSAGE, Updater.GetMsgType());
                Assert.EndsWith(Resources.PHIEN_BAN_HIEN_TAI + "1.2.13", Updater.GetErrorMsg());
            }
            finally
            {
                // Removes the installed version from the registry so that later checks offer the
                // update again; false means no error when the key is absent.
                Registry.LocalMachine.DeleteSubKeyTree(UpdaterConstant.REG_SUBKEY + UpdaterConstant.APP_KEY, false);
            }
        }

        [Fact]
        public void UpdateDialogOpensAgainAfterAFailedDownload()
        {
            Licence("shop.example");
            // A second server answers the check on port 8901 and is disposed when the block ends,
            // so the download that follows finds nothing there.
            using (var gone = new UpdateServer.Server(8901, fixture.Records))
            {
                gone.Start();
                UpdaterConstant.ENPOINT_URL = "http://127.0.0.1:8901";
                Assert.True(Updater.CheckForUpdate());
            }
            var failed = fixture.Ui(() => { UpdateDialog.ShowInstance(); return Shown("UpdateDialog"); });
            // The failed dialog must close itself within about 10 s.
            for (int i = 0; i < 100 && !failed.IsDisposed; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(failed.IsDisposed);

            // Restores the working address; a new check and ShowInstance must then give a new
            // dialog rather than the disposed one.
            UpdaterConstant.LoadConfig();
            Assert.True(Updater.CheckForUpdate());
            var dialog = fixture.Ui(() => { UpdateDialog.ShowInstance(); return Shown("UpdateDialog"); });
            Assert.NotNull(dialog);
            Assert.NotSame(failed, dialog);
        }

        [Fact]
        public void ConfigurationSaveKeepsTheProxySettingsForLoadConfig()
        {
            try
            {
                fixture.Ui(() =>
                {
                    // The window is filled in and saved on the UI thread, as a user would do it.
                    var window = new Configuration();
                    window.Show();
                    ((CheckBox)window.Controls.Find("useProxy", true)[0]).Checked = true;
                    window.Controls.Find("proxyHost", true)[0].Text = "proxy.local";
                    window.Controls.Find("proxyPort", true)[0].Text = "3128";
                    window.Controls.Find("proxyUser", true)[0].Text = "alice";
                    window.Controls.Find("proxypass", true)[0].Text = "secret";
                    ((Button)window.Controls.Find("updateBtn", true)[0]).PerformClick();
                    return 0;
                });
                // Clearing the values in memory makes LoadConfig prove that it reads the saved
                // values back.
                UpdaterConstant.PROXY = false;
                UpdaterConstant.PROXY_HOST = UpdaterConstant.PROXY_PORT = UpdaterConstant.PROXY_USER = UpdaterConstant.PROXY_PASS = "";
                UpdaterConstant.LoadConfig();
                Assert.True(UpdaterConstant.PROXY);
                Assert.Equal(new[] { "proxy.local", "3128", "alice", "secret" },
                    new[] { UpdaterConstant.PROXY_HOST, UpdaterConstant.PROXY_PORT, UpdaterConstant.PROXY_USER, UpdaterConstant.PROXY_PASS });
            }
            finally
            {
                // Resetting the settings keeps the saved proxy out of later tests.
                Properties.Settings.Default.Reset();
            }
        }

        [Fact]
        public void AboutShowsTheContacts()
        {
            // Item 0, clicked with the left button, opens About, whose text carries ABOUT_EMAIL.
            var about = ClickMenu(0, "About", MouseButtons.Left);
            Assert.NotNull(about);
            Assert.Contains(UpdaterConstant.ABOUT_EMAIL, fixture.Ui(() => Text(about, "info")));
        }

        [Fact]
        public void StartReportsTheRecordAndASecondStartEnds()
        {
            Licence("shop.example");
            // Deleted so that its presence at the end shows that this start wrote it.
            File.Delete(Path.Combine(Config.CONFIG_FOLDER, Strings.LicenseClientFile));
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SydeDex.exe");
            // The app runs under mono as a separate process, in its own folder.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (var program = Process.Start(start))
            {
                try
                {
                    // Waits up to 15 s for the server's first record.
                    for (int i = 0; i < 150 && new FileInfo(fixture.Records).Length == 0; i++)
                    {
                        Thread.Sleep(100);
                    }
                    using (var second = Process.Start(start))
                    {
                        // A second copy must exit within 10 s while the first keeps running.
                        Assert.True(second.WaitForExit(10000), "a second copy kept running");
                    }
                    Assert.False(program.HasExited);
                }
                finally
                {
                    // Killed in finally so that a failed check leaves no process behind.
                    program.Kill();
                }
            }
            // The last record must name the licensed domain and the signer's certificate; the
            // client licence file must exist and the registration file must not.
            var record = JObject.Parse(File.ReadLines(fixture.Records).Last());
            Assert.Contains("shop.example", (string)record["Domain"]);
            Assert.Contains("Security Test Signer", (string)record["CertInfo"]);
            Assert.True(File.Exists(Path.Combine(Config.CONFIG_FOLDER, Strings.LicenseClientFile)));
            Assert.False(File.Exists(Path.Combine(Config.CONFIG_FOLDER, Strings.LicenseRegFile)));
        }
    }
}
