// Stand-in for the plugin's installer, the update package that the update server serves and that
// SydeDex's Install starts; the real installer is not part of this source. It does what a setup
// does here and no more: it records the version it installs in the registry value that
// SydeDex's Updater.GetCurrentVersion reads.
using System;
using Microsoft.Win32;

namespace PluginSetup
{
    public static class Program
    {
        public const string VERSION = "1.2.13";
        private const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DPC_StoreClient";

        public static void Main()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY))
            {
                key.SetValue("DisplayVersion", VERSION);
            }
            Console.WriteLine("Installed version " + VERSION);
        }
    }
}
