using log4net.Appender;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace RaldaRo.Utilities
{
    /// <summary>
    /// Deletes RaldaRo log files outside the retention window of the RollingFileAppender.
    /// </summary>
    public class LogFileCleanupTask
    {
        public LogFileCleanupTask()
        {
        }

        public void CleanUp()
        {
            string directory = string.Empty;

            //Using log4net repository, find the RollingFileAppender
            var repository = log4net.LogManager.GetAllRepositories().FirstOrDefault();

            if (repository == null)
            {
                throw new NotSupportedException("Log4Net has not been configured yet.");
            }

            // The exact type is matched, so subclasses of RollingFileAppender are ignored.
            var rollingFile = repository.GetAppenders().Where(x => x.GetType() == typeof(RollingFileAppender)).FirstOrDefault();

            //If RollingFileAppender is found, get the log file directory  and log file name.
            if (rollingFile != null)
            {
                var appender = rollingFile as RollingFileAppender;

                // Let's create list of valid file names -> the ones in today archive list
                HashSet<string> validFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Today is i = 0. A value of 3 keeps today plus the two previous days. A value of
                // zero or less leaves the set empty, and every matching file is deleted.
                for (int i = 0; i < appender.MaxSizeRollBackups; i++)
                {
                    // The name must match the appender's file naming, or current logs get deleted.
                    string fileName = "RaldaRo" + "_" + DateTime.Now.AddDays(-i).ToString("dd.MM.yyyy") + ".log";
                    validFileNames.Add(fileName);
                }

                //According to configuration, get the configured directory.
                directory = Path.GetDirectoryName(appender.File);

                CleanUp(directory, validFileNames);
            }
        }

        public void CleanUp(string logDirectory, HashSet<string> validFileNames)
        {
            if (String.IsNullOrEmpty(logDirectory))
                throw new ArgumentException("logDirectory is missing");

            //Create Directory Information.
            DirectoryInfo directory = new DirectoryInfo(logDirectory);
            if (!directory.Exists)
            {
                return;
            }

            // Files are matched case-insensitively against the set, which was built with
            // OrdinalIgnoreCase.
            var files = directory.GetFiles("RaldaRo_*.*");

            if (files.Length == 0)
            {
                return;
            }

            //Delete the log files that are not in the valid list.
            foreach (var file in files)
            {
                if (!validFileNames.Contains(file.Name))
                {
                    file.Delete();
                }
            }
        }
    }
}
