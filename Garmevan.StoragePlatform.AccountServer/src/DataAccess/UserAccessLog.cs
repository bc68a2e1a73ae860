/*
 * Writes console-user logins as Info messages to a single NLog logger named UserAccessLog, which
 * both overloads of LogUserAccessLogin share.
 */
using Garmevan.StoragePlatform.AccountServer.Interfaces;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>Records the logins of console users in the log "UserAccessLog" (NLog routes it, as any other log).</summary>
    public class UserAccessLog : IUserAccessLog
    {
        private static readonly Logger logger = LogManager.GetLogger("UserAccessLog");

        /// <inheritdoc />
        public void LogUserAccessLogin(string appId, string userName, int? userId, string userAgent, string remoteHost, string baseUrl)
        {
            // The placeholders follow the argument order, not the parameter list: remoteHost is
            // {3} and userAgent is {4}, so the message reads "from host (agent)"; an added
            // argument needs a matching index.
            logger.Info("Login of {0} (id {1}) with {2} from {3} ({4}) for {5}", userName, userId, appId, remoteHost, userAgent, baseUrl);
        }

        /// <inheritdoc />
        public void LogUserAccessLogin(string appId, string userName, int? userId, string userAgent, string remoteHost, string onceOffNonce, string refererBaseUrl, string redirectUrl)
        {
            logger.Info("Login of {0} (id {1}) with {2} from {3} ({4}), once-off session {5}, from {6} to {7}", userName, userId, appId, remoteHost, userAgent, onceOffNonce, refererBaseUrl, redirectUrl);
        }
    }
}
