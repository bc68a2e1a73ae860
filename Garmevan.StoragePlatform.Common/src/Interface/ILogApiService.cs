/*
 * Log viewing contract in two parts. The active-log members work by line number, and the file logs
 * are reached through WebGet URI templates by source and by date or line.
 */
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.Interface.Attributes;
namespace Garmevan.StoragePlatform.Common.Interface
{
  /// <summary>
  /// View or download application log files
  /// </summary>
  [Description("View or download application log files")]
  public interface ILogApiService
  {
    string ContentType { get; set; }

    /// <summary>
    /// The active-log members count in long line numbers. Readers pass fromLine, and
    /// GetActiveLogLastLineNo returns a number on the same scale.
    /// </summary>
    long ClearActiveLogEntries();
    long SetActiveLogSize(int size);
    bool SearchActiveLog(long fromLine, string text, bool isRegEx);
    long GetActiveLogLastLineNo();
    IEnumerable<LogInfo> GetActiveLogEntries(long fromLine);
    Stream GetActiveLogEntriesAsHTML(long fromLine);

    /// <summary>
    /// The templates nest: "/" lists sources, "/{source}/" lists that source's files, and
    /// "/{source}/{dateOrLineParam}" returns one file's contents as a Stream. source and
    /// dateOrLineParam match the parameter names.
    /// </summary>
    [WebGet(UriTemplate = "/", Comment = "Returns a list of log sources.")]
    List<string> GetLogSources();

    [WebGet(UriTemplate = "/{source}/", Comment = "Returns a list of log files.")]
    List<LogFile> GetLogEntries(string source);
  
    [WebGet(UriTemplate = "/{source}/{dateOrLineParam}?{extraParams}", Comment = "Returns the raw contents of the specified log file.")]
    Stream GetLogContents(CallContext callContext, string source, string dateOrLineParam);
  }
}
