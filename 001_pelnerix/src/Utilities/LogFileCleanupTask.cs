using log4net;
using log4net.Appender;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace pelnerix.Utilities
{
    /// <summary>
    /// Deletes log files in the rolling appender's folder except those named for the most recent
    /// days, one day per roll backup.
    /// </summary>
    public class LogFileCleanupTask
    {
        public LogFileCleanupTask()
        {
        }

        public void CleanUp()
        {
            string path = string.Empty;

            // Only the first repository is inspected; with no repository there is no appender to
            // read the folder from, so this throws.
            var repo = log4net.LogManager.GetAllRepositories().FirstOrDefault();

            if (repo == null)
            {
                throw new NotSupportedException("Log4Net has not been configured yet.");
            }

            // Exact type match, so subclasses of RollingFileAppender are not found; with no match
            // nothing is deleted.
            var appender = repo.GetAppenders().Where(x => x.GetType() == typeof(RollingFileAppender)).FirstOrDefault();
            if (appender != null)
            {
                RollingFileAppender rollingFileAppender = appender as RollingFileAppender;

                HashSet<string> allowedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Keep the log files of the last days covered by the roll backups
                for (int i = 0; i < rollingFileAppender.MaxSizeRollBackups; i++)
                {
                    // Names must match the files on disk exactly; with MaxSizeRollBackups 3 this
                    // keeps today and the two previous days. Zero or a negative value keeps none.
                    string fileName = "ValreNia_" + DateTime.Now.AddDays(-i).ToString("dd.MM.yyyy") + ".log";
                    allowedFileNames.Add(fileName);
                }

                path = System.IO.Path.GetDirectoryName(rollingFileAppender.File);

                CleanUp(path, allowedFileNames);
            }
        }

        /// <summary>
        /// Cleans up the folder <paramref name="logDirectory"/> from log files whose names are not in <paramref name="validFileNames"/>.
        /// </summary>
        /// <param name="logDirectory">Path of directory that contains the log files.</param>
        /// <param name="validFileNames">List of Log File filenamess that shouldn't be deleted.</param>
        public void CleanUp(string logDirectory, HashSet<string> validFileNames)
        {
            if (string.IsNullOrEmpty(logDirectory))
            {
                throw new ArgumentException("logDirectory is missing");
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(logDirectory);

            // Cleanup is not needed if the directory doesn't exist.
            if (!directoryInfo.Exists)
            {
                return;
            }

            // The pattern is written as the files are named: Windows matches it either way, other
            // systems only in this case.
            var files = directoryInfo.GetFiles("ValreNia_*.*");
            if (files.Length == 0)
            {
                return;
            }

            foreach (var file in files)
            {
                // Remove files that don't match excactly by filename
                if (!validFileNames.Contains(file.Name))
                {
                    // Throws if a file is locked or read-only, which stops deletion of the
                    // remaining files.
                    file.Delete();
                }
            }
        }
    }
}
