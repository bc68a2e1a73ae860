using System;
using System.Collections.Generic;
using System.Linq;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using NLog;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
   /// <summary>
   /// Writes task log entries through NLog, adding the task's context values to every event.
   /// </summary>
   public class TaskLogger : ITaskLogger
   {
      private Logger logger;

      private static readonly object[] emptyObjectArray = { };
      private static readonly char[] endOfLineChars = {'\r', '\n', ' '};

      public Action<LogLevel, string> OnLogMessage { get; set; }
      /// <summary>
      /// Keys ignore case, so "color" and "Color" name the same entry.
      /// </summary>
      public Dictionary<string, object> LogContext { get; } = new Dictionary<string, object>(16, StringComparer.OrdinalIgnoreCase);

      public TaskLogger(Logger logger, int taskIndex)
      {
         this.logger = logger;
         this.LogContext["TaskIndex"] = taskIndex;
         // Example: task index 255 is stored as "ff".
         this.LogContext["TaskIndexHex"] = taskIndex.ToString("x");
      }

      public void SetLogger(Logger newLogger)
      {
         this.logger = newLogger;
      }

      public void Log(LogLevel level, string msg, params object[] values)
      {
         this.Log(level, null, msg, values);
      }

      public void Log(LogLevel level, Exception exception, string msg, params object[] values)
      {
         // Returns before any formatting work when the level is off.
         if (!this.logger.IsEnabled(level))
         {
            return;
         }

         // Don't pass in System.String.Empty in the values as it screws up some custom formatting
         var newValues = values == null ? null : values.Select(x => { string xStr = x as string; return xStr?.TrimEnd(TaskLogger.endOfLineChars) ?? x; }).ToArray();
         var logInfo = new LogEventInfo(level, this.logger.Name, null, msg.TrimEnd(TaskLogger.endOfLineChars), newValues, exception);
         // Context values are copied onto every event as properties, so a layout can show them.
         this.LogContext.ForEach(kvp => logInfo.Properties[kvp.Key] = kvp.Value);
         this.logger.Log(logInfo);

         // Send a message back to the client if we have a call-back action (server task log task)
         this.OnLogMessage?.Invoke(level, logInfo.FormattedMessage);
      }

      public void LogInfo(string msg, params object[] values)
      {
         this.Log(LogLevel.Info, msg, values);
      }

      public void LogInfo(string msg)
      {
         this.Log(LogLevel.Info, msg, TaskLogger.emptyObjectArray);
      }

      /// <summary>
      /// Log only if Debug is enabled
      /// </summary>
      public void LogDebug(string msg)
      {
         if (logger.IsDebugEnabled)
         {
            Log(LogLevel.Debug, msg, TaskLogger.emptyObjectArray);
         }
      }

      /// <summary>
      /// Log only if Debug is enabled
      /// </summary>
      public void LogDebug(string msg, params object[] values)
      {
         if (logger.IsDebugEnabled)
         {
            Log(LogLevel.Debug, msg, values);
         }
      }

      /// <summary>
      /// Log only if Debug is enabled
      /// </summary>
      public void LogDebug(Exception exception, string msg, params object[] values)
      {
         if (logger.IsDebugEnabled)
         {
            Log(LogLevel.Debug, exception, msg, values);
         }
      }

      /// <summary>
      /// Log only if Trace is enabled
      /// </summary>
      public void LogTrace(string msg, params object[] values)
      {
         if (logger.IsTraceEnabled)
         {
            Log(LogLevel.Trace, msg, values);
         }
      }

      /// <summary>
      /// Log only if Trace is enabled
      /// </summary>
      public void LogTrace(string msg)
      {
         if (logger.IsTraceEnabled)
         {
            Log(LogLevel.Trace, msg, TaskLogger.emptyObjectArray);
         }
      }

      /// <summary>
      /// Log only if Trace is enabled
      /// This version allows value types to be passed without boxing them since trace logging can be on all the time.
      /// </summary>
      public void LogTrace<T0>(string msg, T0 value0)
      {
         if (logger.IsTraceEnabled)
         {
            // Values are turned into strings before they are passed, so no value type is boxed
            // into the argument array.
            Log(LogLevel.Trace, msg, value0.ToStringNoBoxing());
         }
      }

      /// <summary>
      /// Log only if Trace is enabled
      /// This version allows value types to be passed without boxing them since trace logging can be on all the time.
      /// </summary>
      public void LogTrace<T0, T1>(string msg, T0 value0, T1 value1)
      {
         if (logger.IsTraceEnabled)
         {
            Log(LogLevel.Trace, msg, value0.ToStringNoBoxing(), value1.ToStringNoBoxing());
         }
      }

      /// <summary>
      /// Log only if Trace is enabled
      /// This version allows value types to be passed without boxing them since trace logging can be on all the time.
      /// </summary>
      public void LogTrace<T0, T1, T2>(string msg, T0 value0, T1 value1, T2 value2)
      {
         if (logger.IsTraceEnabled)
         {
            Log(LogLevel.Trace, msg, value0.ToStringNoBoxing(), value1.ToStringNoBoxing(), value2.ToStringNoBoxing());
         }
      }

      /// <summary>
      /// Log only if Trace is enabled
      /// This version allows value types to be passed without boxing them since trace logging can be on all the time.
      /// </summary>
      public void LogTrace<T0, T1, T2, T3>(string msg, T0 value0, T1 value1, T2 value2, T3 value3)
      {
         if (logger.IsTraceEnabled)
         {
            Log(LogLevel.Trace, msg, value0.ToStringNoBoxing(), value1.ToStringNoBoxing(), value2.ToStringNoBoxing(), value3.ToStringNoBoxing());
         }
      }

      /// <summary>
      /// Always log to error
      /// </summary>
      public void LogError(string msg)
      {
         this.Log(LogLevel.Error, msg);
      }

      /// <summary>
      /// Always log to error
      /// </summary>
      public void LogError(string msg, params object[] values)
      {
         this.Log(LogLevel.Error, msg, values);
      }

      /// <summary>
      /// Always log to warn
      /// </summary>
      public void LogWarn(string msg)
      {
         this.Log(LogLevel.Warn, msg);
      }

      /// <summary>
      /// Always log to warn
      /// </summary>
      public void LogWarn(string msg, params object[] values)
      {
         this.Log(LogLevel.Warn, msg, values);
      }

      /// <summary>
      /// Always log to warn level, which is useful for the local log file
      /// </summary>
      public void LogWarn(Exception exception, string msg, params object[] values)
      {
         this.Log(LogLevel.Warn, exception, msg, values);
      }

      /// <summary>
      /// General exception log function, since we don't have a LogException function in the NLog.Logger class
      /// </summary>
      public void LogException(LogLevel level, string msg, Exception exception)
      {
         // Passes no format values, so the message is logged as it is.
         this.Log(level, exception, msg);
      }
   }
}
