/*
 * Outcome of an analysis. The default, 0, reads as Unknown until another value is set.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum AnalysisSuccess
  {
    Unknown = 0,
    Success = 1,
    Failed = 2,
    Canceled = 3,
    Empty = 4
  }
}
