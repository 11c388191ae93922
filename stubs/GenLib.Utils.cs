// Stand-in for GenLib.Utils, the app framework's logging, crash reporting, settings and file cleaning.
// The crash and usage reporting service is not rebuilt: CrashReporter only logs.
using System;
using System.Globalization;
using System.IO;

namespace GenLib.Utils
{
    public static class Log
    {
        public static void Add(string message, string source)
        {
            Console.WriteLine("{0:HH:mm:ss} [{1}] {2}", DateTime.Now, source, message);
        }
    }

    public static class Logger
    {
        public static void Info(string source, string message)
        {
            Log.Add("INFO " + message, source);
        }

        public static void Error(string source, string message)
        {
            Log.Add("ERROR " + message, source);
        }

        public static void Debug(string source, string message)
        {
            Log.Add("DEBUG " + message, source);
        }
    }

    public static class CrashReporter
    {
        public static void TrackEvent(string text)
        {
            Log.Add(text, "CrashReporter");
        }
    }

    public static class General
    {
        /// <summary>
        /// The app's data folder.
        /// </summary>
        public static string DataPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The date as the Progress server reads it (ISO 8601).
        /// </summary>
        public static string ToProgressDateTime(DateTime time)
        {
            return time.ToString("s", CultureInfo.InvariantCulture);
        }
    }

    public class FileCleaner
    {
        public static readonly FileCleaner Instance = new FileCleaner();

        /// <summary>
        /// Deletes the folder's files older than the days.
        /// </summary>
        public void SetFolder(string folder, int days)
        {
            foreach (string file in Directory.GetFiles(folder))
            {
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-days))
                    File.Delete(file);
            }
        }
    }
}
