/*
 * Server lifecycle contract. Start returns a StartupError, in which OK (0) means no error.
 */
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPServerManager
  {
    void Restart();
    StartupError Start();
    void Stop();
    void Stopping();
  }
}
