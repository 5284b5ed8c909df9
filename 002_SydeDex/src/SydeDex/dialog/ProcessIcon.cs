using PluginUpdater.common;
using SydeDex.Properties;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SydeDex.dialog
{
    /// <summary>
    /// Tray icon wrapper. It owns the NotifyIcon, and disposing it is what takes the icon out of
    /// the tray.
    /// </summary>
    class ProcessIcon : IDisposable
    {
        private ContextMenuStrip _contextMenu;

        private NotifyIcon ni;

        // Our constructor.  Just create a NotifyIcon.
        public ProcessIcon()
        {
            ni = new NotifyIcon();
        }

        // Bring up the icon.
        public void Display()
        {
            // Wire up the event handlers.
            ni.MouseClick += new System.Windows.Forms.MouseEventHandler(ni_MouseClick);
            // Call Display once: each call adds these handlers again and builds a new context
            // menu.
            ni.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(ni_DoubleClick);
            // Icon and tooltip are set before Visible, so the tray entry never appears without
            // them. NotifyIcon rejects overly long tooltip text, so APP_NAME must stay short.
            ni.Icon = Resources.AppIcon;
            ni.Text = UpdaterConstant.APP_NAME;
            ni.Visible = true;

            _contextMenu = new ContextMenus().Create(this);
            ni.ContextMenuStrip = _contextMenu;
        }

        // Get rid of the icon.
        public void Dispose()
        {
            ni.Dispose();
        }

        // What to do when the notify icon is clicked.
        private void ni_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            switch (e.Button)
            {
                case System.Windows.Forms.MouseButtons.Left:
                    break;
                case System.Windows.Forms.MouseButtons.Right:
                    // Open the context menu when the user right clicks.
                    // This is actually done by Windows.
                    break;
                default:
                    break;
            }
        }

        private void ni_DoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {

        }

        private void ToggleMinimizeState(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        private void SetMinimizeState(object sender, System.EventArgs e)
        {
        }
    }
}
