using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.Interface
{
  /// <summary>
  /// Implementations are registered by name through IAuthenticators.Register and looked up again
  /// with GetAuthenticator.
  /// </summary>
  public interface ISPUserAuthentication
  {
    /// <summary>
    /// Authenticate() will check the username/password you have in the Context object. 
    /// It expects to be called right after a Web call in the case of new RESTful calls
    /// OR before calling a legacy WCF call.
    /// 
    /// Due to timing issues with a new web session and the rollup validity period, the 
    /// rollup validity has to be overridden to the full archive expiry period. This way
    /// when restores occurr on the VM, the status checks out Live, not Expired.
    /// 
    /// That only happens for RESTful & WCF based restores (i.e. cloud restores)
    /// </summary>
    /// <returns>true if authentication succeeds, otherwise false</returns>
    bool Authenticate(CallContext callContext);
  }
}
