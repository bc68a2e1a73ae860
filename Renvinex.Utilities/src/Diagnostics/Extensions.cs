/*
 * Logging helpers for an NLog ILogger that fill resource message templates and log the result. The
 * three-argument ProperError forwards to the overload taking a level, using Error.
 * FormatWithAccount prefixes a message with its group and account.
 */
namespace Renvinex.Utilities.Diagnostics
{
    using System;

    using NLog;

    using Renvinex.Utilities.Properties;
    using Renvinex.Utilities.Strings;

    public static class Extensions
    {
        public static void ProperError(this ILogger logger, string error, string cause, string action)
        {
            ProperError(logger, error, cause, action, LogLevel.Error);
        }

        public static void ProperError(this ILogger logger, string error, string cause, string action, LogLevel logLevel)
        {
            logger.Log(logLevel, Resources.Possible_cause_x_Try_the_following_y.FormatWith(error, cause, action));
        }

        public static void ProperErrorException(this ILogger logger, string cause, string action, Exception e)
        {
            // The template receives the exception's type name, its message, then cause and action,
            // in that order, and the exception itself is attached to the Error entry.
            logger.Error(e, Resources.e_Possible_cause_x_Try_the_following_y.FormatWith(e.GetType().Name, e.Message, cause, action));
        }

        public static string FormatWithAccount(this string message, string groupName, string accountName)
        {
            // For example, group "Ops", account "svc" and message "failed" give "Ops\svc -
            // failed".
            return string.Format("{0}\\{1} - {2}", groupName, accountName, message);
        }
    }
}
