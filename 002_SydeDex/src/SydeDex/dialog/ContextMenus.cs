/*
 * Builds the tray icon's context menu and handles clicks on its items. Create stores the given
 * ProcessIcon and builds a fresh ContextMenuStrip with a custom renderer. It adds an About item, a
 * separator, an update-check item and a configuration item in that order, each wired to a handler
 * here. The handlers pass the work to Updater, MainDialog, MessageDialog, About and a new
 * Configuration form, and the manual update check is logged through a log4net logger.
 */
using System;
using System.Drawing;
using System.Reflection;
using log4net;
using PluginUpdater.common;
using SydeDex.common;
using SydeDex.dialog;

namespace SydeDex.dialog
{
    class ContextMenus
    {
        private System.Windows.Forms.ContextMenuStrip menu;
        private ProcessIcon _pi;
        private readonly ILog _LOG;

        public ContextMenus()
        {
            // The logger is named after the declaring type, ContextMenus.
            _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Each call builds a new strip and overwrites the menu and _pi fields with it and with the
        /// given icon.
        /// </summary>
        public System.Windows.Forms.ContextMenuStrip Create(ProcessIcon pi)
        {
            _pi = pi;
            // Add the default menu options.
            menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Renderer = new MyRenderer();

            System.Windows.Forms.ToolStripMenuItem item;
            System.Windows.Forms.ToolStripSeparator sep;

            // About.
            item = new System.Windows.Forms.ToolStripMenuItem();
            item.Text = "Thông tin chung";
            item.Click += new System.EventHandler(About_Click);
            menu.Items.Add(item);

            // Separator.
            sep = new System.Windows.Forms.ToolStripSeparator();
            menu.Items.Add(sep);

            item = new System.Windows.Forms.ToolStripMenuItem();
            item.Text = "Cập nhật Plugin NORVOVAN-Invoice";
            item.Click += new System.EventHandler(Update_Click);
            menu.Items.Add(item);

            item = new System.Windows.Forms.ToolStripMenuItem();
            item.Text = "Cấu hình Updater";
            item.Click += new System.EventHandler(Config_Click);
            menu.Items.Add(item);

            return menu;
        }

        private void Mouse_Enter(object sender, EventArgs e)
        {
            ((System.Windows.Forms.ToolStripMenuItem)sender).ForeColor = Color.White;
        }

        private void Mouse_Leave(object sender, EventArgs e)
        {
            ((System.Windows.Forms.ToolStripMenuItem)sender).ForeColor = Color.DimGray;
        }
        /// <summary>
        /// When CheckForUpdate returns true, the main window is shown and the method returns before
        /// the next-update log line. Otherwise the updater's error text is shown with its message
        /// type, and the next scheduled check time is logged.
        /// </summary>
        private void Update_Click(object sender, System.EventArgs e)
        {
            _LOG.Info("--- Start user action checking update ---");
            _LOG.Info(">> CHECK_UPDATE BY USER ");
            if(Updater.CheckForUpdate())
            {
                MainDialog.ShowWindow();
                return;
            }
            MessageDialog.ShowInstance(Updater.GetErrorMsg(), Updater.GetMsgType());
            _LOG.Info("Next update time: " + UpdaterConstant.NextUpdateTime.ToString());
        }
        private void About_Click(object sender, System.EventArgs e)
        {
            // A click that arrives as a mouse event opens About for the left or the right button;
            // keyboard activation carries no MouseEventArgs and always opens it.
            if (e is System.Windows.Forms.MouseEventArgs)
            {
                System.Windows.Forms.MouseButtons button = ((System.Windows.Forms.MouseEventArgs)e).Button;
                if (button != System.Windows.Forms.MouseButtons.Left && button != System.Windows.Forms.MouseButtons.Right)
                {
                    return;
                }
            }
            About.ShowInstance();
        }
        /// <summary>
        /// Opens a new modeless Configuration window on every click, so repeated clicks can open
        /// several windows at once.
        /// </summary>
        private void Config_Click(object sender, System.EventArgs e)
        {
            new Configuration().Show();
        }


    }
}
