/*
 * Contract for logging a task's messages at NLog levels, with overloads for plain text, format
 * values and exceptions. LogContext holds per-task properties, such as the colour the tasks set.
 * SetLogger swaps the underlying NLog logger, and OnLogMessage is a callback that takes a level
 * and a message.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>Logs a task's messages with the task's context (account, task, colour) as event properties; implemented by TaskLogger.</summary>
    public interface ITaskLogger
    {
        Action<LogLevel, string> OnLogMessage { get; set; }

        Dictionary<string, object> LogContext { get; }

        void SetLogger(Logger newLogger);

        void Log(LogLevel level, string msg, params object[] values);

        void Log(LogLevel level, Exception exception, string msg, params object[] values);

        void LogInfo(string msg, params object[] values);

        void LogInfo(string msg);

        void LogDebug(string msg);

        void LogDebug(string msg, params object[] values);

        void LogDebug(Exception exception, string msg, params object[] values);

        void LogTrace(string msg, params object[] values);

        void LogTrace(string msg);

        /// <summary>
        /// These generic overloads take up to four typed values in place of a params array.
        /// </summary>
        void LogTrace<T0>(string msg, T0 value0);

        void LogTrace<T0, T1>(string msg, T0 value0, T1 value1);

        void LogTrace<T0, T1, T2>(string msg, T0 value0, T1 value1, T2 value2);

        void LogTrace<T0, T1, T2, T3>(string msg, T0 value0, T1 value1, T2 value2, T3 value3);

        void LogError(string msg);

        void LogError(string msg, params object[] values);

        void LogWarn(string msg);

        void LogWarn(string msg, params object[] values);

        void LogWarn(Exception exception, string msg, params object[] values);

        /// <summary>
        /// Takes the level, message and exception in a different order from the Log overload that
        /// accepts an exception.
        /// </summary>
        void LogException(LogLevel level, string msg, Exception exception);
    }
}
