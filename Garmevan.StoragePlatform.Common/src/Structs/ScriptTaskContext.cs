/*
 * Serializable task context made of strings plus an object Context. Runtime serialization succeeds
 * only when the object in Context is itself serializable.
 */
using Renvinex.Utilities.AppInsights;
using System;

namespace Garmevan.StoragePlatform.Common.Structs
{
  [Serializable]
  public struct ScriptTaskContext
  {
    public string TaskType;

    public string ServerGuid;

    public string AccountGuid;

    public string AccountName;

    public string AccountGroup;
    public object Context;
  }
}
