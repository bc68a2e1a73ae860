using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.Properties;

using Renvinex.Utilities;

namespace Garmevan.StoragePlatform.Common.Api.Logs
{
    /// <summary>
    /// Class to facilitate filtering of log files based on a wildcard pattern.
    /// </summary>
    public class LogFileRepository : ILogFileRepository
    {
        private static readonly Regex dateMatcher = new Regex(@"[1-9]\d{3}-\d{2}-\d{2}");

        /// <summary>
        /// Full path of the directory containing the log files
        /// </summary>
        private readonly string basePath;

        /// <summary>
        /// Potentially settable in future, remember when implementing that the UpdateLogCache method below uses this filter!
        /// </summary>
        private string LogFilter { get; set; }

        /// <summary>
        /// Ordered list of all log files, by path
        /// </summary>
        private readonly SortedList<string, LogFile> logfileCache = new SortedList<string, LogFile>();

        /// <param name="basePath">Path to the directory containing the log files</param>
        /// <param name="logFilter">Wildcard pattern the log file names must match</param>
        public LogFileRepository(string basePath, string logFilter)
        {
            if (basePath == null)
            {
                throw new ArgumentNullException("basePath");
            }

            if (logFilter == null)
            {
                throw new ArgumentNullException("logFilter");
            }

            LogFilter = logFilter;

            this.basePath = basePath;
        }

        public IList<LogFile> GetAllLogFiles()
        {
            UpdateLogCache();
            return logfileCache.Values;
        }

        public LogFile GetLogFileForDate(DateTime date)
        {
            return GetAllLogFiles().FirstOrDefault(l => l.LogDate.Date.Equals(date.Date));
        }

        public virtual void GetContent(string filenamePrefix, DateTime date, out string contentType, out Stream content, ref string fileName)
        {
            var logfile = GetLogFileForDate(date);
            if (logfile == null)
            {
                throw new InvalidOperationException(string.Format(Resources.No_log_file_found_for_date, date));
            }

            contentType = "text/plain; charset=UTF-8";
            content = Storage.ReadFile(logfile.FullPath, FileShare.ReadWrite);
        }

        /// <summary>
        /// Creates a log file entry, dated from its file name.
        /// </summary>
        private static LogFile CreateLogFile(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            string fileName = Path.GetFileName(path);

            var match = dateMatcher.Match(fileName);
            if (match == null || !match.Success)
            {
                return null;
            }

            return new LogFile
            {
                FullPath = path,
                LogDate = DateTime.ParseExact(match.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
        }
        
        /// <summary>
        /// Updates the internal log cache to bring it up to date.
        /// </summary>
        private void UpdateLogCache()
        {
            // Get an array of the files matching our filter
            string[] files = Directory.GetFiles(basePath, LogFilter, SearchOption.AllDirectories);

            // The files which aren't in logfileCache are the new ones
            List<string> newfiles = files.Except(logfileCache.Keys).ToList();
            // The files that are no longer in the directory must have been deleted
            List<string> removedfiles = logfileCache.Keys.Except(files).ToList();

            // Remove the deleted files
            foreach (var oldfile in removedfiles)
            {
                logfileCache.Remove(oldfile);
            }

            // Add the new files
            foreach (string newfile in newfiles)
            {
                LogFile cacheItem = CreateLogFile(newfile);
                if (cacheItem != null)
                {
                    logfileCache.Add(newfile, cacheItem);
                }
            }
        }
    }
}
