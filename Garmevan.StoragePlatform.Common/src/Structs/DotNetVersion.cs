/*
 * Installed .NET entry: name and version strings, with int sp and release.
 */
namespace Garmevan.StoragePlatform.Common.Structs
{
  public struct DotNetVersion
  {
    public string name;
    public string version;
    public int sp;
    public int release;
  }
}
