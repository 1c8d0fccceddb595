using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Quavilor.SecondScreen.Diagnostics
{
    /// <summary>
    /// Writes the library's log lines through System.Diagnostics.Trace, each one with the time and
    /// the calling class and member, so bare markers such as "(+)" still tell where they came from.
    /// </summary>
    public static class Log
    {
        #region Public static methods

        /// <summary>
        /// Writes one line: time, [Class.Member] and the message. The caller's file and member are
        /// filled in by the compiler.
        /// </summary>
        public static void Write(string message, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string callerMemberName = "")
        {
            // Each class lives in a file of its own name. The path may use either separator,
            // depending on the machine that compiled the caller.
            string className = Path.GetFileNameWithoutExtension(callerFilePath.Substring(callerFilePath.LastIndexOfAny(new[] { '\\', '/' }) + 1));
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{className}.{callerMemberName}] {message}");
        }

        /// <summary>
        /// Keeps the first half of the text and puts '*' for each character of the rest, so the
        /// vendor half of a MAC address stays readable and the device half never reaches the log.
        /// Null or empty comes back as it is.
        /// </summary>
        public static string MaskString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            int visibleLength = value.Length / 2;
            return value.Substring(0, visibleLength) + new string('*', value.Length - visibleLength);
        }
        #endregion
    }
}
