/*
 * Appends timestamped, levelled lines to a log file under the user's local application data folder
 * and echoes each line to standard error. The static constructor fixes the file path once and
 * creates its folder, and Write formats and emits the lines for both LogInfo and LogError.
 */
using StringTables;
using System;
using System.IO;

namespace AcadRibbon
{
    /// <summary>
    /// Diagnostic log. Writes to a well-known file so it can be read after the fact,
    /// and to stderr.
    /// </summary>
    internal static class DiagnosticLog
    {
        private static readonly string _path;

        static DiagnosticLog()
        {
            _path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringTable.Text285(), StringTable.Text286(), StringTable.CachedText753());
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
            }
            catch { }
        }

        public static void LogInfo(string message) => Write(StringTable.CachedText754(), message);

        public static void LogError(string message, Exception ex = null)
            => Write(StringTable.CachedText755(), ex == null ? message : message + StringTable.CachedText756() + ex.Message);

        private static void Write(string level, string text)
        {
            var line = string.Format(StringTable.CachedText757(), DateTime.Now, level, text);
            try
            {
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch { }
            Console.Error.WriteLine(line);
        }
    }
}
