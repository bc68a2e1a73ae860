/*
 * Sync scope with implicit values: All is 0 and so the default, Client 1, Agent 2.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum SyncType
  {
    All,
    Client,
    Agent,
  }
}
