using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NLog;
using Renvinex.Utilities.Compression.Zip;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.Common.Properties;
using static Renvinex.Utilities.Storage;

namespace Garmevan.StoragePlatform.Common.Api.Logs
{
    public class LogFileZippedRepository : LogFileRepository
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // Constructor.
        public LogFileZippedRepository(string basePath, string logFilter) : base(basePath, logFilter)
        {
        }

        public IDictionary<string, string> CustomHeaders { get; set; }

        // Return the zip file content.
        public override void GetContent(string filenamePrefix, DateTime date, out string contentType, out Stream content, ref string fileName)
        {
            // Get all log entries from the given date onwards
            List<DataContracts.LogFile> logFilesToZip = GetAllLogFiles().Where(l => l.LogDate.Date >= date.Date).ToList();

            // This is the size before compression, summed from each file's entry; with no matching
            // files it is zero and the zip is empty.
            long totalSize = logFilesToZip.Sum(file => FileSystem.GetEntry(file.FullPath).Size);

            if (CustomHeaders != null) CustomHeaders["Content-Length-Uncompressed"] = totalSize.ToInvariantString();

            // We need to do this because SSAC logs are generated into the user Temp folder which is empty during VSS.
            // We need to be able to zip these files into a place that we can find later.
            string logsFolder = Environment.GetEnvironmentVariable("LogsFolder");
            // A new GUID name keeps concurrent downloads from sharing one temporary file.
            var zipFilePath = Formatting.CombinePath(logsFolder, Guid.NewGuid() + ".zip");

            logger.Debug("**************************************");
            logger.Debug($"Zipping {logFilesToZip.Count} log files ({totalSize.ToSizeStringTrimmed()}) to temp file {zipFilePath}");
            logger.Debug("**************************************");
            // DeleteOnClose ties the temporary zip's lifetime to this stream, so the caller owns
            // the returned content and disposing it removes the file. FileShare.Read lets readers
            // open the file while it is written.
            content = new SafeFileStream(zipFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 65536, FileOptions.DeleteOnClose | FileOptions.SequentialScan);

            try
            {
                SaveToZipStream(logFilesToZip, content);
                logger.Debug("**************************************");
                logger.Debug($"Sending {content.Length:N0}-byte zip file");
                logger.Debug("**************************************");
                // The stream is left positioned at the end after writing, so it is rewound before
                // being handed back as the download body.
                content.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "**************************************");
                logger.Error($"Could not save logs to {zipFilePath}");
                logger.Error("**************************************");

                Console.WriteLine(ex);
                // On failure the stream is disposed here because the caller never receives it, and
                // DeleteOnClose removes the partial zip.
                content.Dispose();
                throw;
            }

            contentType = "application/zip";

            // The invariant culture keeps the date as digits such as 2019-08-30 whatever the
            // server locale, so a prefix of 24140 gives 24140_logs_from_2019-08-30_onwards.zip.
            fileName = string.Format("{0}_logs_from_{1}_onwards.zip", filenamePrefix, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            // we need to specify the filename in the header as well since the
            // iOS download manager will not download the file without it :(
            // e.g. Content-Disposition: attachment; filename=24140_logs_from_19-08-30.zip
            if (CustomHeaders != null) CustomHeaders["Content-Disposition"] = "attachment; filename=" + fileName;
            logger.Debug($"Content Disposition: {CustomHeaders?["Content-Disposition"]}");
        }

        // Save logs to a zip stream.
        private static void SaveToZipStream(IEnumerable<DataContracts.LogFile> files, Stream stream)
        {
            // This will leave the underlying stream open
            using (var zip = new ZipOutputStream(stream, true))
            {
                zip.CompressionLevel = Renvinex.Utilities.Compression.Zlib.CompressionLevel.Default;
                // Zip64 is only added when entry sizes or counts need it, so small archives stay
                // readable by plain zip tools.
                zip.EnableZip64 = Zip64Option.AsNecessary;

                // Go through each log file...
                foreach (DataContracts.LogFile file in files)
                {
                    try
                    {
                        logger.Trace("Adding {0} to zip file", file.Name);
                        ZipEntry entry = zip.PutNextEntry(file.Name, false);
                        entry.SetEntryTimes(file.LogDate, file.LogDate, file.LogDate);

                        // ...and zip each one.
                        using (FileStream logStream = FileSystem.ReadFile(file.FullPath, FileShare.ReadWrite))
                        {
                            logStream.CopyTo(zip);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, Resources.Could_not_add_log_file__0__to_zip_stream.FormatWith(file.Name));
                        throw;
                    }
                }
            }

            // The zip writer leaves the stream open, so it is flushed here before its length is
            // read and it is rewound.
            stream.Flush();
        }
    }
}
