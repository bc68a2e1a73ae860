/*
 * Authenticator registry keyed by name. Register<T> takes a type that implements
 * ISPUserAuthentication, and TryGetAuthenticator is a bool-and-out alternative to
 * GetAuthenticator.
 */
namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface IAuthenticators
  {
    void Register<T>(string authenticatorName) where T : ISPUserAuthentication;
    ISPUserAuthentication GetAuthenticator(string authenticatorName);
    bool TryGetAuthenticator(string authenticatorName, out ISPUserAuthentication authenticator);
    bool IsRegistered(string authenticatorName);
  }
}
