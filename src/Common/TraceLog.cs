/*
 * Writes timestamped trace lines to the console behind a shared static switch; the trace-id
 * overload appends the id and goes through the plain overload.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace NetReporter.Common;

public static class TraceLog
{
    public static bool Enabled { get; set; } = true;
    
    public static void Write(string message)
    {
        if (!Enabled)
            return;
        // Local time in 24-hour form with milliseconds, for example 14:05:09.123.
        var timeNow = DateTimeOffset.Now.ToString("HH:mm:ss.fff");
        Console.WriteLine($"[TRACE {timeNow}] {message}");
    }
    
    public static void Write(string message, ActivityTraceId traceId)
    {
        Write($"{message} (traceId: {traceId})");
    }
}
