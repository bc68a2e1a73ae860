/*
 * Runs a Windows batch file through the command interpreter, or runs a script file directly, with
 * no window, and logs the output through NLog. Both methods block until the process exits.
 */
using System;
using System.Diagnostics;
using NLog;

namespace Garmevan.StoragePlatform.Common
{
  public class SPScriptManager
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    protected static SPScriptManager instance;

    public virtual void RunBatFile(string batFile)
    {
      using var process = new Process
      {
        EnableRaisingEvents = false,
        StartInfo =
        {
          FileName = Environment.GetEnvironmentVariable("ComSpec"),
          Arguments = @"/c """ + batFile + @"""",
          RedirectStandardError = true,
          RedirectStandardOutput = true,
          UseShellExecute = false,
          CreateNoWindow = true,
          WindowStyle = ProcessWindowStyle.Hidden,
        }
      };
      process.Start();
      // Standard error is drained asynchronously while standard output is read to the end, so
      // neither pipe can fill up and stall the child.
      var stdErrTask = process.StandardError.ReadToEndAsync();
      var stdOut = process.StandardOutput.ReadToEnd();
      var stdErr = stdErrTask.Result;
      process.WaitForExit();
      // On a non-zero exit only standard error is logged, as a warning. On success only non-empty
      // standard output is logged, and anything written to standard error is dropped.
      if (process.ExitCode != 0)
      {
        logger.Warn(stdErr);
        return;
      }
      if (stdOut.Length > 0)
      {
        logger.Info(stdOut);
      }
    }

    public virtual void RunShellScript(string scriptFile)
    {
      // The script file itself is started as the program, with no arguments.
      using var process = new Process
      {
        EnableRaisingEvents = false,
        StartInfo =
        {
          FileName = scriptFile,
          RedirectStandardError = true,
          RedirectStandardOutput = true,
          UseShellExecute = false,
          CreateNoWindow = true,
          WindowStyle = ProcessWindowStyle.Hidden,
        }
      };
      process.Start();
      var stdErrTask = process.StandardError.ReadToEndAsync();
      var stdOut = process.StandardOutput.ReadToEnd();
      var stdErr = stdErrTask.Result;
      process.WaitForExit();
      if (process.ExitCode != 0)
      {
        logger.Warn(stdErr);
        return;
      }
      if (stdOut.Length > 0)
      {
        logger.Info(stdOut);
      }
    }
  }
}
