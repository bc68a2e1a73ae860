using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.Common.Interface
{
  /// <summary>
  /// Provides a list of currently installed <c>.Net</c> frameworks.
  /// </summary>
  public interface IDotNetVersionsHelper
  {
    /// <summary>
    /// Gets the list of currently installed <c>.Net</c> versions.
    /// </summary>
    /// <returns>List of installed <c>.Net</c> versions.</returns>
    List<DotNetVersion> GetDotNetVersions();
  }
}
