/*
 * Backs up server files and then launches an installer package, allowing one update at a time per
 * process. A static lock and flag reject a request while another is running, or within five
 * minutes of the last request that got past its backup. On Windows the package is started through
 * the shell; on Unix it is passed to dpkg or rpm through nohup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NLog;
using Renvinex.Utilities.Platform;

namespace Garmevan.StoragePlatform.Common
{
  public class SPInstallHelper : Interface.ISPInstallHelper
  {
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private static bool _updating;
    private static readonly object _updateLock = new object();
    private static DateTime _lastUpdateRequest = DateTime.MinValue;

    private Interface.ISPServerBackupHelper ServerBackupHelper { get; } 

    public SPInstallHelper(Interface.ISPServerBackupHelper serverBackupHelper)
    {
      ServerBackupHelper = serverBackupHelper;
    }

    public bool IsUpdating => _updating;

    /// <summary>
    /// Casts to string, so any non-string argument throws InvalidCastException.
    /// </summary>
    public bool BackupAndExecuteInstaller(object filePath)
    {
      return BackupAndExecuteInstaller((string)filePath);
    }

    public bool BackupAndExecuteInstaller(string filePath)
    {
      lock (_updateLock)
      {
        // Check and set happen under the lock, so two concurrent callers cannot both start.
        // Example: a request accepted at 10:00 blocks every other request until 10:05.
        if (_updating || (DateTime.Now - _lastUpdateRequest).TotalMinutes < 5)
        {
          _logger.Debug(Properties.Resources.Cannot_call_update_at_this_time__another_request_might_be_busy_);
          return false;
        }
        _updating = true;
      }
      try
      {
        // A failed backup returns before the cooldown timestamp is set, so a retry is allowed
        // right away.
        ServerBackupHelper.BackupServerFiles(true, true);
      }
      catch (Exception e)
      {
        _logger.Error(e, Properties.Resources.Aborting_server_update__An_error_occured_backing_up_the_server_files__ + e.Message);
        _updating = false;
        return false;
      }

      try
      {
        // DateTime.Now is local time, the same clock the cooldown check uses.
        _lastUpdateRequest = DateTime.Now;
        Thread.Sleep(2000);
        if (OSInfo.IsWindows)
        {
          var informationEx = new ProcessStartInfo()
          {
            FileName = filePath,
            Arguments = "-silent",
            UseShellExecute = true
          };
          Process.Start(informationEx);

        }
        else if (OSInfo.IsUnix)
        {
          var fileType = Path.GetExtension(filePath);
          var UpdateCommand = new ProcessStartInfo("nohup") //nohup hopefully decouples the spawned process from SP, so it won't die when ServerControlAsync's return signal arrives
          {
            RedirectStandardError = false,
            RedirectStandardOutput = false,
            UseShellExecute = false
          };
          // Only .deb and .rpm are handled; any other extension returns false, and the finally
          // block still clears the flag.
          if (fileType == ".deb")
          {
            UpdateCommand.Arguments = "dpkg -Gi " + QuoteArgument(filePath);
          }
          else if (fileType == ".rpm")
          {
            UpdateCommand.Arguments = "rpm -U " + QuoteArgument(filePath);
          }
          else
          {
            _logger.Error(Properties.Resources.Extension_not_supported);
            return false;
          }

          var process = Process.Start(UpdateCommand);
          // Waits at most 200 ms and ignores whether the process exited; returning true means only
          // that the process was started.
          process?.WaitForExit(200);
        }
        return true;
      }
      catch (Exception e)
      {
        _logger.Error(e, Properties.Resources.Update_failed_x, e.Message);
        return false;
      }
      finally
      {
        _updating = false;
      }
    }

    /// <summary>
    /// Wraps the value in double quotes after escaping backslashes and quotes, so a"b becomes
    /// "a\"b".
    /// </summary>
    private static string QuoteArgument(string value)
    {
      return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
  }
}
