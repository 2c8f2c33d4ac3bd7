/*
 * Sends framework log lines to System.Diagnostics.Trace: debug lines under the "Debug" category,
 * and warnings and errors through the trace warning and error calls.
 */
using System;
using System.Diagnostics;

namespace Pipefish.Diagnostics
{
    /// <summary>
    /// Writes the framework's log lines to <see cref="Trace"/>.
    /// </summary>
    public static class Log
    {
        public static void Debug(string message)
        {
            Trace.WriteLine(message, "Debug");
        }

        /// <summary>
        /// string.Format applies the current culture to the arguments.
        /// </summary>
        public static void DebugFormat(string format, params object[] args)
        {
            Debug(string.Format(format, args));
        }

        public static void Warn(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void WarnFormat(string format, params object[] args)
        {
            Warn(string.Format(format, args));
        }

        public static void Error(Exception exception, string message)
        {
            // The exception's full text goes on the line after the message, and a null exception
            // leaves the message alone.
            Trace.TraceError(exception == null ? message : message + Environment.NewLine + exception);
        }

        public static void ErrorFormat(Exception exception, string format, params object[] args)
        {
            Error(exception, string.Format(format, args));
        }
    }
}
