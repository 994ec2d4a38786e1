/*
 * Writes timestamped lines to the console and to a log file in
 * ConfigurationStatic.UserSpecificDirectory, and copies numbered events to the Windows event log
 * once InitialiseEventLogger has succeeded. Log puts the event id and entry type before the text
 * and then calls LogVerbose, so every event also reaches the file. LogVerbose does its console and
 * file writes under one lock. Before it appends, it rolls the file once the file has grown past
 * iMaxLogSizeMB.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace elnoTo.Common
{
    /// <summary>
    /// The program's log: a rolling text file in the data folder (log.txt, or ConsoleLog.txt in console mode),
    /// echoed to the console, and numbered events to the system event log once InitialiseEventLogger has run.
    /// </summary>
    internal static class Logger
    {
        public static string sSource = "elnoTo";
        public static string sLog = "Application";
        /// <summary>
        /// The size limit in megabytes. A file larger than this is rolled before the next line is
        /// written.
        /// </summary>
        public static int iMaxLogSizeMB = 4;
        /// <summary>
        /// How many old files Roll keeps. With 5, log.1.txt to log.5.txt can exist.
        /// </summary>
        public static int iLogFilesToKeep = 5;
        /// <summary>
        /// When true, the log file grows without any limit.
        /// </summary>
        public static bool fDoNotRoll = false;
        public static string logFilename = "log.txt";

        /// <summary>
        /// Set only when InitialiseEventLogger succeeds. Until then, Log writes to the file and the
        /// console only.
        /// </summary>
        private static bool eventLogReady;
        /// <summary>
        /// The folder that was last created, so Directory.CreateDirectory runs again only when
        /// UserSpecificDirectory changes.
        /// </summary>
        private static string createdFolder;
        private static readonly object padlock = new object();

        public static void InitialiseEventLogger()
        {
            try
            {
                if (!EventLog.SourceExists(sSource))
                {
                    // Creating an event source can fail without administrator rights. The failure
                    // is then logged to the file and the event log stays off.
                    EventLog.CreateEventSource(sSource, sLog);
                }
                eventLogReady = true;
            }
            catch (Exception ex)
            {
                LogVerbose("Event log not available: " + ex.Message);
            }
        }

        public static void Log(int eventId, string text)
        {
            Log(eventId, text, EventLogEntryType.Information);
        }

        public static void Log(int eventId, string text, EventLogEntryType type)
        {
            LogVerbose("[" + eventId + "] " + type + ": " + text);
            if (eventLogReady)
            {
                try
                {
                    EventLog.WriteEntry(sSource, text, type, eventId);
                }
                catch (Exception ex)
                {
                    LogVerbose("Event log write failed: " + ex.Message);
                }
            }
        }

        public static void LogVerbose(string text)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] " + text;
            lock (padlock)
            {
                Console.WriteLine(line);
                // Only IOException is swallowed: the line still reaches the console but is lost
                // from the file. Any other exception goes to the caller.
                try
                {
                    if (createdFolder != ConfigurationStatic.UserSpecificDirectory)
                    {
                        Directory.CreateDirectory(ConfigurationStatic.UserSpecificDirectory);
                        createdFolder = ConfigurationStatic.UserSpecificDirectory;
                    }
                    string path = Path.Combine(ConfigurationStatic.UserSpecificDirectory, logFilename);
                    // With 4 MB the limit is 4 × 1024 × 1024 = 4,194,304 bytes. The long literals
                    // make the product a long.
                    if (!fDoNotRoll && File.Exists(path) && new FileInfo(path).Length > iMaxLogSizeMB * 1024L * 1024L)
                    {
                        Roll(path);
                    }
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }

        // log.txt -> log.1.txt -> log.2.txt ..., keeping iLogFilesToKeep old files
        private static void Roll(string path)
        {
            // With iLogFilesToKeep at 5, log.5.txt is deleted, log.4 down to log.1 each move up
            // one number, and then log.txt becomes log.1.txt. File.Delete does nothing when the
            // file is absent.
            string stem = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            string ext = Path.GetExtension(path);
            File.Delete(stem + "." + iLogFilesToKeep + ext);
            for (int i = iLogFilesToKeep - 1; i >= 1; i--)
            {
                if (File.Exists(stem + "." + i + ext))
                {
                    File.Move(stem + "." + i + ext, stem + "." + (i + 1) + ext);
                }
            }
            File.Move(path, stem + ".1" + ext);
        }
    }
}
