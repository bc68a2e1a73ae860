/*
 * Archive kinds. The one member is 1, so a default of 0 matches none.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum ArchiveType
  {
    StreamingArchive = 1,
  }
}
