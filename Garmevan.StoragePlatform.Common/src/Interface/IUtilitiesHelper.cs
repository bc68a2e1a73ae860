/*
 * File trust check with optional callbacks, plus a check that a JAR is signed.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface IUtilitiesHelper
  {
    bool FileIsTrusted(string path, Action notOsTrusted = null, Action notTrusted = null);

    bool IsJarSigned(string filename);
  }
}
