/*
 * Level of an analysis entry. Values start at 1, so a default of 0 names no member.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum AnalysisLevel
  {
    Warning = 1,
    Error = 2,
    Info = 3,
  }
}
