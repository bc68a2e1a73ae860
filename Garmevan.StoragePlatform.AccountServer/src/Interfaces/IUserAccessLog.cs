namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Records the logins of console users.</summary>
    public interface IUserAccessLog
    {
        /// <summary>Records a login through an application (appId) from the address, for the tenant's base URL.</summary>
        void LogUserAccessLogin(string appId, string userName, int? userId, string userAgent, string remoteHost, string baseUrl);

        /// <summary>Records a login with a once-off session, from the page it came from, to where it is sent on.</summary>
        void LogUserAccessLogin(string appId, string userName, int? userId, string userAgent, string remoteHost, string onceOffNonce, string refererBaseUrl, string redirectUrl);
    }
}
