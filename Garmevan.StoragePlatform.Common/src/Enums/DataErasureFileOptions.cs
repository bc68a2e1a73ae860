/*
 * Erasure scope with implicit values: SingleReference is 0 and so the default, AllReferences is 1.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum DataErasureFileOptions
  {
    SingleReference ,
    AllReferences,
  }
}
