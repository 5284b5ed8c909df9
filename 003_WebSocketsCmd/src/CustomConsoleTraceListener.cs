/*
 * A trace listener that writes each trace event to the console as one line, prefixed with the
 * local time, a UTC offset and the managed thread id, and coloured by severity. The message-only
 * TraceEvent overload forwards to the formatting overload with null args, so both produce the same
 * line. Write and WriteLine pass text straight to the console with no prefix or colour.
 */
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
            string offsetSign;
            string utcOffsetText;
            // With null args the format text is used as is, so braces in a plain message never
            // reach string.Format. With args, a format that does not match them throws
            // FormatException.
            string message = args == null ? format : string.Format(format, args);
            TimeSpan utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
            if (utcOffset < TimeSpan.Zero)
            {
                offsetSign = "-";
            }
            else
            {
                offsetSign = "+";
            }
            // A zero offset adds no suffix. Otherwise Duration drops the sign already captured
            // above, so an offset of minus five hours prints as "UTC-05:00:00".
            if (utcOffset.TotalHours == 0.0)
            {
                utcOffsetText = string.Empty;
            }
            else
            {
                utcOffsetText = string.Format("UTC{0}{1}", offsetSign, utcOffset.Duration());
            }
            string timestamp = string.Format("{0} {1}", DateTime.Now, utcOffsetText);
            string line = string.Format("{0} [Thread-{1}] {2}", timestamp, Thread.CurrentThread.ManagedThreadId, message);
            // Critical and Error print in red and Warning in yellow. Every other event type falls
            // through to the uncoloured write below. ResetColor runs after each coloured line so
            // that later output is not tinted.
            switch (eventType)
            {
                case TraceEventType.Critical:
                case TraceEventType.Error:
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(line);
                        Console.ResetColor();
                        return;
                    }
                case TraceEventType.Warning:
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine(line);
                        Console.ResetColor();
                        return;
                    }
            }
            Console.WriteLine(line);
        }

        // NoInlining, PERIOD.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // Passing null args makes the main overload print message verbatim instead of
            // formatting it.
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
