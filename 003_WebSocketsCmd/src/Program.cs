/*
 * Starts this application's WebSocket server. It logs the start, ends any other running copies of
 * the same executable and loads the app configuration. It then tries to listen over TLS on each
 * port of a fixed list in turn until one succeeds. The server certificate comes either from a file
 * named in app settings or from one of several built-in certificates chosen by CHANNEL_TYPE, each
 * rebuilt from embedded base64 text that WebsocketConvert shifts. Unless the first argument is
 * "noUI", a tray icon shows a version balloon. Once listening, the main thread blocks forever, and
 * if every port fails the process exits with -1.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using PrivoRio.Common;
using System.Text;
using PluginConfig;

using System.Runtime.InteropServices;
using WebSockets;
using WebSockets.Common;
using WebSocketsCmd.Server;
using System.Security;
using System.Configuration;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace WebSocketsCmd
{
    public class Program
    {
        /// <summary>
        /// Replaced by the "Version" app setting, when that setting exists, before the balloon text
        /// is built.
        /// </summary>
        public static string VERSION = "1.0.2";
        /// <summary>
        /// Static so that the background thread started in Main can hide the icon later.
        /// </summary>
        private static NotifyIcon notifyIcon;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool CheckProcessRunning()
        {
            // The list includes the current process, so a second copy is needed for the count to
            // exceed one.
            Process[] processes = Process.GetProcessesByName(Assembly.GetEntryAssembly().GetName().Name);
            if (processes.Length > 1)
            {
                return true;
            }
            return false;
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void KillOtherProcess()
        {
            string exeName = Assembly.GetEntryAssembly().GetName().Name;
            try
            {
                Process[] processes = Process.GetProcessesByName(exeName);
                // Every process with the same name except this one is killed. Because the try
                // wraps the whole loop, an exception from one Kill is logged and skips any
                // remaining matches. This needs _logger to be assigned already, which Main does
                // first.
                int currentProcessId = Process.GetCurrentProcess().Id;

                foreach (Process process in processes)
                {
                    if (!process.Id.Equals(currentProcessId))
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Error(typeof(Program), exception);
            }
        }
        private static IWebSocketLogger _logger;
        /// <summary>
        /// Tried in this order. Main advances its index after each failed attempt and gives up
        /// after the fifth port.
        /// </summary>
        private static readonly int[] ports = new int[] { 4433, 4434, 4435, 9201, 9202 };

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string WebsocketConvert(string source, short space)
        {
            // Adds space to every character code and wraps out-of-range results by 65535
            // (char.MaxValue). For example, 'a' (97) shifted by -3 becomes 94 ('^'), and code 1
            // shifted by -3 gives -2, which becomes 65533.
            int max = Convert.ToInt32(char.MaxValue);
            int min = Convert.ToInt32(char.MinValue);

            char[] stringArray = source.ToCharArray();

            for (int i = 0; i < stringArray.Length; i++)
            {
                int number = Convert.ToInt32(stringArray[i]) + space;
                if (number > max)
                {
                    number -= max;
                }
                else if (number < min)
                {
                    number += max;
                }
                stringArray[i] = Convert.ToChar(number);
            }
            return new string(stringArray);
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ConvertToUnsecureString(SecureString securePassword)
        {
            // A null argument is rejected before any unmanaged memory is allocated.
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }

            var unmanagedString = IntPtr.Zero;
            try
            {
                // The secure contents are copied into an unmanaged Unicode buffer and read back as
                // a managed string. The finally block zeroes and frees that buffer even when the
                // read throws.
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 GetCertificate()
        {
            // The pwd text ends up as certificate content and the pass text as the passphrase,
            // despite the names. Each is base64-decoded, read as ASCII, shifted by -3, and the
            // shifted certificate text is base64-decoded again into the PFX bytes.
            SecureString pwd = new SecureString();
            Array.ForEach("syzntDWVALCqwuk".ToCharArray(), pwd.AppendChar);
            pwd.MakeReadOnly();

            SecureString pass = new SecureString();
            Array.ForEach("pH3XgOzAx/5n824OwfTPtw".ToCharArray(), pass.AppendChar);
            pass.MakeReadOnly();

            var kd = Convert.FromBase64String(ConvertToUnsecureString(pass));
            var cd = Convert.FromBase64String(ConvertToUnsecureString(pwd));

            // ASCII decoding turns any byte above 127 into '?', so the shift only round-trips data
            // that is 7-bit.
            string passphase = WebsocketConvert(Encoding.ASCII.GetString(kd), -3);
            string certContent = WebsocketConvert(Encoding.ASCII.GetString(cd), -3);

            // A wrong passphrase or malformed bytes make this constructor throw. Main then catches
            // the exception and moves on to the next port, so certificate failures use up port
            // attempts.
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(certContent), passphase);
            // Logged only after the certificate loaded without throwing.
            _logger.Information(typeof(Program), "Success1");
            return certificate;
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 GetCertificate_SHA256_2()
        {
            // Same steps as GetCertificate, with different certificate data and the same
            // passphrase text.
            SecureString pwd = new SecureString();
            Array.ForEach("fEOqlPS/v9tpQWKxbmOzJA".ToCharArray(), pwd.AppendChar);
            pwd.MakeReadOnly();

            SecureString pass = new SecureString();
            Array.ForEach("pH3XgOzAx/5n824OwfTPtw".ToCharArray(), pass.AppendChar);
            pass.MakeReadOnly();

            var kd = Convert.FromBase64String(ConvertToUnsecureString(pass));
            var cd = Convert.FromBase64String(ConvertToUnsecureString(pwd));

            string passphase = WebsocketConvert(Encoding.ASCII.GetString(kd), -3);
            string certContent = WebsocketConvert(Encoding.ASCII.GetString(cd), -3);

            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(certContent), passphase);
            _logger.Information(typeof(Program), "Success1");
            return certificate;
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 GetCertificate_SHA1()
        {
            // Same steps as GetCertificate, with its own certificate data.
            SecureString pwd = new SecureString();
            Array.ForEach("iBvXb4reHso0kPQ2FPfWaw".ToCharArray(), pwd.AppendChar);
            pwd.MakeReadOnly();

            SecureString pass = new SecureString();
            Array.ForEach("pH3XgOzAx/5n824OwfTPtw".ToCharArray(), pass.AppendChar);
            pass.MakeReadOnly();

            var kd = Convert.FromBase64String(ConvertToUnsecureString(pass));
            var cd = Convert.FromBase64String(ConvertToUnsecureString(pwd));

            string passphase = WebsocketConvert(Encoding.ASCII.GetString(kd), -3);
            string certContent = WebsocketConvert(Encoding.ASCII.GetString(cd), -3);

            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(certContent), passphase);
            _logger.Information(typeof(Program), "Success1");
            return certificate;
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 GetCertificate_SHA256_Advanced()
        {
            // Same data as GetCertificate_SHA256_2. The only difference is the key storage flags
            // used when loading.
            SecureString pwd = new SecureString();
            Array.ForEach("fEOqlPS/v9tpQWKxbmOzJA".ToCharArray(), pwd.AppendChar);
            pwd.MakeReadOnly();

            SecureString pass = new SecureString();
            Array.ForEach("pH3XgOzAx/5n824OwfTPtw".ToCharArray(), pass.AppendChar);
            pass.MakeReadOnly();

            var kd = Convert.FromBase64String(ConvertToUnsecureString(pass));
            var cd = Convert.FromBase64String(ConvertToUnsecureString(pwd));

            string passphase = WebsocketConvert(Encoding.ASCII.GetString(kd), -3);
            string certContent = WebsocketConvert(Encoding.ASCII.GetString(cd), -3);

            // MachineKeySet places the private key in the machine key store rather than the
            // user's. PersistKeySet keeps the key after the certificate object is released, and
            // Exportable allows the key to be exported.
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(certContent), passphase, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            _logger.Information(typeof(Program), "Success1");
            return certificate;
        }

        [STAThread]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Main(string[] args)
        {
            // Assigned first because KillOtherProcess and the certificate loaders all log through
            // _logger.
            _logger = new WebSocketLogger();
            Utils.LOG("Main", "START");
            // Runs before any Listen, so an earlier copy of this program is stopped before this
            // one tries the ports.
            KillOtherProcess();
            AppConfig.Config(false);

            // create a websocket server and add some services
            int i = 0;
            // Each pass builds a fresh server for ports[i]. Any exception, whether from loading
            // the certificate, from Listen or from setup, is logged and advances i.
            do
            {
                try
                {
                    using (WebServer server = new WebServer(new ServiceFactory(AppDomain.CurrentDomain.BaseDirectory, _logger), _logger))
                    {
                        X509Certificate2 cert = null;
                        // CERT_FILE takes precedence and is resolved against the base directory,
                        // with CERT_PASSWORD as its password. Otherwise CHANNEL_TYPE "1", "2" or
                        // "3" selects a built-in certificate, and a missing or other value falls
                        // back to GetCertificate.
                        if (System.Configuration.ConfigurationManager.AppSettings["CERT_FILE"] != null)
                        {
                            cert = new X509Certificate2(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, System.Configuration.ConfigurationManager.AppSettings["CERT_FILE"]), System.Configuration.ConfigurationManager.AppSettings["CERT_PASSWORD"]);
                        }
                        else if (System.Configuration.ConfigurationManager.AppSettings["CHANNEL_TYPE"] != null && System.Configuration.ConfigurationManager.AppSettings["CHANNEL_TYPE"].Equals("1"))
                        {
                            cert = GetCertificate_SHA1();
                        }
                        else if (System.Configuration.ConfigurationManager.AppSettings["CHANNEL_TYPE"] != null && System.Configuration.ConfigurationManager.AppSettings["CHANNEL_TYPE"].Equals("2"))
                        {
                            cert = GetCertificate_SHA256_2();
                        }
                        else if (System.Configuration.ConfigurationManager.AppSettings["CHANNEL_TYPE"] != null && System.Configuration.ConfigurationManager.AppSettings["CHANNEL_TYPE"].Equals("3"))
                        {
                            cert = GetCertificate_SHA256_Advanced();
                        }
                        else
                        {
                            cert = GetCertificate();
                        }

                        server.Listen(ports[i], cert );
                        // The tray UI is skipped only when the first argument is exactly "noUI".
                        // The comparison is case-sensitive.
                        if (args == null || args.Length == 0 || !args[0].Equals("noUI"))
                        {
                            // UI failures are caught here, such as a missing icon file. They are
                            // only logged, so they neither stop the server nor advance to the next
                            // port.
                            try
                            {
                                notifyIcon = new NotifyIcon();
                                notifyIcon.BalloonTipTitle = Assembly.GetEntryAssembly().GetName().Name;
                                if (System.Configuration.ConfigurationManager.AppSettings["Version"] != null)
                                {
                                    VERSION = System.Configuration.ConfigurationManager.AppSettings["Version"];
                                }
                                notifyIcon.BalloonTipText = "Version : " + VERSION + "\r\nCopyright 2023 by NORVOVAN Technology";
                                notifyIcon.Icon = new Icon(AppDomain.CurrentDomain.BaseDirectory + "\\norvovan-ca.ico");

                                notifyIcon.Visible = true;
                                notifyIcon.ShowBalloonTip(300);
                                // Hides the icon after about three seconds. The thread marks
                                // itself as background so it cannot keep the process alive.
                                var thread = new Thread
                                    (() =>
                                    {
                                        System.Threading.Thread.CurrentThread.IsBackground = true;
                                        System.Threading.Thread.Sleep(3000);
                                        notifyIcon.Visible = false;
                                    });
                                thread.Start();
                            }
                            catch (Exception ex)
                            {
                                Utils.LOG("Show-UI-Error", ex.Message);
                            }
                        }
                        Utils.LOG("Main", "SUCCESS");
                        // Nothing ever signals this event, so the main thread blocks here for
                        // good. That keeps the server inside the using block alive and stops the
                        // loop from continuing after a success.
                        new System.Threading.ManualResetEvent(false).WaitOne();
                    }
                } catch (Exception exception)
                {
                    _logger.Error(typeof(Program), exception);
                    i++;
                }
            } while (i < ports.Length);
            // Reached only after all five ports have failed.
            Environment.Exit(-1);
        }
    }
}
