/*
 * Gives the application class a diagnostic logger that the startup code calls; each call appends
 * one timestamped line to a log file and swallows every failure, so logging can never stop
 * startup.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;

namespace talrorix
{
    public partial class App : Application
    {
        /// <summary>
        /// Serializes appends within this process so that two lines never interleave in the file.
        /// </summary>
        static readonly object DiagnosticSync = new object();

        /// <summary>Appends one line to startup.log under the user's local application data; never throws.</summary>
        public static void WriteStartupDiagnostic(string message, object detail = null)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "talrorix");
                Directory.CreateDirectory(folder);
                // Each line holds the round-trip UTC timestamp, the message and, when a detail is
                // given, the detail, separated by single spaces.
                string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + message + (detail == null ? "" : " " + detail) + Environment.NewLine;
                lock (DiagnosticSync) File.AppendAllText(Path.Combine(folder, "startup.log"), line);
            }
            catch { }
        }
    }
}
