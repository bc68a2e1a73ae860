/*
 * Creates a service client of reference type T. One overload takes an explicit remote port, and
 * both overloads default secure to true.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPServiceApiFactory
  {
    T GetService<T>(string serverAddress, int remotePort, string user, string pass, bool secure = true) where T: class;
    T GetService<T>(string serverAddress, string user, string pass, bool secure = true) where T: class;
  }

}
