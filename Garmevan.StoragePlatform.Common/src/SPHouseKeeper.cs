/*
 * Base for a periodic maintenance service. Subclasses implement the short, minute and hour timer
 * callbacks and the housekeeping pass, and they reach a TelemetryClient through the injected
 * telemetry helper. ArchiveLogFiles is a shared routine they can call to prune old log files.
 */
using System;
using System.IO;
using Microsoft.ApplicationInsights;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common
{
  public abstract class SPHouseKeeper : Interface.ISPHouseKeeper
  {
    protected abstract ILogger Logger { get; }
    
    
    public abstract void OnShortTimer();
    public abstract void OnMinuteTimer(TimeSpan timeOfDay);
    public abstract void OnHourTimer(TimeSpan timeOfDay);
    public abstract void DoHousekeeping();

    private Interface.ISPTelemetryHelper TelemetryHelper { get; }
    protected TelemetryClient TelemetryClient => TelemetryHelper.TelemetryClient;

    public SPHouseKeeper(Interface.ISPTelemetryHelper telemetryHelper)
    {
      TelemetryHelper = telemetryHelper;
    }
    

    /// <summary>
    /// Deletes Log files older than Globals.BaseSettings.DaysToKeepLogFiles days.
    /// </summary>
    protected void ArchiveLogFiles()
    {
      try
      {
        // Zero means log files are never pruned.
        if (Globals.BaseSettings.DaysToKeepLogFiles == 0)
        {
          Logger.Debug("Log files are configured to be kept forever");
          return;
        }
        var now = DateTime.UtcNow;
        // Without a LogsFolder environment variable there is nothing to prune.
        var logPath = Environment.GetEnvironmentVariable("LogsFolder");
        if (logPath == null) return;
        // Searches all subdirectories and compares creation time with a strict greater-than. With
        // 7 days, a file created 7.5 days ago is deleted and one created exactly 7 days ago is
        // kept.
        var logFiles = Storage.FileSystem.GetEntries(logPath, ReturnDirectories.None, SearchOption.AllDirectories, file => (now - file.CreationTimeUtc).TotalDays > Globals.BaseSettings.DaysToKeepLogFiles);
        foreach (var logFile in logFiles)
        {
          Storage.DeleteFile(logFile.FullPath);
        }

        // Runs after the deletions, so folders those deletions emptied are removed too.
        Storage.FileSystem.DeleteEmptyDirectories(logPath);
      }
      catch (Exception ex)
      {
        Logger.Debug(ex, "DoHousekeeping: DeleteOldLogFiles");
      }
    }
  }
}
