using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace WebSocketsCmd
{
    public class CustomConsoleTraceListener : TraceListener
    {
        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            string str2;
            string str3;
            string str4;
            string message = args == null ? format : string.Format(format, args);
            TimeSpan utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
            if (utcOffset < TimeSpan.Zero)
            {
                str2 = "-";
            }
            else
            {
                str2 = "+";
            }
            if (utcOffset.TotalHours == 0.0)
            {
                str3 = string.Empty;
            }
            else
            {
                str3 = string.Format("UTC{0}{1}", str2, utcOffset.Duration());
            }
            string str5 = string.Format("{0} {1}", DateTime.Now, str3);
            string str6 = string.Format("{0} [Thread-{1}] {2}", str5, Thread.CurrentThread.ManagedThreadId, message);
            switch (eventType)
            {
                case TraceEventType.Critical:
                case TraceEventType.Error:
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(str6);
                        Console.ResetColor();
                        return;
                    }
                case TraceEventType.Warning:
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine(str6);
                        Console.ResetColor();
                        return;
                    }
            }
            Console.WriteLine(str6);
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            this.TraceEvent(eventCache, source, eventType, id, message, null);
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Write(string message)
        {
            Console.Write(message);
        }
    }
}
