// Stand-in for the maker's logging library (namespace MIVITIX_Logging): only the members that src/ calls.
// Each entry is one line with time, level and message, written through System.Diagnostics.Trace.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace MIVITIX_Logging
{
    /// <summary>
    /// Writes log lines through Trace.
    /// </summary>
    public static class Log
    {
        public static void Verbose(string message)
        {
            Write("VERBOSE", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warning(string message)
        {
            Write("WARNING", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(Exception exception, string message)
        {
            Write("ERROR", $"{message}: {exception}");
        }

        private static void Write(string level, string message)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
        }
    }

    /// <summary>
    /// Logs, at Verbose, how long the calling method took, from construction to Dispose.
    /// </summary>
    public class LogTimer : IDisposable
    {
        private readonly string _method;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public LogTimer([CallerMemberName] string method = "")
        {
            _method = method;
        }

        public void Dispose()
        {
            Log.Verbose($"{_method} took {_stopwatch.ElapsedMilliseconds} ms");
        }
    }
}
