/*
 * Log file store. It lists all files, finds the file for a date, and fetches content by prefix and
 * date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common.DataContracts;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ILogFileRepository
  {
    IList<LogFile> GetAllLogFiles();

    LogFile GetLogFileForDate(DateTime date);

    /// <summary>
    /// Results come back through out parameters. fileName is ref, so the caller passes a name in
    /// and may get a different one back.
    /// </summary>
    void GetContent(string filenamePrefix, DateTime date, out string contentType, out Stream content, ref string fileName);
  }
}
