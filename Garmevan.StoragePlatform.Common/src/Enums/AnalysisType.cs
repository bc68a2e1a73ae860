/*
 * Analysis kind: Backup is 0 and so the default, Restore is 1.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum AnalysisType
  {
    Backup = 0,
    Restore = 1,
  }
}
