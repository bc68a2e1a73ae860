/*
 * Authenticator kinds with implicit values 0 to 2. StoragePlatformUser is the default.
 */
using System.Xml.Serialization;

namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum UserAuthenticator
  {
    StoragePlatformUser,
    MirrorUser,
    BackupClient,
  }
}
