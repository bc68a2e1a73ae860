/*
 * Session store contract around SPHttpSession. Sessions are created or added, found by id or by
 * user, kept alive by touching, saved, and removed one at a time or by purge.
 */
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Sys;
using Garmevan.StoragePlatform.Common.Web;
using System;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPSessionManager
  {
    /// <summary>
    /// Follows the Try pattern: a bool result with the session in an out parameter. The optional
    /// mustTouchSession predicate defaults to null.
    /// </summary>
    bool TryGetSession(string sessionId, out SPHttpSession session, Func<SPHttpSession, bool> mustTouchSession = null);
    IEnumerable<SPHttpSession> GetSessions(string forUser);

    IEnumerable<SPHttpSession> GetSessions();

    void AddSession(SPHttpSession session, bool checkToSave = true);

    void TouchSession(SPHttpSession session, bool checkIfTouchIsNeeded = true);

    /// <summary>
    /// By default the new session is saved and checked for a password. properties is optional and
    /// null by default.
    /// </summary>
    SPHttpSession CreateSession(HttpSessionType sessionType, TimeSpan timeToLive, CallContext callContext, Dictionary<string, string> properties = null, bool saveSession = true, bool checkForPassword = true);

    bool DeleteSession(string sessionName);

    bool DeleteSession(SPHttpSession session);

    void PurgeSessions();

    void SaveSession(SPHttpSession session);
  }
}
