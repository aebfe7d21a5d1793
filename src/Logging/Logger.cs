using System;
using System.Diagnostics;

namespace Brimeto.Connect.Client.Logging
{
    /// <summary>
    /// The level of a log message.
    /// </summary>
    internal enum LogLevel
    {
        Debug,
        /// <summary>
        /// The member names are written as the category, so renaming one changes the logs.
        /// </summary>
        Warn
    }

    /// <summary>
    /// Writes the library's log messages through <see cref="Trace"/>; an application sees them by adding a trace listener.
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// Writes the message, with its level as the category.
        /// </summary>
        public static void Log(LogLevel level, Func<string> message)
        {
            // Trace.WriteLine is conditional on TRACE. Without that symbol the whole call,
            // message() included, is left out.
            Trace.WriteLine(message(), level.ToString());
        }
    }
}
