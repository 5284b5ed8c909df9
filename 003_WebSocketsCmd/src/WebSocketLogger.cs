/*
 * Implements IWebSocketLogger by appending every message as a timestamped line to a daily text
 * file under the user's application data folder. The Information, Warning and both Error overloads
 * format their arguments and funnel into the static LOG. The level itself is not written, so
 * warnings and errors look alike in the file.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using WebSockets.Common;

namespace WebSocketsCmd
{
    class WebSocketLogger : IWebSocketLogger
    {
        /// <summary>
        /// Computed once when the type initializes, so a process running past midnight keeps
        /// writing to the file named for its start date. AppendAllText does not create the folder,
        /// and any resulting failure is swallowed by LOG.
        /// </summary>
        private static string pathLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\NORVOVAN-CA", DateTime.Now.ToString("dd_MM_yyyy") + "-log.txt");

        public static void LOG(string funcName, string log)
        {
            try
            {
                string text = DateTime.Now.ToString() + " " + funcName + " - " + log;
                // Every exception is ignored, so logging can never break the caller, but a failed
                // write loses that line silently.
                File.AppendAllText(pathLog, text + Environment.NewLine);
            }
            catch (Exception)
            { }
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Information(Type type, string format, params object[] args)
        {
            // Formatting happens before LOG's try block. A format with placeholders but no
            // matching args therefore throws FormatException to the caller.
            LOG(type.ToString(), string.Format(format, args));
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Information(string func, string format, params object[] args)
        {
            LOG(func, string.Format(format, args));
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warning(Type type, string format, params object[] args)
        {
            LOG(type.ToString(), string.Format(format, args));
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(Type type, string format, params object[] args)
        {
            LOG(type.ToString(), string.Format(format, args));
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(Type type, Exception exception)
        {
            // Formatting with "{0}" uses the exception's ToString, so the line includes its type,
            // message and stack trace.
            LOG(type.ToString(), string.Format("{0}", exception));
        }
    }


}
