/*
 * Client session service. It is disposable, so callers should dispose it when finished.
 */
using Garmevan.StoragePlatform.Common.Web;
using System;
using System.ComponentModel;
using System.Linq;

namespace Garmevan.StoragePlatform.Common.Interface
{
  /// <summary>
  /// Retrieve files from backup account and manage briefcase
  /// </summary>
  [Description("Retrieve files from backup account and manage briefcase")]
  public interface ICommonClientApiService : IDisposable
  {
    /// <summary>
    /// The new session's lifetime comes from timeToLive and its kind from sessionType, and the
    /// created HttpSession is returned.
    /// </summary>
    HttpSession CreateSession(CallContext callContext, TimeSpan timeToLive, Garmevan.StoragePlatform.Common.Enums.HttpSessionType sessionType);
    /// <summary>
    /// Takes the session id as a string and reports the result as a bool.
    /// </summary>
    bool CloseSession(string sessionId);
  }
}
