using System;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.Interface
{
  /// <summary>
  /// Get account tasks and activity from this account protection server.
  /// </summary>
  public interface IActivityApiService : IDisposable
  {
    /// <summary>
    /// This service is IDisposable, so callers should dispose an instance when done.
    /// </summary>
    IEnumerable<Garmevan.StoragePlatform.Common.DataContracts.AccountActivitySummary> GetTaskActivity();
    string GetTaskActivityBare();
    /// <summary>
    /// Only the two detail calls take the caller's context; the summary and bare calls take none.
    /// </summary>
    IEnumerable<Garmevan.StoragePlatform.Common.Structs.dtoActivityItem> GetTaskActivityDetail(CallContext callContext);
    IEnumerable<Garmevan.StoragePlatform.Common.Structs.Activity> GetLegacyTaskActivityDetail(CallContext callContext);
  }
}
