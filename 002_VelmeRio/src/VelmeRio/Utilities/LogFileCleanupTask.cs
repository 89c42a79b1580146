using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Repository;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VelmeRio.Utilities
{
    /// <summary>
    /// Removes old log files written by the rolling file appender. Files follow the pattern:
    ///
    ///     PelnerixUpdaterService_dd.MM.yyyy.log
    ///
    /// Call it at startup, after log4net has been configured, e.g. from the service's
    /// <c>OnStart</c>:
    ///
    /// <code>
    ///     LogFileCleanupTask cleanUpTask = new LogFileCleanupTask();
    ///     cleanUpTask.CleanUp();
    /// </code>
    ///
    /// It locates the rolling appender, builds the set of file names for the last
    /// <c>MaxSizeRollBackups</c> days and deletes every matching file in the log
    /// directory that is not in that set.
    /// </summary>
    public class LogFileCleanupTask
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public LogFileCleanupTask()
        {
        }

        /// <summary>
        /// Remove log files that are not part of the current roll‑up rotation.
        /// </summary>
        public void CleanUp()
        {
            var logDirectory = string.Empty;

            // Only the first repository is used. log4net must be configured before this call.
            ILoggerRepository repository = LogManager.GetAllRepositories().FirstOrDefault();
            if (repository == null)
            {
                throw new NotSupportedException("Log4Net has not been configured yet.");
            }

            // Exact type match, so subclasses are ignored. With no such appender nothing is
            // deleted.
            var appender = repository.GetAppenders()
                .Where(x => x.GetType() == typeof(RollingFileAppender))
                .FirstOrDefault();

            if (appender != null)
            {
                RollingFileAppender rolling = appender as RollingFileAppender;

                var validFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Keeps one name per day, today included. For example, 3 keeps today, yesterday
                // and the day before. Zero or negative leaves the set empty, so every matching
                // file is deleted.
                for (int i = 0; i < rolling.MaxSizeRollBackups; i++)
                {
                    // Must match the appender's file name pattern exactly. Lookup ignores case.
                    var fileName = "PelnerixUpdaterService_" + DateTime.Now.AddDays(-i).ToString("dd.MM.yyyy") + ".log";
                    validFileNames.Add(fileName);
                }

                logDirectory = Path.GetDirectoryName(rolling.File);

                CleanUp(logDirectory, validFileNames);
            }
        }

        public void CleanUp(string logDirectory, HashSet<string> validFileNames)
        {
            // Null or empty throws. A missing directory returns silently.
            if (string.IsNullOrEmpty(logDirectory))
            {
                throw new ArgumentException("logDirectory is missing");
            }

            var logDir = new DirectoryInfo(logDirectory);
            if (!logDir.Exists) return;

            // Any extension matches, so every file with this prefix outside the set is deleted.
            FileInfo[] files = logDir.GetFiles("PelnerixUpdaterService_*.*");

            if (files.Length == 0) return;

            foreach (FileInfo fileInfo in files)
            {
                if (!validFileNames.Contains(fileInfo.Name))
                {
                    // A locked file throws here and stops the remaining deletions.
                    fileInfo.Delete();
                }
            }
        }
    }
}
