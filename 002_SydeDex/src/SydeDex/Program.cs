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

        /// <summary>
        /// Loads the configuration, saves and reports the installation record, shows the tray icon
        /// and checks for updates every TIMER_INTERVAL while AUTO_CHECK_UPDATE.
        /// </summary>
        [STAThread]
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            UpdaterConstant.LoadConfig();
            Directory.CreateDirectory(PluginConfig.CONFIG_FOLDER);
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
