/*
 * Declares HTTP session operations. Callers can create a session of a given type with a
 * time-to-live and string properties, list and delete sessions, and verify account keys, all under
 * a CallContext. TouchSession takes only a session id and returns a DateTime.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Extensions;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api
{
    public interface IASSessionsApiService
    {
        HttpSession CreateSession(CallContext callContext, HttpSessionType sessionType, TimeSpan ttl, Dictionary<string, string> properties);

        IEnumerable<HttpSession> GetSessions(CallContext callContext);

        void DeleteSession(CallContext callContext, string sessionId);

        DateTime TouchSession(string sessionId);

        void VerifyAccountKeys(CallContext callContext, Dictionary<string, string> keys);
    }
}
