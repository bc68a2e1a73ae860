namespace Garmevan.StoragePlatform.Common.Structs
{
  // UserList returns these in a struct array.
  // Use a struct so we can explicitly name the attributes, as required.

  public struct NameValues
  {
    /// <summary>
    /// Fields are lower-case; each pair holds one name and its value as strings.
    /// </summary>
    public string name;
    public string value;
  }
}
