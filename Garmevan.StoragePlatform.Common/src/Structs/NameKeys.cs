using System;

namespace Garmevan.StoragePlatform.Common.Structs
{
  public struct NameKeys // Name/guid or name/ID pair or license number/name
  {
    // Normally for standard Tuple<string, string> we lose the struct data and need to access it via Item1 or Item2.
    // Use a struct so we can explicitly name the attributes, as required.
    public string Key;
    /// <summary>
    /// Guid here is a string field, not System.Guid.
    /// </summary>
    public string Name;
    public string Guid;
  }
}
