/*
 * Update contract: save a named update stream for a target, apply an update by file name, and list
 * the update files.
 */
using System.Collections.Generic;
using System.IO;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPUpdateHelper
  {
    void SaveUpdate(
      string fileName,
      Stream updateStream,
      string target);

    bool Update(
      string fileName,
      bool updatedViaTask = false);

    List<string> GetUpdateFiles();
  }
}
