using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using PluginUpdater.common;
using SydeDex.common;
using SydeDex.dialog;

namespace SydeDex
{
    static class Program
    {
        private static readonly ILog _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;

        // The running copy holds a lock on this file while it runs. A named Mutex would do on
        // Windows, but Mono does not share named mutexes between processes; a file lock is shared
        // on both.
        private static FileStream _instanceLock;

        /// <summary>
        /// Keeps one copy running: a second launch posts WM_SHOWME to the running copy and ends.
        /// Loads the configuration, saves and reports the installation record, shows the tray icon
        /// and checks for updates every TIMER_INTERVAL while AUTO_CHECK_UPDATE.
        /// </summary>
        [STAThread]
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            UpdaterConstant.LoadConfig();
            Directory.CreateDirectory(PluginConfig.CONFIG_FOLDER);
            _instanceLock = new FileStream(Path.Combine(PluginConfig.CONFIG_FOLDER, "SydeDex.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                _instanceLock.Lock(0, 1);
            }
            catch (Exception ex)
            {
                _LOG.Info("SydeDex is already running: " + ex.Message);
                try
                {
                    SingleInstanceApp.PostMessage(HWND_BROADCAST, SingleInstanceApp.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                }
                catch (Exception e)
                {
                    _LOG.Info("WM_SHOWME was not posted: " + e.Message);
                }
                return;
            }
            try
            {
                Application.AddMessageFilter(new ShowMeFilter(SingleInstanceApp.WM_SHOWME));
            }
            catch (Exception ex)
            {
                _LOG.Info("WM_SHOWME is not answered: " + ex.Message);
            }
            PluginConfig.SaveInfo();
            PluginConfig.UpdateLicenseKey();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (ProcessIcon pi = new ProcessIcon())
            {
                pi.Display();
                Timer timer = new Timer();
                timer.Interval = UpdaterConstant.TIMER_INTERVAL;
                timer.Tick += new EventHandler(Timer_Tick);
                UpdaterConstant.NextUpdateTime = DateTime.Now.AddMilliseconds(timer.Interval);
                timer.Start();
                Application.Run();
            }
        }

        /// <summary>
        /// Opens About when a second launch posts WM_SHOWME.
        /// </summary>
        private class ShowMeFilter : IMessageFilter
        {
            private readonly int message;

            public ShowMeFilter(int message)
            {
                this.message = message;
            }

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == message)
                {
                    About.ShowInstance();
                    return true;
                }
                return false;
            }
        }

        private static void Timer_Tick(object sender, EventArgs e)
        {
            UpdaterConstant.NextUpdateTime = DateTime.Now.AddMilliseconds(UpdaterConstant.TIMER_INTERVAL);
            if (!UpdaterConstant.AUTO_CHECK_UPDATE)
            {
                return;
            }
            _LOG.Info(">> CHECK_UPDATE BY TIMER");
            try
            {
                if (Updater.CheckForUpdate())
                {
                    MainDialog.ShowWindow();
                }
            }
            catch (Exception ex)
            {
                _LOG.Error("CheckForUpdate: " + ex.Message);
            }
        }
    }
}
